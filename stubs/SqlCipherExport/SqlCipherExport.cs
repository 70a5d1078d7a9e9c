// Stand-in for SQLCipher's sqlcipher_export() SQL function, which the SQLite build this program
// uses (SQLite3 Multiple Ciphers, speaking the SQLCipher format) does not have. Registered on a
// connection, it copies the main database's schema, rows, sequences and user_version into an
// attached database, so that SQL written for SQLCipher ("SELECT sqlcipher_export('bak')") runs
// unchanged.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlCipher;

public static class SqlCipherExport
{
    private static readonly Regex CreateHead = new(
        @"^\s*CREATE\s+(?:UNIQUE\s+)?(?:TABLE|INDEX|VIEW|TRIGGER)\s+(?:IF\s+NOT\s+EXISTS\s+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Makes <c>sqlcipher_export(name)</c> callable on <paramref name="conn"/> (open).</summary>
    public static void Register(SqliteConnection conn)
        => conn.CreateFunction("sqlcipher_export", (string target) => { Export(conn, target); return (string?)null; });

    /// <summary>Copies everything of <c>main</c> into the attached database <paramref name="target"/>.</summary>
    public static void Export(SqliteConnection conn, string target)
    {
        var db = Quote(target);
        var objects = new List<(string Type, string Name, string Sql)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT type, name, sql FROM main.sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY rowid;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) objects.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        }

        var foreignKeys = Convert.ToInt64(Scalar(conn, "PRAGMA foreign_keys;"));
        Run(conn, "PRAGMA foreign_keys = OFF;");
        Run(conn, "BEGIN;");
        try
        {
            // Tables and their rows first, then what refers to tables: indexes, views, triggers.
            foreach (var o in objects.Where(o => o.Type == "table"))
            {
                Run(conn, Qualify(o.Sql, db));
                Run(conn, $"INSERT INTO {db}.{Quote(o.Name)} SELECT * FROM main.{Quote(o.Name)};");
            }
            if (Scalar(conn, "SELECT 1 FROM main.sqlite_master WHERE name = 'sqlite_sequence';") is not null)
            {
                Run(conn, $"DELETE FROM {db}.sqlite_sequence;");
                Run(conn, $"INSERT INTO {db}.sqlite_sequence SELECT * FROM main.sqlite_sequence;");
            }
            foreach (var type in new[] { "index", "view", "trigger" })
                foreach (var o in objects.Where(o => o.Type == type))
                    Run(conn, Qualify(o.Sql, db));
            Run(conn, $"PRAGMA {db}.user_version = {Convert.ToInt64(Scalar(conn, "PRAGMA main.user_version;"))};");
            Run(conn, "COMMIT;");
        }
        catch
        {
            Run(conn, "ROLLBACK;");
            throw;
        }
        finally
        {
            Run(conn, $"PRAGMA foreign_keys = {foreignKeys};");
        }
    }

    private static string Qualify(string sql, string db)
    {
        var head = CreateHead.Match(sql);
        if (!head.Success) throw new SqliteException($"sqlcipher_export: cannot copy \"{sql}\"", 1);
        return sql[..head.Length] + db + "." + sql[head.Length..];
    }

    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static void Run(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
