// Uses DBConnection against a running server, given a connection string or server, database, user and password:
// dotnet run --project example -- ["CONNECTION STRING" | SERVER DATABASE USER PASSWORD]
using System.Data;
using System.Data.SqlClient;
using SqlServerDB;

using var db = args.Length == 4 ? new DBConnection(args[0], args[1], args[2], args[3])
    : new DBConnection(args.Length == 1 ? args[0] : "Data Source=localhost;Initial Catalog=demo;User ID=sa;Password=x");

void Show(string call, object result) =>
    Console.WriteLine(call + ": " + result + (db.sql_error()?.Length > 0 ? "   sql_error: " + string.Join(", ", db.sql_error()) : ""));

Show("IsConnected", db.IsConnected());
// CREATE TABLE gives no row count, so sql_query says false although the table is made.
Show("CREATE TABLE", db.sql_query("CREATE TABLE People (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50))"));

var parameters = new SqlCommand().Parameters;
SqlParameter name = parameters.Add("@name", SqlDbType.NVarChar, 50);
foreach (string person in new[] { "Ann", "Bob" })
{
    name.Value = person;
    Show("INSERT " + person, db.sql_query("INSERT INTO People (Name) VALUES (@name) SELECT SCOPE_IDENTITY()", parameters) + ", identity " + db.GetLastInsertedRowID());
}

DataTable people = db.SelectTable("SELECT Id, Name FROM People");
Show("SelectTable", people == null ? "null" : people.Rows.Count + " rows");
foreach (DataRow row in people?.Rows.Cast<DataRow>() ?? [])
    Console.WriteLine("  " + string.Join(", ", row.ItemArray));
Show("Count", db.Count("SELECT COUNT(*) FROM People"));
Show("GetAllTables", string.Join(", ", db.GetAllTables() ?? []));
Show("IfTableExists", db.IfTableExists("People"));
Show("DropTable", db.DropTable("dbo.People"));
Show("IfTableExists", db.IfTableExists("People"));
