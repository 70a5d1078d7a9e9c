using System.Globalization;

namespace BrineZo.Data;

/// <summary>How many backups to keep: the newest of each of the last KeepDaily days, KeepWeekly
/// weeks and KeepMonthly months.</summary>
public sealed record RetentionPolicy(int KeepDaily, int KeepWeekly, int KeepMonthly);

/// <summary>Deletes the backups of a company that its retention policy no longer keeps.</summary>
public static class BackupRetention
{
    /// <summary>
    /// Keeps, newest first, the newest backup of each of the policy's most recent days, weeks and
    /// months (one backup may count for all three), and deletes every other backup of the company
    /// in <paramref name="folder"/>. The newest backup is always kept. Returns how many were
    /// removed and how many remain.
    /// </summary>
    public static (int Removed, int Kept) Prune(string folder, string companyNumber, RetentionPolicy policy)
    {
        var backups = BackupService.List(folder, companyNumber);   // newest first
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (backups.Count > 0) keep.Add(backups[0].Path);

        void KeepNewestPer(Func<DateTime, string> period, int count)
        {
            var seen = new HashSet<string>();
            foreach (var b in backups)
            {
                if (seen.Count >= count) break;
                if (seen.Add(period(b.TakenLocal))) keep.Add(b.Path);
            }
        }
        KeepNewestPer(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), policy.KeepDaily);
        KeepNewestPer(d => ISOWeek.GetYear(d) + "-W" + ISOWeek.GetWeekOfYear(d), policy.KeepWeekly);
        KeepNewestPer(d => d.ToString("yyyy-MM", CultureInfo.InvariantCulture), policy.KeepMonthly);

        var removed = 0;
        foreach (var b in backups.Where(b => !keep.Contains(b.Path)))
        {
            File.Delete(b.Path);
            removed++;
        }
        return (removed, backups.Count - removed);
    }
}
