// Starts the SQL Server stand-in (a TDS server over SQLite, not SQL Server): [port, default 1433] [database file, default in memory]
var server = SqlServerStandIn.TdsServer.Start(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : null);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
Thread.Sleep(Timeout.Infinite);
