using System.IO.Compression;
using System.Security.Cryptography;
using BrineZo.Domain;
using Microsoft.Data.Sqlite;

namespace BrineZo.Data;

/// <summary>
/// The proven copy of what a backup holds.
///
/// A backup that turns out to be no good is often discovered months later,
/// after the original has gone. So the backup is checked here: it is unpacked,
/// every file's size and checksum are compared with the manifest, and every
/// database is opened and asked for an integrity check - and only an answer of
/// "the whole thing is sound" releases a package.
///
/// Checking is safe to do: nothing is replaced until there is a package, and a
/// package never touches the live files until the person has chosen to.
/// </summary>
public static class RestoreService
{
    /// <summary>Checks a backup without restoring anything from it.</summary>
    public static RestoreCheck Check(string zipPath)
    {
        var problems = new List<string>();
        var manifest = BackupService.ReadManifest(zipPath);
        // A zip without a readable manifest is not treated as a backup at all. The null manifest
        // in the result is what Open uses to tell "not a backup" apart from "a damaged backup".
        if (manifest is null)
            return new RestoreCheck(null, problems);

        var dir = Path.Combine(Path.GetTempPath(), "manditally-check", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            using var zip = ZipFile.OpenRead(zipPath);

            foreach (var file in manifest.Files)
            {
                var entry = zip.GetEntry(file.Path);
                if (entry is null)
                {
                    problems.Add($"{file.Path} is missing from the backup.");
                    continue;
                }

                // Only the file name is kept, so two manifest entries in different year folders
                // with the same name reuse one temporary path. That works because each file is
                // checked and deleted before the next one is extracted.
                var extractedPath = Path.Combine(dir, Path.GetFileName(file.Path));
                entry.ExtractToFile(extractedPath, overwrite: true);

                // The size first - it is cheap - then the contents.
                if (new FileInfo(extractedPath).Length != file.Bytes)
                {
                    problems.Add($"{file.Path} is the wrong size ({new FileInfo(extractedPath).Length} vs {file.Bytes}).");
                }
                else if (!string.Equals(Sha256(extractedPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add($"{file.Path} does not match its checksum - the file has been damaged.");
                }
                // And only a check the database itself answers counts as passing.
                else if (file.StartYear is not null)
                {
                    var trouble = Trouble(extractedPath);
                    if (trouble is not null)
                        problems.Add($"{file.Path}: {trouble}");
                }

                // Each file is deleted as soon as it has been checked, so the temporary folder
                // never holds more than one extracted file at a time.
                TryDelete(extractedPath);
            }
        }
        catch (InvalidDataException)
        {
            problems.Add("The zip file itself is damaged and cannot be read to the end.");
        }
        catch (Exception ex)
        {
            problems.Add(ex.Message);
        }
        finally
        {
            TryDeleteDir(dir);
        }

        return new RestoreCheck(manifest, problems);
    }

    /// <summary>
    /// Unpacks a proven backup into a temporary staging directory.
    /// Throws unless it checked out - so past this call there is something whole
    /// to fall back on the live copy of.
    /// </summary>
    public static RestorePackage Open(string zipPath)
    {
        var check = Check(zipPath);
        if (check.Manifest is null)
            throw new InvalidOperationException("This file is not a Manditally backup.");
        if (!check.Ok)
            throw new InvalidOperationException(
                "This backup did not pass its check, so nothing was restored:\n\n• " + string.Join("\n• ", check.Problems));

        var staging = Path.Combine(Path.GetTempPath(), "manditally-restore", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // The zip is extracted a second time, into a fresh folder. The files from the check
            // were already deleted, so this copy is the one the package keeps.
            ZipFile.ExtractToDirectory(zipPath, staging);

            var company = Path.Combine(staging, "company.json");
            var years = check.Manifest.Files
                .Where(f => f.StartYear is not null)
                .Select(f => new RestoredYear(
                    f.StartYear!.Value,
                    f.Path.Split('/')[0],
                    Path.Combine(staging, f.Path.Replace('/', Path.DirectorySeparatorChar))))
                .Where(y => File.Exists(y.DbPath))
                .OrderBy(y => y.StartYear)
                .ToList();
            if (years.Count == 0)
                throw new InvalidOperationException("This backup holds no financial year to restore.");

            return new RestorePackage(check.Manifest, staging,
                File.Exists(company) ? company : null, years);
        }
        catch
        {
            TryDeleteDir(staging);
            throw;
        }
    }

    /// <summary>Runs <see cref="Check"/> on another thread.</summary>
    public static Task<RestoreCheck> CheckAsync(string zipPath)
        => Task.Run(() => Check(zipPath));

    /// <summary>
    /// Returns null when the database answers "ok" to a quick check, or otherwise a sentence saying
    /// why it failed. A database that cannot be opened is a failure too, not an exception.
    /// </summary>
    private static string? Trouble(string dbPath)
    {
        try
        {
            // The connection string comes from DbKey, so an extracted year opens the same way a
            // live year does. A file that cannot be opened with it is reported as a problem.
            using var c = new SqliteConnection(DbKey.ConnString(dbPath));
            c.Open();

            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            var result = cmd.ExecuteScalar() as string;
            return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)
                ? null
                : "failed its integrity check (" + (result ?? "no result") + ")";
        }
        catch (SqliteException ex)
        {
            return "could not be opened (" + ex.Message + ")";
        }
        finally
        {
            // Pooled connections would keep the file locked, so the delete
            // that follows could not remove it.
            SqliteConnection.ClearAllPools();
        }
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    /// <summary>
    /// Cleanup failures are swallowed on purpose. A leftover temporary file must never turn a
    /// passing check into a failing one.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}

/// <summary>
/// A backup that has already been unpacked and proven good - so that replacing the
/// live financial years with it can fail without anything being left behind.
///
/// Dispose it to discard the staging directory.
/// </summary>
public sealed record RestorePackage(
    BackupManifest Manifest,
    string StagingDir,
    string? CompanyJson,
    IReadOnlyList<RestoredYear> Years) : IDisposable
{
    public void Dispose()
    {
        try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true); } catch { }
    }
}
