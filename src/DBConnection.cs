using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Text;

namespace SqlServerDB
{
    /// <summary>
    /// Every operation opens the connection, runs one command and closes again. Failures are stored
    /// for sql_error() instead of thrown, and the identity and row count of the last sql_query stay
    /// available through getters.
    /// </summary>
    public class DBConnection : IDisposable
    {
        private SqlConnection connection;

        /// <summary>
        /// DB connection information
        /// </summary>
        /// 
        public string Server;
        public string Database;
        public string UserID;
        public string Password;

        /// <summary>
        /// connection flag
        /// </summary>
        private bool connected;

        /// <summary>
        /// Records affected/inserted
        /// </summary>
        private int insertedID = -1;
        /// <summary>
        /// -1 means no query has run yet or the last one failed.
        /// </summary>
        private int recordsAffected = -1;
        /// <summary>
        /// Reported as the error code for failures that are not SqlException.
        /// </summary>
        private int SQL_ERROR_CODE = 102;

        public DBConnection(String connectionString)
        {
            // The connection is created and probed before the string is parsed for the public
            // fields. If parsing fails, Server, Database, UserID and Password stay null while the
            // connection itself is still usable.
            Initialize(connectionString);
            try
            {
                SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(connectionString);
                Server = csb.DataSource;
                Database = csb.InitialCatalog;
                UserID = csb.UserID;
                Password = csb.Password;
            }
            catch { }
        }

        public DBConnection(string server, string database, string username, string password)
        {
            Server = server;
            Database = database;
            UserID = username;
            Password = password;

            // Connect Timeout=60 gives Open up to 60 seconds. GetConnectionTimeout reports this
            // value.
            string connectionString = "Data Source=" + Server + ";Initial Catalog=" + Database + "; Trusted_Connection=True;User ID=" + UserID + ";Password=" + Password +";Connect Timeout=60";
            Initialize(connectionString);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // connection is assigned before the probe in Initialize, so it is never null once
                // a constructor has returned.
                connection.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsConnected()
        {
            // connected is only ever set to true, and CloseConnection never clears it. The result
            // means some open has succeeded, not that the connection is open now.
            return connected;
        }

        //Initialize values
        private void Initialize(String connectionString)
        {
            // The connection is opened and closed once as a probe. Only its result sets connected,
            // so a bad server or login shows up as IsConnected() == false and in sql_error().
            connection = new SqlConnection(connectionString);
            if (this.OpenConnection() == true)
            {
                this.CloseConnection();
            }
        }

        /// <summary>
        /// methods to open the connection
        /// returns false if it cannot open a connection
        /// otherwise true if the connection is opened successfully
        /// </summary>
        private bool OpenConnection()
        {
            try
            {
                // A reader returned by SelectReader keeps this connection open. Closing it here
                // before reopening is what releases that reader, so a caller's reader stays usable
                // only until the next call on this object.
                if (this.connection.State == ConnectionState.Open)
                   this.CloseConnection();
                this.connection.Open();
                this.connected = true;
                return true;
            }
            catch (SqlException ex)
            {
                // SqlException.ErrorCode is the HRESULT of the exception, not the SQL Server error
                // number.
                this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                //When handling errors, you can use the SqlException class to catch SQL Server-specific exceptions and the 
                //Exception class to catch the .NET common language runtime (CLR) exceptions that are thrown when another type of error occurs.
                return false;
            }
            catch (Exception ex)
            {
                // Failures that are not SqlException are reported with SQL_ERROR_CODE in the
                // second element.
                this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                return false;
            }
        }

        //Close connection
        private bool CloseConnection()
        {
            try
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
                return true;
            }
            catch (SqlException ex)
            {
                this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                return false;
            }
        }

        /// <summary>
        /// Returns the connection string.
        /// This string can then be written to a config file for use with later connections. 
        /// </summary>
        public string GetConnectionString()
        {
             return connection.ConnectionString;
        }

        /// <summary>
        /// Returns the server connection timeout.
        /// </summary>
        public int GetConnectionTimeout()
        {
            return connection.ConnectionTimeout;
        }

        /// <summary>
        /// Runs an SQL query on the connection.
        /// Returns true if the query was run successfully, false otherwise.
        /// </summary>
        /// 
        public bool sql_query(string query)
        {
            //Open connection
            if (this.OpenConnection() == true)
            {
                //check wether the query is an insertion query in which case it would be
                //better to get the last inserted identities number
                if (query.ToUpper().Contains("INSERT INTO") && !query.ToUpper().Contains("SCOPE_IDENTITY") && !query.ToUpper().Contains("UPDATE") && !query.ToUpper().Contains("BEGIN"))
                {
                    // The SELECT runs in the same batch as the INSERT, so ExecuteScalar below
                    // returns the identity of that insert. The checks are substring matches on
                    // upper-cased text, so "UPDATE" or "BEGIN" anywhere, even inside a column name
                    // or literal, suppresses the append.
                    query = query + " SELECT SCOPE_IDENTITY()";
                }
                // A NULL from SCOPE_IDENTITY, as when the table has no identity column, makes
                // Convert.ToInt32 throw InvalidCastException. An identity above int.MaxValue
                // throws OverflowException. Both land in the general catch, which sets insertedID
                // and recordsAffected to -1 and returns false.
                try
                {
                    //Setup the SqlCommand object to perform the query
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        //If an "INSERT INTO" query was run, get the latest inserted identity.
                        if (query.ToUpper().Contains("SCOPE_IDENTITY"))
                        {
                            //The numrowsaffected should be 1 since only 1 item was inserted, the scope identity or most recent inserted row
                            this.insertedID = Convert.ToInt32(cmd.ExecuteScalar());
                            // This is fixed at 1 whatever the INSERT actually touched. A multi-row
                            // INSERT still reports 1.
                            this.recordsAffected = 1;
                            if (this.insertedID < 0)
                            {
                                //Error inserting data into Database!
                                Console.WriteLine("Error inserting data into Database!");
                                this.lastError = new string[]{"Error inserting data into Database!"};
                                return false;
                            }
                        }
                        else
                        {
                            //There is no identity to get when the "INSERT INTO" query is not run
                            this.recordsAffected = cmd.ExecuteNonQuery();
                            // ExecuteNonQuery returns -1 for statements that affect no rows by
                            // count, such as a plain SELECT or a batch under SET NOCOUNT ON. Those
                            // are treated as failures here.
                            if (this.recordsAffected < 0)
                            {
                                //Error inserting data into Database!
                                Console.WriteLine("Error inserting data into Database!");
                                this.lastError = new string[]{"Error inserting data into Database!"};
                                return false;
                            }
                        }

                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return true;
                    }

                    
                    
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };

                    //When handling errors, you can use the SqlException class to catch SQL Server-specific exceptions and the 
                    //Exception class to catch the .NET common language runtime (CLR) exceptions that are thrown when another type of error occurs.
                    this.insertedID = -1;
                    this.recordsAffected = -1;
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.insertedID = -1;
                    this.recordsAffected = -1;
                    this.CloseConnection();
                    return false;
                }
            }
            // This is reached both when the open fails and after a SqlException, whose catch block
            // above does not return.
            return false;
        }

        public bool sql_query(string query, SqlParameterCollection p)
        {
            //Open connection
            if (this.OpenConnection() == true)
            {
                try  
                {
                    //Setup the SqlCommand object to perform the query
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        for (int i = 0; i < p.Count; i++)
                        {
                            // A parameter belongs to the caller's collection, so the command gets a copy.
                            cmd.Parameters.Add(((ICloneable)p[i]).Clone());
                        }

                        //If an "INSERT INTO" query was run, get the latest inserted identity.
                        if (query.ToUpper().Contains("SCOPE_IDENTITY"))
                        {
                            //The scope identity or most recent inserted row
                            this.insertedID = Convert.ToInt32(cmd.ExecuteScalar());
                            // As in the overload without parameters, this is fixed at 1. No
                            // SCOPE_IDENTITY is appended here, so the caller's query must contain
                            // it to take this branch.
                            this.recordsAffected = 1;
                            if (this.insertedID < 0)
                            {
                                //Error inserting data into Database!
                                Console.WriteLine("Error inserting data into Database!");
                                this.lastError = new string[] { "Error inserting data into Database!" };
                                return false;
                            }
                        }
                        else
                        {
                            //There is no identity to get when the "INSERT INTO" query is not run
                            this.recordsAffected = cmd.ExecuteNonQuery();
                            if (this.recordsAffected < 0)
                            {
                                //Error inserting data into Database!
                                Console.WriteLine("Error inserting data into Database!");
                                this.lastError = new string[] { "Error inserting data into Database!" };
                                return false;
                            }
                        }

                        this.CloseConnection();

                        this.lastError = new string[] { };
                        return true;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    //When handling errors, you can use the SqlException class to catch SQL Server-specific exceptions and the 
                    //Exception class to catch the .NET common language runtime (CLR) exceptions that are thrown when another type of error occurs.
                    this.insertedID = -1;
                    this.recordsAffected = -1;
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.insertedID = -1;
                    this.recordsAffected = -1;
                    this.CloseConnection();
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Tells the user the errors from the last operation.  If an empty string/array is returned then no errors occured
        /// lastError[0] = Error Msg
        /// lastError[1] = Error Code
        /// </summary>
        public string[] sql_error()
        {
            // This is null until an operation records a success or a failure. A successful
            // construction does not set it, so callers must allow for null as well as an empty
            // array.
            return this.lastError;
        }

        /// <summary>
        /// Stores the error information when an operation fails
        /// </summary>
        private String[] lastError;


        /// <summary>
        /// Returns a datatable if a query is successfully run on the databases connection, null otherwise
        /// </summary>
        public DataTable SelectTable(string query)
        {          
            //Open connection
            if (this.OpenConnection() == true)
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                        {
                            //Create a data table to return from query
                            using (DataTable data = new DataTable())
                            {
                                //Fill the table
                                dataAdapter.Fill(data);

                                this.CloseConnection();
                                this.lastError = new string[] { };
                                return data;
                            }

                        }
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            // An empty result set still returns a table with no rows. Null here always means the
            // open or the query failed.
            return null;
        }

        /// <summary>
        /// Returns the first DataRow in a Datatable result
        /// </summary>
        public DataRow SelectRow(string query)
        {
            DataTable data = SelectTable(query);
            // Null covers both a failed query and an empty result. After an empty result
            // sql_error() returns an empty array, which tells the two apart.
            if (data != null && data.Rows.Count > 0)
            {
                return data.Select()[0];
            }
            return null;
        }


        public SqlDataReader SelectReader(string query)
        {
            //Open connection
            if (this.OpenConnection() == true)
            {
                try 
                {
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        // HasRows false gives null, which looks the same as a failure. On that
                        // path lastError is not reset, so it still holds the result of the
                        // previous operation.
                        if (reader != null && reader.FieldCount != 0 && reader.HasRows)
                        {
                            this.lastError = new string[] { };
                            return reader;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            return null;
        }

        /// <summary>
        /// Only query the names of all tables in the database.
        /// </summary>
        /// <returns>list of table names</returns>
        public String[] GetAllTables()
        {
            if (this.OpenConnection() == true)
            {
                //Create Command
                String query = "SELECT name FROM sys.Tables";
                    //Create a data reader and Execute the command
                try
                {
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        //Read the information and store them in a list for it to be returned
                        if (reader != null && reader.FieldCount != 0 && reader.HasRows)
                        {
                            List<string> tableNames = new List<string>();

                            while (reader.Read())
                            {
                                // These are ordinal, case-sensitive substring tests. Any user
                                // table whose name merely contains "_tracking" or "scope_info" is
                                // left out too.
                                if (!reader["name"].ToString().Contains("scope_info") && 
                                    !reader["name"].ToString().Contains("_tracking"))
                                    tableNames.Add(reader["name"].ToString());
                            }

                            this.CloseConnection();
                            this.lastError = new string[] { };
                            return tableNames.ToArray();
                        }
                        else
                        {
                            // A database with no tables returns null, not an empty array, and
                            // lastError keeps its previous value.
                            this.CloseConnection();
                            return null;
                        }

                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[]{ex.Message, ex.ErrorCode.ToString()};
                    this.CloseConnection();
                }

            }
            return null;
        }

        /// <summary>
        /// Only query the names of all procedures in the database.
        /// </summary>
        /// <returns>list of procedure names</returns>
        public string[] GetAllProcedures()
        {
            if (this.OpenConnection() == true)
            {
                //Create Command 
                string query = "SELECT name FROM sys.Procedures";

                try   //Create a data reader and Execute the command
                {
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        //Read the information and store them in a list for it to be returned
                        if (reader != null && reader.FieldCount != 0 && reader.HasRows)
                        {
                            List<string> tableNames = new List<string>();

                            while (reader.Read())
                            {
                                tableNames.Add(reader["name"].ToString());
                            }
                            this.CloseConnection();
                            this.lastError = new string[] { };
                            return tableNames.ToArray();
                        }
                        else
                        {
                            this.CloseConnection();
                            return null;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }

            }
            return null;
        }


        /// <summary>
        /// Count for SQL Server requies a dedicated query that has count in it.
        /// Returns the counted number, or -1 if the query failed.
        /// </summary>
        public int Count(string query)
        {
            // -1 stands for failure. It is also what the method returns when the connection cannot
            // be opened.
            int Count = -1;

            //Open Connection
            if (this.OpenConnection() == true)
            {
                //Create Command
                try  
                {
                    using (SqlCommand cmd = new SqlCommand(query, this.connection))
                    {
                        object counted = cmd.ExecuteScalar();

                        // No row gives null, and a NULL value gives an empty string from
                        // DBNull.ToString(). Either way int.Parse("") throws FormatException and
                        // the method returns -1. A result above int.MaxValue also returns -1,
                        // through OverflowException.
                        Count = int.Parse(counted == null ? "" : counted.ToString());

                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return Count;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                    return -1;
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                    return -1;
                }
            }
            //open connection failed, return -1 to signify this
            return Count;
        }

        /// <summary>
        /// Delete statement.
        /// </summary>
        public bool DeleteTable(string strTableNameAndSchema)
        {
            if (this.OpenConnection() == true)
            {
                // The argument is split on dots outside brackets, and each part is bracketed. For
                // example, "dbo.My Table" becomes [dbo].[My Table].
                string strquery = "DELETE FROM " + QuoteMultipartName(strTableNameAndSchema);

                try
                {
                    //Create command and assign the query and connection to it
                    using (SqlCommand cmd = new SqlCommand(strquery, this.connection))
                    {
                        //Execute command
                        cmd.ExecuteNonQuery();
                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return true;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }

        /// <summary>
        /// Drops a table
        /// </summary>
        public bool DropTable(string strTableNameAndSchema)
        {
            if (this.OpenConnection() == true)
            {
                string strquery = "DROP TABLE " + QuoteMultipartName(strTableNameAndSchema);

                try
                {
                    //Create command and assign the query and connection to it
                    using (SqlCommand cmd = new SqlCommand(strquery, this.connection))
                    {
                        //Execute command
                        cmd.ExecuteNonQuery();
                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return true;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }

        /// <summary>
        /// Splits a (possibly bracketed) multipart object name and quotes each part as an identifier
        /// </summary>
        private static string QuoteMultipartName(string name)
        {
            // A null name yields null, which leaves the statement as bare "DELETE FROM " or "DROP
            // TABLE ". The server rejects that, and the method returns false.
            if (name == null)
                return null;

            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inBrackets = false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (inBrackets)
                {
                    if (c == ']')
                    {
                        // Inside brackets, "]]" is an escaped "]". A single "]" ends the bracket.
                        // If the closing bracket never comes, the rest of the string is taken
                        // literally as part of the last part.
                        if (i + 1 < name.Length && name[i + 1] == ']') { current.Append(']'); i++; }
                        else inBrackets = false;
                    }
                    else current.Append(c);
                }
                else if (c == '[') inBrackets = true;
                else if (c == '.') { parts.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            parts.Add(current.ToString());

            // Empty parts stay unbracketed so a skipped schema keeps its meaning. For example,
            // "db..t" gives "[db]..[t]", and "[a]]b].c" gives "[a]]b].[c]".
            return string.Join(".", parts.Select(s => s.Length == 0 ? "" : "[" + s.Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Drops a procedure
        /// </summary>
        public bool DropProcedure(string strTableNameAndSchema)
        {
            if (this.OpenConnection() == true)
            {
                // Quoted as DropTable does, so "dbo.p" is sent as [dbo].[p].
                string strquery = "DROP PROCEDURE " + QuoteMultipartName(strTableNameAndSchema);

                try
                {
                    //Create command and assign the query and connection to it
                    using (SqlCommand cmd = new SqlCommand(strquery, this.connection))
                    {
                        //Execute command
                        cmd.ExecuteNonQuery();
                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return true;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }


        /// <summary>
        /// returns the most recent identity inserted into a specific table, if no table name is given it is identical to 
        ///         the returned number from the function sql_query(query) called with an insertion query
        /// </summary>
        public int GetLastInsertedRowID(string strTableNameAndSchema = null)
        {
            // With no table name, no database call is made. This is the value from the last
            // sql_query(string): -1 before any insert and after a failure.
            if (strTableNameAndSchema == null)
            {
                return insertedID;
            }

            if (this.OpenConnection() == true)
            {
                // IDENT_CURRENT reports the last identity for the table from any session or scope.
                // It is NULL when the table does not exist or has no identity column.
                string strquery = "SELECT IDENT_CURRENT(@tableName) AS identCurrent;";

                try
                {
                    using (SqlCommand cmd = new SqlCommand(strquery, this.connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", strTableNameAndSchema);

                        //Execute command
                        cmd.ExecuteNonQuery();

                        // The SELECT runs a second time here. Only this reader's result is used.
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader != null && reader.FieldCount != 0 && reader.HasRows)
                        {
                            this.lastError = new string[] { };
                            while (reader.Read())
                            {
                                return Convert.ToInt32(reader["identCurrent"]);
                            }
                        }
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    // A NULL IDENT_CURRENT (no such table, or no identity column) cannot be
                    // converted, and is reported here.
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            // Zero means the open, the query or the read failed. The cached path above returns -1
            // instead.
            return 0;
        }

        /// <summary>
        /// Returns the number of records affected by an insertion or deletion among others.
        /// </summary>
        public int GetNumRecordsAffected()
        {
            return recordsAffected;
        }


        /// <summary>
        /// Checks whether a specific table in the database exists
        /// </summary>
        public bool IfTableExists(string strTableNameAndSchema)
        {
            if (this.OpenConnection() == true)
            {
                // Only TABLE_NAME is compared. A schema-qualified argument such as "dbo.T" never
                // matches, and a table named T in any schema counts.
                string Query = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME=@tableName;";
                
                //Create Command
                try
                {
                    using (SqlCommand cmd = new SqlCommand(Query, this.connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", (object)strTableNameAndSchema ?? DBNull.Value);

                        object counted = cmd.ExecuteScalar();

                        // COUNT(*) always yields exactly one row, so this parse sees a number
                        // unless the query itself failed.
                        int Count = int.Parse(counted == null ? "" : counted.ToString());

                        //close Connection
                        this.CloseConnection();

                        this.lastError = new string[] { };
                        return Count > 0;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }


        /// <summary>
        /// Checks whether a specific view in the database exists
        /// </summary>
        public bool IfViewExists(string strTableNameAndSchema)
        {
            if (this.OpenConnection() == true)
            {
                string Query = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='VIEW' AND TABLE_NAME=@tableName;";

                //Create Command
                try
                {
                    using (SqlCommand cmd = new SqlCommand(Query, this.connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", (object)strTableNameAndSchema ?? DBNull.Value);

                        object counted = cmd.ExecuteScalar();

                        int Count = int.Parse(counted == null ? "" : counted.ToString());

                        //close Connection
                        this.CloseConnection();

                        this.lastError = new string[] { };
                        return Count > 0;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether a specific column in the database exists
        /// </summary>
        public bool IfColumnExists(string strTableNameAndSchema, string column)
        {
            if (this.OpenConnection() == true)
            {
                // INFORMATION_SCHEMA.COLUMNS also lists view columns, so a view with this column
                // returns true as well.
                string Query = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@tableName AND COLUMN_NAME=@columnName;";
                
                //Create Command
                try
                {
                    using (SqlCommand cmd = new SqlCommand(Query, this.connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", (object)strTableNameAndSchema ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@columnName", (object)column ?? DBNull.Value);

                        object counted = cmd.ExecuteScalar();

                        int Count = int.Parse(counted == null ? "" : counted.ToString());

                        //close Connection
                        this.CloseConnection();
                        this.lastError = new string[] { };
                        return Count > 0;
                    }
                }
                catch (SqlException ex)
                {
                    this.lastError = new string[] { ex.Message, ex.ErrorCode.ToString() };
                    this.CloseConnection();
                }
                catch (Exception ex)
                {
                    this.lastError = new string[] { ex.Message, SQL_ERROR_CODE.ToString() };
                    this.CloseConnection();
                }
            }
            return false;
        }
    }
}
