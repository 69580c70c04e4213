using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;
using Xunit;

namespace SqlServerDB.Tests;

/// <summary>The SQL Server stand-in, started once in this process on the loopback port whose key stubs/kerberos.sh makes.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// The port is fixed at 14330, not 0, because ConnectsWithServerDatabaseUserAndPassword names
    /// it in its server string; if another process holds that port, the fixture and every test
    /// fail.
    /// </summary>
    public readonly TdsServer Server = TdsServer.Start(14330);

    public string ConnectionString => "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=demo;User ID=sa;Password=x";

    public void Dispose() => Server.Dispose();
}

public class DBConnectionTests : IClassFixture<StandIn>
{
    readonly StandIn standIn;

    public DBConnectionTests(StandIn standIn) => this.standIn = standIn;

    /// <summary>A connection, and a table of two people made through it.</summary>
    DBConnection People(string table)
    {
        var db = new DBConnection(standIn.ConnectionString);
        // The identity counter starts at 1, so Ann gets Id 1 and Bob Id 2, which
        // GetLastInsertedRowID and the Id lookups below rely on.
        db.sql_query("CREATE TABLE " + table + " (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Age INT)");
        db.sql_query("INSERT INTO " + table + " (Name, Age) VALUES (N'Ann', 30)");
        db.sql_query("INSERT INTO " + table + " (Name, Age) VALUES ('Bob', 40)");
        return db;
    }

    [Fact]
    public void ConnectsWithAConnectionString()
    {
        using var db = new DBConnection(standIn.ConnectionString);
        Assert.True(db.IsConnected());
        Assert.Equal(("127.0.0.1," + standIn.Server.Port, "demo", "sa", "x"), (db.Server, db.Database, db.UserID, db.Password));
        Assert.StartsWith("Data Source=127.0.0.1," + standIn.Server.Port + ";Initial Catalog=demo;User ID=sa", db.GetConnectionString());
        Assert.Equal(15, db.GetConnectionTimeout());
    }

    [Fact]
    public void ConnectsWithServerDatabaseUserAndPassword()
    {
        using var db = new DBConnection("localhost,14330", "demo", "sa", "x");
        Assert.True(db.IsConnected());
        Assert.Equal(("localhost,14330", "demo", "sa", "x", 60), (db.Server, db.Database, db.UserID, db.Password, db.GetConnectionTimeout()));
        Assert.Equal(2, db.SelectTable("SELECT 1 UNION SELECT 2").Rows.Count);
    }

    [Fact]
    public void InsertGivesItsIdentityAndUpdateItsCount()
    {
        var db = People("dbo.Inserted");
        Assert.True(db.sql_query("INSERT INTO [dbo].[Inserted] (Name, Age) VALUES ('Cy', 50)"));
        Assert.Equal(3, db.GetLastInsertedRowID());
        Assert.True(db.sql_query("UPDATE Inserted SET Age = Age + 1 WHERE Age > 35"));
        // Ages are 30, 40 and 50 after the insert above, and Age > 35 matches Bob's and Cy's, so 2
        // rows change.
        Assert.Equal(2, db.GetNumRecordsAffected());
        Assert.Empty(db.sql_error());
    }

    [Fact]
    public void SelectsATableARowAndAReader()
    {
        var db = People("Selected");
        DataTable table = db.SelectTable("SELECT Id, Name, Age FROM Selected ORDER BY Id");
        Assert.Equal(new object[] { 2, "Bob", 40 }, table.Rows[1].ItemArray);
        Assert.Equal("Bob", db.SelectRow("SELECT Name FROM Selected WHERE Age > 35")["Name"]);
        Assert.Null(db.SelectRow("SELECT Name FROM Selected WHERE Age > 99"));
        Assert.Empty(db.sql_error());
        var reader = db.SelectReader("SELECT Name FROM Selected ORDER BY Id");
        Assert.True(reader.Read());
        Assert.Equal("Ann", reader.GetString(0));
    }

    [Fact]
    public void Counts()
    {
        var db = People("Counted");
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM Counted WHERE Name = 'Ann'"));
        Assert.Equal(-1, db.Count("SELECT Name FROM Counted WHERE Age > 99"));
    }

    [Fact]
    public void RunsAStatementWithParameters()
    {
        var db = People("Parameters");
        // Every Age becomes 1, so the new row's Age of 22 is the only match for the WHERE on @age
        // further down.
        db.sql_query("UPDATE Parameters SET Age = 1");
        var parameters = new SqlCommand().Parameters;
        // A VarChar parameter goes over the wire in code page 1252, so "Cé" checks that a
        // non-ASCII character survives the round trip.
        parameters.Add(new SqlParameter("@name", SqlDbType.VarChar) { Value = "Cé" });
        parameters.AddWithValue("@age", 22L);
        Assert.True(db.sql_query("INSERT INTO Parameters (Name, Age) VALUES (@name, @age) SELECT SCOPE_IDENTITY()", parameters));
        // Two rows came before, so the new identity is 3, and the INSERT affects 1 row.
        Assert.Equal((3, 1), (db.GetLastInsertedRowID(), db.GetNumRecordsAffected()));
        Assert.Equal(new object[] { "Cé", 22 }, db.SelectRow("SELECT Name, Age FROM Parameters WHERE Id = 3").ItemArray);
        parameters["@name"].Value = DBNull.Value;
        // With @name set to DBNull and @age still 22, only row 3 has its Name set to NULL, so the
        // count below is 1.
        Assert.True(db.sql_query("UPDATE Parameters SET Name = @name WHERE Age = @age", parameters));
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM Parameters WHERE Name IS NULL"));
    }

    [Fact]
    public void ChecksWhatExists()
    {
        var db = People("Existing");
        db.sql_query("CREATE VIEW Elders AS SELECT Name FROM Existing WHERE Age > 35");
        // Elders is a view, so IfTableExists gives false for it while IfViewExists below gives
        // true.
        Assert.Equal((true, false, false), (db.IfTableExists("Existing"), db.IfTableExists("Elders"), db.IfTableExists("Nothing")));
        Assert.Equal((true, false), (db.IfViewExists("Elders"), db.IfViewExists("Existing")));
        Assert.Equal((true, true, false), (db.IfColumnExists("Existing", "Age"), db.IfColumnExists("Elders", "Name"), db.IfColumnExists("Existing", "Height")));
    }

    [Fact]
    public void GivesATablesLastIdentity()
    {
        var db = People("Identities");
        Assert.Equal(2, db.GetLastInsertedRowID("Identities"));
        Assert.Equal(0, db.GetLastInsertedRowID("Missing"));
        Assert.NotEmpty(db.sql_error());
    }

    [Fact]
    public void ListsTablesAndProcedures()
    {
        var db = People("Listed");
        db.sql_query("CREATE TABLE Listed_tracking (Id INT)");
        db.sql_query("CREATE PROCEDURE dbo.ListPeople AS SELECT Name FROM Listed");
        Assert.Contains("Listed", db.GetAllTables());
        Assert.DoesNotContain("Listed_tracking", db.GetAllTables());
        Assert.Contains("ListPeople", db.GetAllProcedures());
    }

    [Fact]
    public void EmptiesAndDrops()
    {
        var db = People("Dropped");
        db.sql_query("CREATE PROCEDURE DropPeople AS DELETE FROM Dropped");
        Assert.True(db.DeleteTable("dbo.Dropped"));
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM Dropped"));
        Assert.True(db.DropTable("[dbo].[Dropped]"));
        Assert.False(db.IfTableExists("Dropped"));
        // The table is already gone, so a second drop fails and leaves an entry in sql_error.
        Assert.False(db.DropTable("dbo.Dropped"));
        Assert.NotEmpty(db.sql_error());
        Assert.True(db.DropProcedure("dbo.DropPeople"));
        Assert.False(db.DropProcedure("dbo.DropPeople"));
        Assert.StartsWith("Cannot drop the procedure 'DropPeople'", db.sql_error()[0]);
    }

    [Fact]
    public void ReportsTheLastError()
    {
        using var db = new DBConnection(standIn.ConnectionString);
        Assert.False(db.sql_query("UPDATE Missing SET Age = 1"));
        Assert.Equal(new[] { "no such table: Missing", "-2146232060" }, db.sql_error());
        // CREATE TABLE runs, but ExecuteNonQuery gives -1 for it, as SQL Server makes it.
        Assert.False(db.sql_query("CREATE TABLE Made (Id INT)"));
        Assert.Equal(new[] { "Error inserting data into Database!" }, db.sql_error());
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM Made"));
        Assert.Empty(db.sql_error());

        // Binding to port 0 picks a free port, and stopping the listener leaves nothing there, so
        // the connection below is refused; Connect Timeout=5 keeps the wait short.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var nowhere = new DBConnection("Data Source=127.0.0.1," + port + ";User ID=sa;Password=x;Connect Timeout=5");
        Assert.False(nowhere.IsConnected());
        Assert.Contains("error: 40", nowhere.sql_error()[0]);
    }
}
