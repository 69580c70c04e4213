// SQL Server stand-in (not SQL Server): a small TDS 7.4 server on 127.0.0.1 that answers what System.Data.SqlClient
// sends for the library's calls and hands each statement to SQLite (Microsoft.Data.Sqlite), one database for the process.
// Sign-in is not rebuilt: a SQL login is accepted as it is, a Kerberos one checked (stubs/kerberos.sh). No encryption.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS, code page 1252
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const int More = 0x01, Failed = 0x02, Counted = 0x10, Select = 0xC1;

    readonly TcpListener listener;
    readonly SqliteConnection db;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Listens on 127.0.0.1 at port (0 picks a free one), over a database in memory or in file.</summary>
    public static TdsServer Start(int port, string file = null) => new TdsServer(port, file);

    TdsServer(int port, string file)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        db = new SqliteConnection("Data Source=" + (file ?? ":memory:"));
        db.Open();
        using (var setup = db.CreateCommand())
        {
            // sqlite_sequence, which keeps the identities, is made by the first AUTOINCREMENT table.
            setup.CommandText = "CREATE TEMP TABLE procedures (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT);"
                + "CREATE TABLE IF NOT EXISTS identity_counter_made (id INTEGER PRIMARY KEY AUTOINCREMENT); DROP TABLE identity_counter_made;";
            setup.ExecuteNonQuery();
        }
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        listener.Stop();
        lock (db)
            db.Dispose();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        int packetSize = 4096;
        try
        {
            for (var (type, message) = Read(stream); message != null; (type, message) = Read(stream))
            {
                if (type == 0x11) // what a client says after the last SSPI token needs no answer
                    continue;
                var reply = new BinaryWriter(new MemoryStream());
                if (type == 0x12)
                    Prelogin(reply);
                else if (type == 0x10 && (packetSize = Login(stream, reply, message)) == 0)
                    return;
                else if (type == 0x01) // the SQL text follows the ALL_HEADERS, whose length comes first
                    Execute(reply, Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), null, Done);
                else if (type == 0x03)
                    Rpc(reply, message);
                Send(stream, ((MemoryStream)reply.BaseStream).ToArray(), packetSize);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>One message: its packets' type and their data joined, or null when the client has gone.</summary>
    static (byte, byte[]) Read(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return (0, null);
            var packet = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(packet);
            data.Write(packet);
        } while ((header[1] & 0x01) == 0);
        return (header[0], data.ToArray());
    }

    /// <summary>A reply message, in packets of at most packetSize bytes.</summary>
    static void Send(Stream stream, byte[] data, int packetSize)
    {
        int offset = 0, id = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            var header = new byte[] { 0x04, (byte)(offset + length == data.Length ? 1 : 0), 0, 0, 0, 0, (byte)id++, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            stream.Write(header);
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    static void Prelogin(BinaryWriter w)
    {
        // VERSION at 11, six bytes; ENCRYPTION at 17, one byte: not supported.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
    }

    /// <summary>Answers LOGIN7; returns the packet size the client asked for, or 0 where the login is refused.</summary>
    static int Login(Stream stream, BinaryWriter w, byte[] m)
    {
        ushort At(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(offset));
        string database = Encoding.Unicode.GetString(m, At(68), At(70) * 2);
        int packetSize = BitConverter.ToInt32(m, 8);
        if ((m[25] & 0x80) != 0 && !SignIn(stream, w, m.AsSpan(At(78), At(80)).ToArray(), packetSize))
            return 0;
        // The database named at sign-in is echoed back as the current one without any check, so
        // any Initial Catalog is accepted; SQL Server refuses a login to a database that does not
        // exist.
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database.Length > 0 ? database : "master"); BVarChar(t, "master"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0, 1 }); });
        Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, packetSize.ToString()); BVarChar(t, "4096"); });
        WriteDone(w, Done, 0, 0, 0);
        return packetSize;
    }

    /// <summary>Integrated security: the client's SSPI data is checked against the keytab in KRB5_KTNAME.</summary>
    static bool SignIn(Stream stream, BinaryWriter w, byte[] blob, int packetSize)
    {
        using var auth = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions());
        while (true)
        {
            byte[] reply = auth.GetOutgoingBlob(blob, out NegotiateAuthenticationStatusCode status);
            if (status != NegotiateAuthenticationStatusCode.Completed && status != NegotiateAuthenticationStatusCode.ContinueNeeded)
            {
                WriteError(w, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 18452);
                WriteDone(w, Done, Failed, 0, 0);
                Send(stream, ((MemoryStream)w.BaseStream).ToArray(), packetSize);
                return false;
            }
            if (reply?.Length > 0)
                Token(w, 0xED, t => t.Write(reply));
            if (status == NegotiateAuthenticationStatusCode.Completed)
                return true;
            Send(stream, ((MemoryStream)w.BaseStream).ToArray(), packetSize);
            w.BaseStream.SetLength(0);
            blob = Read(stream).Item2;
        }
    }

    void Rpc(BinaryWriter w, byte[] m)
    {
        int p = BitConverter.ToInt32(m);
        // Only sp_executesql, procedure number 10, which SqlClient calls for a command with parameters.
        if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10)
        {
            WriteError(w, "Only sp_executesql is served by this stand-in.");
            WriteDone(w, DoneProc, Failed, 0, 0);
            return;
        }
        p += 6;
        var values = new List<(string, object)>();
        while (p < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
            p += 2 + m[p] * 2;
            values.Add((name, Value(m, ref p)));
        }
        // The statement, then the parameters' declarations, then the parameters.
        Execute(w, (string)values[0].Item2, values.Skip(2), DoneInProc);
        w.Write((byte)0x79);
        w.Write(0);
        WriteDone(w, DoneProc, 0, 0, 0);
    }

    /// <summary>One RPC parameter's value, from its TYPE_INFO on.</summary>
    static object Value(byte[] m, ref int p)
    {
        byte type = m[p++];
        if (type is 0x26 or 0x68 or 0x6D) // INTN, BITN, FLTN
        {
            int length = m[p + 1];
            p += 2 + length;
            var span = m.AsSpan(p - length, length);
            return length switch
            {
                0 => DBNull.Value,
                1 => (long)span[0],
                2 => (long)BinaryPrimitives.ReadInt16LittleEndian(span),
                4 when type == 0x6D => (double)BinaryPrimitives.ReadSingleLittleEndian(span),
                4 => (long)BinaryPrimitives.ReadInt32LittleEndian(span),
                _ when type == 0x6D => BinaryPrimitives.ReadDoubleLittleEndian(span),
                _ => BinaryPrimitives.ReadInt64LittleEndian(span),
            };
        }
        // A parameter of any other type, such as datetime or decimal, throws here, and the
        // exception leaves Serve uncaught, which ends the handling of that connection; SQL Server
        // accepts every TDS parameter type.
        if (type is not (0xE7 or 0xA7 or 0xA5)) // NVARCHAR, VARCHAR, VARBINARY
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        bool max = BitConverter.ToUInt16(m, p) == 0xFFFF;
        p += type == 0xA5 ? 2 : 7;
        var bytes = new MemoryStream();
        if (max && BitConverter.ToUInt64(m, p) == ulong.MaxValue || !max && BitConverter.ToUInt16(m, p) == 0xFFFF)
        {
            p += max ? 8 : 2;
            return DBNull.Value;
        }
        if (!max)
        {
            bytes.Write(m, p + 2, BitConverter.ToUInt16(m, p));
            p += 2 + BitConverter.ToUInt16(m, p);
        }
        else
            for (p += 8; BitConverter.ToInt32(m, p) > 0; p += 4 + BitConverter.ToInt32(m, p))
                bytes.Write(m, p + 4, BitConverter.ToInt32(m, p));
        p += max ? 4 : 0;
        return type == 0xA5 ? bytes.ToArray() : (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes.ToArray());
    }

    /// <summary>Runs a batch statement by statement: a result set or a DONE each, and at the first failure an ERROR.</summary>
    void Execute(BinaryWriter w, string batch, IEnumerable<(string, object)> parameters, byte done)
    {
        var statements = TSql.Split(batch);
        int more = done == DoneInProc ? More : 0;
        lock (db)
        {
            for (int n = 0; n < statements.Count; n++)
            {
                try
                {
                    Run(w, statements[n], parameters, done, n < statements.Count - 1 ? More : more);
                }
                catch (Exception e) when (e is SqliteException or InvalidOperationException)
                {
                    // Every failure goes out with error number 50000, the default of WriteError,
                    // and SQLite's own wording, such as "no such table: Missing" cut from between
                    // its quotes; SQL Server gives its own numbers and messages, such as 208 with
                    // "Invalid object name".
                    WriteError(w, e is SqliteException ? e.Message[(e.Message.IndexOf(": ") + 3)..^2] : e.Message); // SQLite's own words
                    WriteDone(w, done, Failed | more, 0, 0);
                    return;
                }
            }
        }
        if (statements.Count == 0)
            WriteDone(w, done, more, 0, 0);
    }

    void Run(BinaryWriter w, List<string> statement, IEnumerable<(string, object)> parameters, byte done, int more)
    {
        var tokens = TSql.Rewrite(statement);
        using var command = db.CreateCommand();
        command.CommandText = string.Join(" ", tokens);
        foreach (var (name, value) in parameters ?? [])
            command.Parameters.AddWithValue(name, value);
        // Procedures are kept to be listed and dropped; none is run.
        bool dropProcedure = TSql.Is(tokens, "DROP", "PROCEDURE");
        if (TSql.Is(tokens, "CREATE", "PROCEDURE") || dropProcedure)
        {
            command.CommandText = dropProcedure ? "DELETE FROM temp.procedures WHERE name = $name" : "INSERT INTO temp.procedures VALUES ($name, $definition)";
            command.Parameters.AddWithValue("$name", TSql.Name(tokens[2]));
            command.Parameters.AddWithValue("$definition", string.Join(" ", statement));
        }
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            if (dropProcedure && reader.RecordsAffected == 0)
                throw new InvalidOperationException("Cannot drop the procedure '" + TSql.Name(tokens[2]) + "', because it does not exist or you do not have permission.");
            bool counted = tokens[0].ToUpperInvariant() is "INSERT" or "UPDATE" or "DELETE";
            WriteDone(w, done, more | (counted ? Counted : 0), 0, counted ? reader.RecordsAffected : 0);
            return;
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            rows.Add(new object[reader.FieldCount]);
            reader.GetValues(rows[^1]);
        }
        // Column types are worked out from the values returned, not from the declared columns. A
        // column whose values all fit in 32 bits goes out as int even where it was declared
        // BIGINT, and a column with no non-null values goes out as nvarchar. SQL Server sends each
        // column's declared type.
        var kinds = Enumerable.Range(0, reader.FieldCount).Select(c => Kind(rows.Select(r => r[c]).Where(v => v is not DBNull).ToList())).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (int c = 0; c < kinds.Length; c++)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            w.Write(kinds[c] switch
            {
                'i' => new byte[] { 0x26, 4 },
                'l' => new byte[] { 0x26, 8 },
                'f' => new byte[] { 0x6D, 8 },
                'b' => new byte[] { 0xA5, 0xFF, 0xFF },
                _ => new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray(),
            });
            BVarChar(w, reader.GetName(c));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < kinds.Length; c++)
                WriteValue(w, kinds[c], row[c]);
        }
        WriteDone(w, done, more | Counted, Select, rows.Count);
    }

    /// <summary>A column's type, from its values: int, bigint, float, varbinary or nvarchar.</summary>
    static char Kind(List<object> values) =>
        values.Count == 0 ? 's'
        : values.All(v => v is long) ? (values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? 'i' : 'l')
        : values.All(v => v is long or double) ? 'f'
        : values.All(v => v is byte[]) ? 'b' : 's';

    static void WriteValue(BinaryWriter w, char kind, object value)
    {
        if (kind is 'i' or 'l' or 'f')
        {
            w.Write((byte)(value is DBNull ? 0 : kind == 'i' ? 4 : 8));
            if (value is not DBNull)
                w.Write(kind == 'i' ? BitConverter.GetBytes((int)(long)value)
                    : kind == 'l' ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes(Convert.ToDouble(value)));
            return;
        }
        if (value is DBNull)
        {
            w.Write(ulong.MaxValue);
            return;
        }
        // PLP: the whole length, one chunk, then a chunk of length 0.
        byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        w.Write((ulong)bytes.Length);
        if (bytes.Length > 0)
        {
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        w.Write(0);
    }

    static void WriteDone(BinaryWriter w, byte token, int status, int command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    static void WriteError(BinaryWriter w, string message, int number = 50000) => Token(w, 0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write((byte)16);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(t, "localhost");
        BVarChar(t, "");
        t.Write(1);
    });

    /// <summary>A token with a two-byte length before its body.</summary>
    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer));
        w.Write(token);
        w.Write((ushort)buffer.Length);
        w.Write(buffer.ToArray());
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        s = s.Length > 128 ? s[..128] : s; // a name's length, as SQL Server allows
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
