using System.IO;
using System.Reflection;
using BrineZo.Data;

namespace BrineZo.Ui;

/// <summary>
/// Takes a backup and works out when one is needed. Everything the policy decides lives in
/// Data so it can be tested; this class owns the parts that touch Windows - that app version,
/// and putting the copy in the other folders where it pays for itself.
/// </summary>
public static class BackupRunner
{
    private static string AppVersion =>
        typeof(BackupRunner).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// What to copy. Every financial year, not only the current one - the thing this protects
    /// against is corruption caught late, and ten years of books is still only a few megabytes.
    /// </summary>
    public static BackupSource? SourceFor(string companyNumber)
    {
        // An empty list means no year exists, and the caller reports that instead of writing an
        // empty backup.
        var years = CompanyCatalog.FinancialYears(companyNumber);
        if (years.Count == 0) return null;
        var folder = CompanyCatalog.FolderOf(companyNumber);
        // The display name comes from the newest year; years[^1] assumes the catalog lists years
        // oldest first.
        var name = CompanyCatalog.EntryFor(companyNumber, years[^1].StartYear);

        var list = new List<BackupYear>();
        list.AddRange(years.Select(y => new BackupYear(y.StartYear, y.Folder,
            Path.Combine(folder, y.Folder, "manditally.db"))));
        // An unnamed company falls back to its number so the backup still has a label.
        return new BackupSource(companyNumber, name.Name.Length > 0 ? name.Name : companyNumber,
            Path.Combine(folder, "company.json"), list);
    }

    /// <summary>Whether it is time to back up - without doing it, so the title line can use it too.</summary>
    public static bool IsAutoDue(string companyNumber)
    {
        var cfg = BackupConfig.Load();
        // No destination counts as not due, so the title line never asks for a backup that cannot
        // be taken.
        if (!cfg.AutoOnClose || cfg.DestinationsFor(companyNumber).Count == 0) return false;
        var source = SourceFor(companyNumber);
        return source is not null && BackupService.IsDue(source, cfg.LastFor(companyNumber));
    }

    /// <summary>
    /// The automatic one. Runs quietly at close, because an automatic backup that interrupts
    /// the user is worse than the corruption it guards against - most people turn those off.
    /// Switched off means nothing happens - that is the setting, not a problem to report.
    /// </summary>
    public static Task<BackupRun> AutoAsync(string companyNumber)
    {
        var cfg = BackupConfig.Load();
        if (!cfg.AutoOnClose)
            return Task.FromResult(BackupRun.Skipped("Automatic backup is switched off."));
        return RunAsync(companyNumber, cfg, force: false);
    }

    /// <summary>
    /// A manual click backs up whether or not the data changed since the last backup.
    /// </summary>
    public static Task<BackupRun> NowAsync(string companyNumber, string? tag = null) =>
        RunAsync(companyNumber, BackupConfig.Load(), force: true, tag);

    private static async Task<BackupRun> RunAsync(string companyNumber, BackupConfig cfg, bool force, string? tag = null)
    {
        var destinations = cfg.DestinationsFor(companyNumber);
        if (destinations.Count == 0)
            return BackupRun.Skipped("No backup folder is set - open Configuration → Backup.");

        var source = SourceFor(companyNumber);
        if (source is null)
            return BackupRun.Skipped("This company has no financial year to back up.");

        if (!force && !BackupService.IsDue(source, cfg.LastFor(companyNumber)))
            return BackupRun.Skipped("Nothing changed since the last backup.");

        BackupOutcome outcome;
        try
        {
            // Only the first destination receives the real backup; every other folder gets a byte
            // copy of that file.
            outcome = await BackupService.CreateAsync(source, destinations[0], AppVersion, tag: tag);
        }
        catch (Exception ex)
        {
            // A backup that fails must not be silent, and must not pretend to have worked.
            var msg = "Backup FAILED: " + ex.Message;
            // The failure message is saved without touching LastBackupUtc, so the last good time
            // stays shown and the next close tries again.
            cfg.LastMessage = msg;
            cfg.Save();
            return new BackupRun(false, msg);
        }

        var copies = 1;
        var problems = new List<string>();
        // Hashed once from the first copy; every later copy is checked against this value.
        var hash = await Task.Run(() => Sha256(outcome.Path));

        foreach (var other in destinations.Skip(1))
        {
            try
            {
                Directory.CreateDirectory(other);
                var target = Path.Combine(other, Path.GetFileName(outcome.Path));
                await Task.Run(() => File.Copy(outcome.Path, target, overwrite: true));

                // Prove the copy arrived intact rather than assuming it did - a copied file that
                // will not open is exactly what this is meant to not discover.
                if (!string.Equals(await Task.Run(() => Sha256(target)), hash, StringComparison.OrdinalIgnoreCase))
                {
                    // A copy that fails to verify is removed, so a bad file is never left where it
                    // could be restored from.
                    TryDelete(target);
                    problems.Add($"{Short(other)} (copy did not verify)");
                    continue;
                }
                // Counted only after the hash matches; the message's "2 of 3" counts verified
                // copies.
                copies++;
            }
            catch (Exception ex)
            {
                problems.Add($"{Short(other)} ({ex.Message})");
            }
        }

        // Pruning runs even when some copies failed, and over every destination including the
        // first.
        var pruned = await Task.Run(() => PruneAll(destinations, companyNumber, cfg.Policy));
        var message = $"Backup saved {outcome.TakenAtUtc.ToLocalTime():dd-MM-yyyy HH:mm} · {copies} of {destinations.Count} place(s) · {Size(outcome.Bytes)}"
                    + (pruned > 0 ? $" · {pruned} old removed" : "")
                    + (problems.Count > 0 ? " · could not write to " + string.Join(", ", problems) : "");

        // Recorded as taken once the first destination succeeded, even if every extra copy failed.
        cfg.Remember(companyNumber, outcome.TakenAtUtc, message);
        return new BackupRun(true, message);
    }

    private static int PruneAll(List<string> destinations, string companyNumber, RetentionPolicy policy)
    {
        var removed = 0;
        foreach (var dir in destinations)
        {
            try { removed += BackupRetention.Prune(dir, companyNumber, policy).Removed; }
            catch (IOException) { /* a locked old backup is only clutter - never worth failing over */ }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static string Short(string dir)
    {
        // Trailing separators are trimmed so "D:\Backups\" shows as "Backups"; a bare root with no
        // file name shows in full.
        try { return Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : dir; }
        catch { return dir; }
    }

    /// <summary>
    /// Below 1 MB whole KB, never less than 1: 300 bytes reads "1 KB", 1,572,864 bytes reads "1.5
    /// MB".
    /// </summary>
    public static string Size(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / 1024.0 / 1024.0:0.#} MB";
}

public sealed record BackupRun(bool Took, string Message)
{
    public static BackupRun Skipped(string why) => new(false, why);
}
