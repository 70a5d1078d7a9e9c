using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;

namespace BrineZo.Importer;

/// <summary>
/// Wraps one read-only OLE DB connection to a legacy .mdb and disposes it with the instance.
/// </summary>
public sealed class LegacyDb : IDisposable
{
    private readonly OleDbConnection conn;
    public LegacyDb(string path, string password = "<legacy-db-password>") { conn = OpenConn(path, password); }

    /// <summary>
    /// Mandi Tally 9.0 puts a Jet password on every .mdb, so an ACE driver is required
    /// first - but it is NOT always present, and Microsoft.Jet.OLEDB.4.0 is NOT always
    /// present either (it was removed from 64-bit Windows). Jet is the safe net because it
    /// is part of Windows itself, but it is only reached when this EXE runs as a 32-bit
    /// process, so the preferred path is to published it win-x86.
    /// </summary>
    public static readonly string[] Providers = Order();

    static string[] Order()
    {
        // A comma-separated MIGRATOR_PROVIDERS replaces the default list entirely; blanks and
        // whitespace are dropped.
        string? forced = Environment.GetEnvironmentVariable("MIGRATOR_PROVIDERS");
        if (!string.IsNullOrWhiteSpace(forced))
            return forced.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Tried in this order; the first provider that opens a file wins.
        return new[] { "Microsoft.ACE.OLEDB.12.0", "Microsoft.ACE.OLEDB.16.0", "Microsoft.Jet.OLEDB.4.0" };
    }

    /// <summary>The provider that actually opened the file on this machine (null until one does).</summary>
    public static string? Working { get; private set; }

    static string ConnString(string provider, string path, string pwd)
    {
        var builder = new OleDbConnectionStringBuilder { Provider = provider, DataSource = path };
        builder["Jet OLEDB:Database Password"] = pwd;
        // Read mode means this connection cannot change the legacy files.
        builder["Mode"] = "Read";
        return builder.ConnectionString;
    }

    static OleDbConnection OpenConn(string path, string pwd)
    {
        // Once any file has opened, later opens use that provider only, with no fallback, and a
        // failure throws the provider's own exception rather than NoProviderMessage.
        string? working = Working;
        if (working != null)
        {
            var known = new OleDbConnection(ConnString(working, path, pwd));
            known.Open();
            return known;
        }
        // This keeps the first failure as the inner exception.
        Exception? firstFailure = null;
        foreach (string provider in Providers)
        {
            try
            {
                var c = new OleDbConnection(ConnString(provider, path, pwd));
                c.Open();
                // Working is static, so one success fixes the provider for every later instance.
                Working = provider;
                return c;
            }
            catch (Exception ex) { firstFailure ??= ex; }
        }
        throw new InvalidOperationException(NoProviderMessage(path), firstFailure);
    }

    /// <summary>
    /// Tries to open the file: returns the provider that worked, or the reason none did.
    /// </summary>
    public static (string? Provider, string? Error) Probe(string mdbPath, string password = "<legacy-db-password>")
    {
        if (!File.Exists(mdbPath)) return (null, "Not found: " + mdbPath);
        try
        {
            using var _ = new LegacyDb(mdbPath, password);
            // This may be a provider cached by an earlier open, not one chosen freshly here.
            return (Working, null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    public static List<(string Provider, string Result)> Diagnose(string mdbPath, string password = "<legacy-db-password>")
    {
        // Tries every provider independently and ignores Working, so the report shows each
        // driver's result on this PC.
        var results = new List<(string, string)>();
        foreach (string provider in Providers)
        {
            try
            {
                using var c = new OleDbConnection(ConnString(provider, mdbPath, password));
                c.Open();
                results.Add((provider, "OK - opens the file"));
            }
            catch (Exception ex)
            {
                // Flattened so each provider stays on one report row.
                results.Add((provider, ex.Message.Replace("\r", " ").Replace("\n", " ").Trim()));
            }
        }
        return results;
    }

    static string NoProviderMessage(string path) =>
        "This computer cannot open the old Mandi Tally 9.0 data file:\n\n" + path +
        "\n\nNone of the Access database drivers answered: " + string.Join(", ", Providers) + "." +
        "\n\nMicrosoft.Jet.OLEDB.4.0 is part of Windows itself, so this normally means the " +
        "file is the problem, not the driver - it may be open in another program, " +
        "read-protected, or damaged. Close Mandi Tally 9.0 (and Access) and try again." +
        "\n\nIf it still fails, install the 32-bit \"Microsoft Access Database Engine 2016 " +
        "Redistributable\" (AccessDatabaseEngine.exe - NOT the _X64 one) and run this tool again.";
    public bool HasTable(string table)
    {
        // Restrictions are catalog, schema, name and type; only user tables match, so views and
        // system tables give false.
        var dt = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object?[] { null, null, table, "TABLE" });
        return dt is { Rows.Count: > 0 };
    }

    public List<Dictionary<string, object?>> Rows(string table)
    {
        // The name is wrapped in brackets below, so a ']' would end the identifier early; such
        // names are rejected.
        if (table != null && table.Contains(']'))
            throw new ArgumentException("Invalid table name.", nameof(table));
        var list = new List<Dictionary<string, object?>>();
        using var cmd = new OleDbCommand("SELECT * FROM [" + table + "]", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Column lookups ignore case, which Str, Dec and Date rely on.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(row);
        }
        return list;
    }

    public void Dispose() => conn.Dispose();

    /// <summary>
    /// Missing or null columns read as "", and values are trimmed.
    /// </summary>
    public static string Str(Dictionary<string, object?> r, string col) =>
        r.TryGetValue(col, out var v) && v != null ? v.ToString()!.Trim() : "";

    public static decimal Dec(Dictionary<string, object?> r, string col)
    {
        if (!r.TryGetValue(col, out var v) || v == null) return 0m;
        // Missing, null or unparseable values all read as 0; parsing uses the current culture.
        return decimal.TryParse(v.ToString(), out var d) ? d : 0m;
    }

    public static DateOnly? Date(Dictionary<string, object?> r, string col)
    {
        // Only DateTime values convert; any other type, including date text, gives null.
        if (r.TryGetValue(col, out var v) && v is DateTime dt) return DateOnly.FromDateTime(dt);
        return null;
    }
}
