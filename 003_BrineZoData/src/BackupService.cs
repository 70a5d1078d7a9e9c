using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Domain;
using Microsoft.Data.Sqlite;

namespace BrineZo.Data;

/// <summary>
/// A usable <c>.zip</c> named for the firm/company and instant it was taken.
/// </summary>
/// <param name="Path">Full path to the backup file.</param>
/// <param name="TakenLocal">When the backup was taken - the manifest's instant, in local time.</param>
/// <param name="CompanyNumber">The company the backup is of.</param>
/// <param name="CompanyName">That company's name at backup time.</param>
/// <param name="Tag">Why it was taken when not scheduled, or <c>null</c>.</param>
/// <param name="Bytes">The size of the <c>.zip</c>.</param>
public sealed record BackupInfo(
    string Path,
    DateTime TakenLocal,
    string CompanyNumber,
    string CompanyName,
    string? Tag,
    long Bytes);

/// <summary>The <c>manifest.json</c> a backup carries.</summary>
/// <summary>One financial year of a company: the year it starts in, its folder and its database.</summary>
public sealed record BackupYear(int StartYear, string Folder, string DbPath);

/// <summary>What a backup copies: the company's number and name, its <c>company.json</c> and its years.</summary>
public sealed record BackupSource(string Number, string Name, string InfoPath, IReadOnlyList<BackupYear> Years);

/// <summary>A backup just written: where, how large, how many years it holds and when it was taken.</summary>
public sealed record BackupOutcome(string Path, long Bytes, int Years, DateTime TakenAtUtc);

public sealed class BackupManifest
{
    /// <summary>The format a backup is written in, whatever the release that wrote it.</summary>
    public const int CurrentFormat = 1;

    public string App { get; set; } = "Manditally";
    public int Format { get; set; } = CurrentFormat;
    public string AppVersion { get; set; } = "";
    public string Machine { get; set; } = "";

    /// <summary>When the <c>.zip</c> was taken, in UTC.</summary>
    public DateTime TakenAtUtc { get; set; }

    /// <summary>The same instant in local time. A human check only - decisions use the UTC one.</summary>
    public string TakenAtLocal { get; set; } = "";

    public string CompanyNumber { get; set; } = "";
    public string CompanyName { get; set; } = "";

    /// <summary>
    /// Present only when asked for. The ordinary scheduled backup carries none.
    /// </summary>
    public string? Tag { get; set; }

    public List<BackupEntry> Files { get; set; } = [];
}

public sealed class BackupEntry
{
    /// <summary>Inside the <c>.zip</c>.</summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// null for company.json; a year's database carries the year it starts in.
    /// </summary>
    public int? StartYear { get; set; }   // null for company.json

    /// <summary>What the file is, read from <see cref="StartYear"/>.</summary>
    [JsonIgnore]
    public BackupService.Kind Kind => StartYear is null ? BackupService.Kind.Company : BackupService.Kind.Financial;
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Writes a company's whole data folder into one <c>.zip</c>: <c>company.json</c> plus, for
/// each financial year that has data, the live <c>&lt;year&gt;/manditally.db</c> under a
/// snapshot taken with SQLCipher's <c>sqlcipher_export</c>.
/// <para>
/// The snapshot matters: the live database runs in WAL mode, so its own file on its own may
/// be missing its latest pages. Exporting through the engine is what makes the copy
/// complete and readable on its own.
/// </para>
/// <para>
/// Years with no file yet are skipped. A backup with no database in it at all throws.
/// </para>
/// </summary>
public static class BackupService
{
    /// <summary>The kinds of file a backup holds.</summary>
    public enum Kind
    {
        /// <summary>The company's <c>company.json</c>.</summary>
        Company,

        /// <summary>A financial year's database.</summary>
        Financial,
    }

    public const string ManifestName = "manifest.json";
    public const string DbFileName = "manditally.db";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Has anything changed since the last backup? Read-only.
    /// <para>
    /// No record of <paramref name="lastBackupUtc"/> means due.
    /// </para>
    /// </summary>
    public static bool IsDue(BackupSource source, DateTime? lastBackupUtc)
    {
        // With no recorded time, nothing can be compared, so a backup is always due.
        if (lastBackupUtc is not { } since)
        {
            return true;
        }

        // Any error reading a file's time counts as due: it is better to back up once too often
        // than to miss a change.
        foreach (var year in source.Years)
        {
            try
            {
                // A file newer than the last backup means a change since. A year with no file yet
                // is skipped rather than counted as due.
                if (File.Exists(year.DbPath) &&
                    (File.GetLastWriteTimeUtc(year.DbPath) > since ||
                     (File.Exists(year.DbPath + "-wal") && File.GetLastWriteTimeUtc(year.DbPath + "-wal") > since)))
                {
                    return true;
                }
            }
            catch (IOException) { return true; }            // locked, so still in use
            catch (UnauthorizedAccessException) { return true; }
        }

        try
        {
            if (File.Exists(source.InfoPath) && File.GetLastWriteTimeUtc(source.InfoPath) > since)
            {
                return true;
            }
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }

        return false;
    }

    /// <summary>
    /// As <see cref="Create"/>, for letting the UI stay live.
    /// </summary>
    public static Task<BackupOutcome> CreateAsync(
        BackupSource source,
        string destinationDir,
        string appVersion = "",
        string? tag = null,
        CancellationToken ct = default)
    {
        return Task.Run(() => Create(source, destinationDir, appVersion, tag, ct), ct);
    }

    /// <summary>Writes the backup; the manifest's shape is in its own doc-comment.</summary>
    public static BackupOutcome Create(
        BackupSource source,
        string destinationDir,
        string appVersion = "",
        string? tag = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDir);

        // Releasing the pooled connections checkpoints each year's WAL into its file before the
        // instant is taken, not during the snapshot, which left the file newer than the backup.
        SqliteConnection.ClearAllPools();
        // A year still in the older plain form is encrypted first, as every opener does, so the
        // keyed snapshot can read it.
        foreach (var year in source.Years) DbCipher.EnsureEncrypted(year.DbPath);
        var takenAt = DateTime.UtcNow;
        var takenLocal = takenAt.ToLocalTime();

        // A new GUID folder per run, so two backups running at once never share a stage.
        var stage = Path.Combine(
            Path.GetTempPath(), "manditally-backup", Guid.NewGuid().ToString("N"));
        var zipPath = stage + ".zip";

        try
        {
            Directory.CreateDirectory(stage);

            var manifest = new BackupManifest
            {
                AppVersion = appVersion,
                Machine = SafeMachineName(),
                TakenAtUtc = takenAt,
                TakenAtLocal = takenLocal.ToString("dd-MM-yyyy HH:mm"),
                CompanyNumber = source.Number,
                CompanyName = source.Name,
                Tag = string.IsNullOrWhiteSpace(tag)
                    ? null
                    : Slug(tag, max: 16).ToLowerInvariant(),
            };

            if (File.Exists(source.InfoPath))
            {
                var json = Path.Combine(stage, "company.json");
                File.WriteAllBytes(json, File.ReadAllBytes(source.InfoPath));
                manifest.Files.Add(Describe("company.json", json, null));
            }

            var years = 0;
            foreach (var year in source.Years)
            {
                ct.ThrowIfCancellationRequested();

                // No db yet: an empty year, not a fault. See the class remarks.
                if (!File.Exists(year.DbPath))
                {
                    continue;
                }

                var yearDir = Path.Combine(stage, year.Folder);
                Directory.CreateDirectory(yearDir);

                var snapshot = Path.Combine(yearDir, DbFileName);
                Snapshot(year.DbPath, snapshot);
                // Each snapshot is checked before it is described, so a hash is never recorded for
                // a file that will not open.
                Verify(snapshot, year.Folder);

                manifest.Files.Add(
                    Describe(year.Folder + "/" + DbFileName, snapshot, year.StartYear));
                years++;
            }

            // company.json alone does not count; a backup is refused unless at least one year's
            // database went in.
            if (years == 0)
            {
                throw new InvalidOperationException(
                    $"Nothing to back up for {source.Name} - no financial year has a database yet.");
            }

            // Written last, after the data it describes.
            File.WriteAllText(
                Path.Combine(stage, ManifestName),
                JsonSerializer.Serialize(manifest, Json),
                new UTF8Encoding(false));

            // The last point where cancelling still leaves nothing behind; once zipping starts the
            // backup runs to the end.
            ct.ThrowIfCancellationRequested();

            ZipFile.CreateFromDirectory(
                stage, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);

            Directory.CreateDirectory(destinationDir);
            // The name comes from local time to the minute, so two backups in the same minute
            // collide; FreePath then adds a suffix.
            var destination = FreePath(
                destinationDir, FileNameFor(source, takenLocal, manifest.Tag));

            // Moved only after the zip is complete, so the destination folder never holds a
            // half-written backup under a real name.
            File.Move(zipPath, destination);

            return new BackupOutcome(destination, new FileInfo(destination).Length, years, takenAt);
        }
        finally
        {
            // Runs on success and failure alike: the stage folder always goes, and the temp zip
            // too unless it was already moved away.
            SafeDeleteDir(stage);
            SafeDelete(zipPath);
        }
    }

    public static string FileNameFor(BackupSource source, DateTime whenLocal, string? tag = null)
    {
        var when = whenLocal.ToString("yyyyMMdd-HHmm");
        // A scheduled one carries no marker.
        var marker = string.IsNullOrWhiteSpace(tag) ? "" : "_" + Slug(tag, max: 16).ToLowerInvariant();
        // Number and name are each slugged, so the file name holds only letters, digits, '-' and
        // the '_' separators.
        return $"{Slug(source.Number, max: 12)}_{Slug(source.Name, max: 40)}_{when}{marker}.zip";
    }

    /// <summary>Reads <see cref="ManifestName"/>, or <c>null</c> for a <c>.zip</c> that isn't a backup.</summary>
    public static BackupManifest? ReadManifest(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.GetEntry(ManifestName);
            if (entry is null)
            {
                return null;
            }

            using var stream = entry.Open();
            // A manifest.json naming no company is someone else's (a browser extension's, say).
            return JsonSerializer.Deserialize<BackupManifest>(stream, Json) is { CompanyNumber.Length: > 0 } manifest
                ? manifest : null;
        }
        catch (IOException) { return null; }
        catch (InvalidDataException) { return null; }
        catch (JsonException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The backups in <paramref name="folder"/>, newest first per manifest. A <c>.zip</c> with no
    /// readable manifest - someone else's, or a half one - is left out rather than thrown on.
    /// </summary>
    public static List<BackupInfo> List(string folder, string? companyNumber = null)
    {
        var result = new List<BackupInfo>();
        if (!Directory.Exists(folder))
        {
            return result;
        }

        string[] zips;
        try
        {
            zips = Directory.GetFiles(folder, "*.zip");
        }
        catch (IOException) { return result; }            // the folder vanished between the two lines
        catch (UnauthorizedAccessException) { return result; }

        foreach (var path in zips)
        {
            var manifest = ReadManifest(path);
            if (manifest is null)
            {
                continue;
            }

            // Company numbers match ignoring case, as Slug upper-cases them in file names anyway.
            if (companyNumber is not null &&
                !string.Equals(manifest.CompanyNumber, companyNumber, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A file that vanishes or is locked between reading its manifest and its size is left
            // out.
            long bytes;
            try
            {
                bytes = new FileInfo(path).Length;
            }
            catch (IOException)
            {
                continue;
            }

            result.Add(new BackupInfo(path, LocalTimeOf(manifest), manifest.CompanyNumber, manifest.CompanyName, manifest.Tag, bytes));
        }

        // Newest first, ordered by the manifest's instant rather than the file's name or
        // timestamps, so a renamed or copied file keeps its place.
        result.Sort((a, b) => b.TakenLocal.CompareTo(a.TakenLocal));
        return result;
    }

    private static DateTime LocalTimeOf(BackupManifest m) =>
        (m.TakenAtUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(m.TakenAtUtc, DateTimeKind.Utc) : m.TakenAtUtc.ToUniversalTime()).ToLocalTime();

    /// <summary>
    /// Snapshots the open, keyed, WAL live database to its own single readable file:
    /// ATTACH+KEY the target, set its KDF iterations, <c>sqlcipher_export</c>, DETACH.
    /// </summary>
    private static void Snapshot(string livePath, string target)
    {
        SafeDelete(target);

        using (var conn = new SqliteConnection(DbKey.ConnString(livePath)))
        {
            conn.Open();
            SqlCipher.SqlCipherExport.Register(conn);
            using var cmd = conn.CreateCommand();
            // The path and passphrase are spliced into SQL text, so each single quote is doubled
            // by Sql to keep the literal closed in the right place.
            cmd.CommandText = $"ATTACH DATABASE '{Sql(target)}' AS bak KEY '{Sql(DbKey.Passphrase)}';";
            cmd.ExecuteNonQuery();
            // The snapshot's KDF iteration count is set here before export; opening the snapshot
            // later has to use the same setting or the key derives differently.
            cmd.CommandText = "PRAGMA bak.kdf_iter = 1000;";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT sqlcipher_export('bak');";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DETACH DATABASE bak;";
            cmd.ExecuteNonQuery();
        }

        // Release pooled handles so the snapshot file is not held open.
        SqliteConnection.ClearAllPools();
    }

    private static void Verify(string path, string label)
    {
        string? result;
        try
        {
            using var conn = new SqliteConnection(DbKey.ConnString(path));
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            result = cmd.ExecuteScalar() as string;
        }
        catch (SqliteException ex)
        {
            throw new IOException($"Backup of {label} could not be re-opened: {ex.Message}", ex);
        }
        finally
        {
            // This open would otherwise stay pooled, holding the staged snapshot open.
            SqliteConnection.ClearAllPools();
        }

        // Anything but "ok" fails the whole backup, including a null result when the check returns
        // no row.
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"Backup of {label} failed its integrity check ({result ?? "no result"}).");
        }
    }

    private static BackupEntry Describe(string inZip, string staged, int? startYear)
    {
        // The length is read from the same open stream that is hashed, so size and hash describe
        // one and the same read.
        using var stream = File.OpenRead(staged);
        return new BackupEntry
        {
            Path = inZip,
            StartYear = startYear,
            Bytes = stream.Length,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
        };
    }

    /// <summary>
    /// A path that doesn't replace anything. Silently overwriting an earlier backup is not
    /// an acceptable way to avoid the name.
    /// </summary>
    private static string FreePath(string dir, string fileName)
    {
        var candidate = Path.Combine(dir, fileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Tries "-1" to "-999". For example, "X_20240101-0930.zip" taken becomes
        // "X_20240101-0930-1.zip".
        for (var i = 1; i < 1000; i++)
        {
            candidate = Path.Combine(dir, $"{stem}-{i}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException($"Too many backups already named like '{fileName}' in {dir}.");
    }

    /// <summary>Upper-case letters and digits, anything else folded to a single '-'.</summary>
    private static string Slug(string text, int max)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Trim())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToUpperInvariant(c));
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }

        // A trailing '-' can come from characters at the end; trimming here and again after the
        // cut keeps edges clean. For example, " a.b! " becomes "A-B".
        var slug = sb.ToString().Trim('-');
        if (slug.Length > max)
        {
            slug = slug[..max].Trim('-');
        }

        // A text with no letters or digits gives "COMPANY", so no part of the file name is ever
        // empty.
        return slug.Length == 0 ? "COMPANY" : slug;
    }

    /// <summary>The machine's name, or empty when it can't be read.</summary>
    private static string SafeMachineName()
    {
        // Reading the machine name can throw; the backup goes on with an empty name rather than
        // fail.
        try { return Environment.MachineName; }
        catch { return ""; }
    }

    private static string Sql(string s) => s.Replace("'", "''");

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // A stray temp file is harmless; a failing cleanup must not mask the
            // exception from the actual backup operation.
        }
    }

    private static void SafeDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // See SafeDelete.
        }
    }
}
