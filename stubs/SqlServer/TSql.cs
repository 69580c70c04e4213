// Part of the SQL Server stand-in (not SQL Server): splits a T-SQL batch into its statements, which T-SQL
// may write without ';' between them, and rewrites each into SQLite's dialect.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class TSql
{
    static readonly Regex Tokens = new(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|\d+(?:\.\d+)?(?:e[-+]?\d+)?|[\w@#$]+|<>|<=|>=|!=|\|\||.",
        RegexOptions.Singleline | RegexOptions.IgnoreCase);

    // The catalog views that callers query, as SQLite sees the same objects; procedures live in temp.procedures.
    static readonly Dictionary<string, string> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.Tables"] = "(SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')",
        ["sys.Procedures"] = "temp.procedures",
        ["INFORMATION_SCHEMA.TABLES"] = "(SELECT name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE"
            + " FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%')",
        ["INFORMATION_SCHEMA.COLUMNS"] = "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master m"
            + " JOIN pragma_table_info(m.name) c WHERE m.type IN ('table', 'view'))",
    };

    public static string Name(string token) => token[0] is '[' or '"' ? token[1..^1] : token;

    static string Upper(List<string> tokens, int i) => i < tokens.Count ? tokens[i].ToUpperInvariant() : "";

    public static bool Is(List<string> statement, string verb, string noun) =>
        Upper(statement, 0) == verb && (Upper(statement, 1) == noun || Upper(statement, 1) == noun[..4]);

    /// <summary>The statements of a batch, each as its tokens without white space or comments.</summary>
    public static List<List<string>> Split(string batch)
    {
        var statements = new List<List<string>>();
        var current = new List<string>();
        int depth = 0;
        foreach (Match m in Tokens.Matches(batch))
        {
            string t = m.Value, u = t.ToUpperInvariant();
            if (char.IsWhiteSpace(t[0]) || t.StartsWith("--") || t.StartsWith("/*"))
                continue;
            // CREATE PROCEDURE takes the rest of the batch as its body.
            if (depth == 0 && current.Count > 0 && !Is(current, "CREATE", "PROCEDURE") && (u == ";" || StartsStatement(current, u)))
            {
                statements.Add(current);
                current = new List<string>();
            }
            depth += t == "(" ? 1 : t == ")" ? -1 : 0;
            if (t != ";")
                current.Add(t);
        }
        if (current.Count > 0)
            statements.Add(current);
        return statements;
    }

    static bool StartsStatement(List<string> current, string u)
    {
        string previous = Upper(current, current.Count - 1);
        return u switch
        {
            "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "DROP" => previous != "ON",
            // The SELECT of INSERT ... SELECT, and a SELECT after a set operator or AS, go on the same statement.
            "SELECT" => previous is not ("UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "AS")
                && !(Upper(current, 0) == "INSERT" && !current.Any(x => x.ToUpperInvariant() is "VALUES" or "SELECT")),
            _ => false,
        };
    }

    /// <summary>One statement in SQLite's dialect, as tokens.</summary>
    public static List<string> Rewrite(List<string> statement)
    {
        var o = new List<string>();
        bool identityColumn = false;
        for (int i = 0; i < statement.Count; i++)
        {
            string t = statement[i], u = t.ToUpperInvariant();
            bool dotted = i + 2 < statement.Count && statement[i + 1] == ".";
            if (dotted && Catalog.TryGetValue(Name(t) + "." + Name(statement[i + 2]), out string view))
            {
                o.Add(view);
                i += 2;
            }
            else if (dotted && Name(t).Equals("dbo", StringComparison.OrdinalIgnoreCase))
                i++;
            else if (t[0] == '[')
                o.Add("\"" + t[1..^1].Replace("]]", "]").Replace("\"", "\"\"") + "\"");
            else if (u.StartsWith("N'"))
                o.Add(t[1..]);
            else if (u == "SCOPE_IDENTITY")
                o.Add("last_insert_rowid");
            else if (u == "IDENT_CURRENT" && i + 1 < statement.Count && statement[i + 1] == "(")
            {
                o.Add("(SELECT seq FROM sqlite_sequence WHERE name =");
                i++;
            }
            else if (u == "IDENTITY")
            {
                // The column keeps its name; its type and constraints become SQLite's counter, which starts at 1 and steps by 1.
                int start = o.Count, level = 0;
                while (!(level == 0 && o[start - 1] is "," or "("))
                    level += o[--start] == ")" ? 1 : o[start] == "(" ? -1 : 0;
                o.RemoveRange(start + 1, o.Count - start - 1);
                o.Add("INTEGER PRIMARY KEY AUTOINCREMENT");
                if (i + 1 < statement.Count && statement[i + 1] == "(")
                    i = statement.IndexOf(")", i);
                identityColumn = true;
            }
            else if (identityColumn && u is "PRIMARY" or "KEY" or "CLUSTERED" or "NONCLUSTERED")
                continue;
            else
            {
                identityColumn &= t is not ("," or ")");
                o.Add(t);
            }
        }
        return o;
    }
}
