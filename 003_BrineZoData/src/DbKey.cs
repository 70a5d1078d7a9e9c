using Microsoft.Data.Sqlite;

namespace BrineZo.Data;

/// <summary>
/// How a company-year database is opened: an SQLite file encrypted the SQLCipher 4 way, keyed by
/// the program's passphrase, with the key derivation at the iteration count BackupService also
/// gives its snapshots.
/// </summary>
public static class DbKey
{
    /// <summary>
    /// The key every company-year database is encrypted with. The real one is not in the source
    /// this program was rebuilt from; this stands in its place, as the legacy database's password
    /// does.
    /// </summary>
    public const string Passphrase = "<company-db-passphrase>";

    /// <summary>The cipher settings, passed to SQLite as URI parameters of the file name.</summary>
    internal const string CipherParameters = "cipher=sqlcipher&legacy=4&kdf_iter=1000";

    /// <summary>The connection string that opens <paramref name="dbPath"/> with the key.</summary>
    public static string ConnString(string dbPath) => new SqliteConnectionStringBuilder
    {
        DataSource = Uri(dbPath) + "?" + CipherParameters,
        Password = Passphrase,
    }.ToString();

    /// <summary>An SQLite URI file name for a path: "file:///C:/x/y.db" or "file:///tmp/y.db".</summary>
    internal static string Uri(string dbPath)
    {
        var path = Path.GetFullPath(dbPath).Replace('\\', '/')
            .Replace("%", "%25").Replace("?", "%3F").Replace("#", "%23");
        return "file:///" + path.TrimStart('/');
    }
}
