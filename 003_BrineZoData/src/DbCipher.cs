using Microsoft.Data.Sqlite;

namespace BrineZo.Data;

/// <summary>
/// Brings a company-year database written before encryption to the encrypted form, in place:
/// the plain file is exported into an encrypted copy beside it, which then takes its name.
/// </summary>
public static class DbCipher
{
    private const string TempSuffix = ".encrypting";
    private const string PlainSuffix = ".plain";

    /// <summary>
    /// Encrypts <paramref name="path"/> when it is a plain SQLite file; true when it did. A file
    /// that does not exist yet, or is already encrypted, is left as it is.
    /// </summary>
    public static bool EnsureEncrypted(string path)
    {
        if (!File.Exists(path) || !IsPlain(path)) return false;

        var temp = path + TempSuffix;
        var plain = path + PlainSuffix;
        File.Delete(temp);
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            conn.Open();
            SqlCipher.SqlCipherExport.Register(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
            cmd.CommandText = $"ATTACH DATABASE '{DbKey.Uri(temp).Replace("'", "''")}?{DbKey.CipherParameters}' AS enc KEY '{DbKey.Passphrase.Replace("'", "''")}';";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT sqlcipher_export('enc');";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DETACH DATABASE enc;";
            cmd.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        // The plain file is moved aside before the encrypted one takes its name, so an
        // interruption leaves one of the two whole; CleanupTemp finishes or undoes the swap.
        File.Move(path, plain);
        File.Move(temp, path);
        DeleteWithSidecars(plain);
        return true;
    }

    /// <summary>Removes what an interrupted <see cref="EnsureEncrypted"/> left beside
    /// <paramref name="path"/>, restoring the plain file when the swap stopped half way.</summary>
    public static void CleanupTemp(string path)
    {
        var temp = path + TempSuffix;
        var plain = path + PlainSuffix;
        if (!File.Exists(path) && File.Exists(plain))
            File.Move(plain, path);
        DeleteWithSidecars(temp);
        if (File.Exists(path)) DeleteWithSidecars(plain);
    }

    /// <summary>A plain SQLite file starts with the text "SQLite format 3"; an encrypted one does not.</summary>
    private static bool IsPlain(string path)
    {
        var header = new byte[16];
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return fs.Read(header, 0, 16) == 16 && System.Text.Encoding.ASCII.GetString(header) == "SQLite format 3\0";
    }

    private static void DeleteWithSidecars(string path)
    {
        foreach (var p in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            if (File.Exists(p)) File.Delete(p);
    }
}
