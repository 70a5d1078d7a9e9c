using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace BrineZo.Data;

/// <summary>
/// Ensures every table computed from the EF model exists in the database.
///
/// EF's <c>Database.EnsureCreated()</c> only creates a database that is
/// <em>completely</em> missing. When the file exists but a table was added
/// afterwards (a new model entity), nothing new is created and every query on
/// that table fails with "no such table". Conversely, running the full
/// generated creation script over an existing file aborts at the first
/// statement whose object already exists.
///
/// TablePatch is additive and idempotent: it asks the live database which
/// tables actually exist, generates the model's full schema, then executes —
/// inside one transaction — only the statements for missing tables and for the
/// indexes on those tables, rewritten with <c>IF NOT EXISTS</c>.
/// Statements are matched by the table/index named in "CREATE ..." rather than
/// by prefix: a UNIQUE constraint *inside* a CREATE TABLE is emitted as a
/// standalone "CREATE UNIQUE INDEX" statement and must follow its table.
/// </summary>
public static class TablePatch
{
    /// <summary>
    /// Returns one log line per table or index created; an empty list means nothing was missing and
    /// nothing was executed.
    /// </summary>
    public static IReadOnlyList<string> EnsureTables(BrineZoDbContext db)
    {
        var log = new List<string>();
        var conn = db.Database.GetDbConnection();
        // Only closes the connection if it was opened here, so a caller's open connection stays
        // open afterwards.
        bool close = conn.State != System.Data.ConnectionState.Open;
        if (close) conn.Open();
        try {
            HashSet<string> existing = ExistingObjects(conn);
            // A table named by several entity types (shared table) is kept once; comparison
            // ignores case as SQLite names do.
            var wantedTables = db.Model.GetEntityTypes()
                .Select(e => e.GetTableName())
                .Where(t => t != null && !existing.Contains(t!))
                .Select(t => t!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Returning before the transaction means an up-to-date database is never written to.
            if (wantedTables.Count == 0) return log;

            // names of the indexes on the missing tables, taken from the model, so an
            // index line is recognised by name instead of being guessed from the SQL text
            var wantedIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var et in db.Model.GetEntityTypes()) {
                string? table = et.GetTableName();
                if (table == null || !wantedTables.Contains(table)) continue;
                var id = StoreObjectIdentifier.Table(table);
                foreach (var ix in et.GetIndexes()) {
                    // Index names are resolved for the concrete table, since the same index can
                    // map to different names per store object.
                    string? name = ix.GetDatabaseName(in id);
                    if (name != null) wantedIndexes.Add(name);
                }
            }

            string script = db.Database.GenerateCreateScript();
            using var tx = conn.BeginTransaction();
            // Splitting on ';' assumes no semicolon occurs inside a generated statement, such as
            // in a default value or check text.
            foreach (var raw in script.Split(';')) {
                string stmt = raw.Trim();
                if (stmt.Length == 0) continue;
                string? obj = ObjectName(stmt);
                // Statements other than CREATE TABLE or CREATE INDEX, whose name cannot be read,
                // are skipped.
                if (obj == null) continue;
                bool isTable = stmt.StartsWith("CREATE TABLE",
                                               StringComparison.OrdinalIgnoreCase);
                bool isIndex = stmt.Contains("INDEX",
                                             StringComparison.OrdinalIgnoreCase)
                               && stmt.StartsWith("CREATE",
                                                  StringComparison.OrdinalIgnoreCase);
                // Tables come before their indexes in the generated script, so an index always
                // finds its table created earlier in this pass.
                if (isTable && wantedTables.Contains(obj)) {
                    Exec(conn, tx, Idempotent(stmt));
                    log.Add("created table " + obj);
                } else if (isIndex && wantedIndexes.Contains(obj)) {
                    Exec(conn, tx, Idempotent(stmt));
                    log.Add("created index " + obj);
                }
            }
            // If any statement throws, the transaction is disposed uncommitted and none of the new
            // tables remain.
            tx.Commit();
        } finally {
            if (close) conn.Close();
        }
        return log;
    }

    private static HashSet<string> ExistingObjects(System.Data.Common.DbConnection conn)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using System.Data.Common.DbCommand cmd = conn.CreateCommand();
        // Index names are read too, although only table names are checked against the model.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','index');";
        using System.Data.Common.DbDataReader r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>Name of the table/index a CREATE statement refers to
    /// ("CREATE TABLE "Expenses"..." / "CREATE UNIQUE INDEX "IX_EBook_Code"
    /// ON "Ebooks"..."), or null for anything else.</summary>
    private static string? ObjectName(string sql)
    {
        // Only double-quoted names match; for "CREATE UNIQUE INDEX "IX_A" ON "T"" the result is
        // IX_A, not T.
        var m = Regex.Match(sql,
            @"CREATE\s+(?:UNIQUE\s+)?(?:TABLE|INDEX)\s+""(?<n>[^""]+)""",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups["n"].Value : null;
    }

    /// <summary>Inserts "IF NOT EXISTS" after CREATE TABLE / CREATE [UNIQUE]
    /// INDEX.</summary>
    private static string Idempotent(string sql) =>
        Regex.Replace(sql,
            @"^(CREATE\s+(?:UNIQUE\s+)?(?:TABLE|INDEX))\s+""",
            @"$1 IF NOT EXISTS """,
            RegexOptions.IgnoreCase);

    private static void Exec(System.Data.Common.DbConnection conn,
                             System.Data.Common.DbTransaction tx, string sql)
    {
        using System.Data.Common.DbCommand cmd = conn.CreateCommand();
        // The command must be enlisted in the open transaction, or the provider rejects it.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
