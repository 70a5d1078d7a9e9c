using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Data;

namespace BrineZo.Ui;

/// <summary>
/// What the app has been told about taking backups. Kept in LocalAppData rather than inside
/// the books database, so it is readable even before a company has been opened or when the
/// books file has been replaced by a restore.
///
/// Safe as a JSON file: it holds no booleans-as-strings, dates or enums Text.Json misreads.
/// </summary>
public sealed class BackupConfig
{
    // Defaults are the protection. backup.json is a file in %LOCALAPPDATA% a user can delete or
    // never had, so switching automatic backup OFF has to actually mean OFF rather than being
    // undone by `?? true`. That is how it used to behave and it was wrong.
    public bool AutoOnClose { get; set; } = true;

    /// <summary>
    /// A full folder copy of the company folder on top of the per-company books backup.
    /// Null until the user has chosen once, so the first run can decide from the destination
    /// rather than assume.
    /// </summary>
    public bool? CompanyFolderCopy { get; set; }

    /// <summary>
    /// Where backups go. An entry may be a token such as {company}\backup, which stands for
    /// the company's own folder rather than a fixed path.
    /// </summary>
    public List<string> Destinations { get; set; } = new();
    public int KeepDaily { get; set; } = 7;
    public int KeepWeekly { get; set; } = 4;
    public int KeepMonthly { get; set; } = 12;

    /// <summary>
    /// When each company was last backed up, keyed by company number - which never changes,
    /// unlike the path a user can move or the name under it.
    /// </summary>
    public Dictionary<string, DateTime> LastBackupUtc { get; set; } = new();

    /// <summary>
    /// What the last backup did, in words for a person. The saving goes through at the window
    /// closing, so there is no other way for the user to learn nothing was saved.
    /// </summary>
    public string LastMessage { get; set; } = "";

    /// <summary>
    /// When a backup was last PROVED sound rather than merely written. A backup that has never
    /// failed to open is indistinguishable from one that opens, until the day it is needed.
    /// </summary>
    public DateTime? LastRestoreCheckUtc { get; set; }

    public const int RestoreCheckDays = 90;

    /// <summary>
    /// A standing reminder, so a backup nobody has ever proved sound stops being the only
    /// comfort someone has. Empty until backups exist - there is nothing to nag about before
    /// then, and nagging out of the box would teach people to ignore it.
    /// </summary>
    [JsonIgnore]
    public string? RestoreCheckNudge
    {
        get
        {
            // A config that has never recorded a backup gives no nudge at all, whatever
            // LastRestoreCheckUtc holds.
            if (LastBackupUtc.Count == 0) return null;
            if (LastRestoreCheckUtc is not DateTime c)
                return "No backup has ever been checked. Open Configuration → Backup → Restore and press " +
                       "\"Check this backup\" - it takes a moment and is the only proof your backups work.";
            // Whole days, truncated: 89.9 days counts as 89, so the nudge first shows on day 90.
            var days = (int)(DateTime.UtcNow - c).TotalDays;
            return days >= RestoreCheckDays
                ? $"It is {days} days since a backup was last checked. Configuration → Backup → Restore → Check."
                : null;
        }
    }

    /// <summary>
    /// Built fresh on every read, so edits to the Keep counts take effect at the next prune.
    /// </summary>
    [JsonIgnore]
    public RetentionPolicy Policy => new(KeepDaily, KeepWeekly, KeepMonthly);

    /// <summary>
    /// A destination that names the company instead of a drive.
    ///   {company}\backup
    ///   \\server\share\{company}
    /// so the same configuration can stand for D:\, J:\ and \\server\share without being
    /// changed, and so moving the company folder does not strand it.
    /// </summary>
    public List<string> DestinationsFor(string? companyNumber)
        => Destinations
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => BackupPaths.IsToken(d) ? BackupPaths.For(companyNumber) : d.Trim())
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    // Kept as the old no-argument property so existing callers keep compiling, but it can only
    // be right for companies that are not being switched. Pass the company from any code that
    // forks a database.
    [JsonIgnore]
    public List<string> LiveDestinations => DestinationsFor(null);

    /// <summary>
    /// Resolves tokens with no company, so it tells whether anything is set rather than where a
    /// given company's backups go.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => LiveDestinations.Count > 0;

    /// <summary>
    /// A first run has no lists, so a company with nothing set used to get nothing - which is
    /// how a user ended up unable to say where their backups were meant to go. Defaulting to
    /// the company's own backup folder is safer than defaulting to switched off.
    /// </summary>
    private BackupConfig EnsureDefaults()
    {
        // Only a file where the copy choice was never made gets the token added, and only when
        // fewer than three destinations exist and none is already a token. A file saved after the
        // user chose is left exactly as written.
        if (CompanyFolderCopy is null && Destinations.Count < 3 &&
            !Destinations.Any(BackupPaths.IsToken))
            Destinations.Add(@"{company}\backup");
        return this;
    }

    /// <summary>
    /// Reading this property creates the folder under LocalAppData as a side effect, so Load and
    /// Save never meet a missing directory.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorridex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "backup.json");
        }
    }

    public static string DefaultDestination =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Manditally Backups");

    /// <summary>
    /// A missing, unreadable or null-deserialising file all end in defaults; only a file that
    /// parses goes through EnsureDefaults.
    /// </summary>
    public static BackupConfig Load()
    {
        try
        {
            // A JSON "null" body deserialises to null, and then Fresh() stands in for it before
            // the defaults are applied.
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(FilePath)) ?? Fresh()).EnsureDefaults();
        }
        catch { /* A damaged file just means starting from the defaults. */ }
        // Fresh() already carries the company token, so it skips EnsureDefaults.
        return Fresh();
    }

    private static BackupConfig Fresh() => new BackupConfig
    {
        Destinations = new() { DefaultDestination, @"{company}\backup" }
    };

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* A setting that cannot be saved is not worth failing the close over. */ }
    }

    public DateTime? LastFor(string companyNumber)
        => LastBackupUtc.TryGetValue(companyNumber, out var t) ? t : null;

    public void Remember(string companyNumber, DateTime takenUtc, string message)
    {
        // Keyed by company number, so a later backup overwrites the earlier time rather than
        // adding an entry.
        LastBackupUtc[companyNumber] = takenUtc;
        LastMessage = message;
        Save();
    }

    public void RememberRestoreCheck()
    {
        LastRestoreCheckUtc = DateTime.UtcNow;
        Save();
    }

    /// <summary>The front-page line: "Last backup: today 18:40 (dd-MM-yyyy HH:mm)" - or None when there has never been one.</summary>
    public (string Text, bool Stale)? LastBackupLine(string companyNumber)
    {
        if (LastFor(companyNumber) is not DateTime utc) return null;
        var local = utc.ToLocalTime();
        // Compares calendar dates, not elapsed hours: a backup at 23:50 seen at 00:10 reads
        // "yesterday". A negative n (clock moved back) falls to the dated form.
        var when  = (DateTime.Now.Date - local.Date).Days switch
        {
            0 => $"today {local:HH:mm}",
            1 => $"yesterday {local:HH:mm}",
            var n => $"{local:dd-MM-yyyy HH:mm} ({n} days ago)"
        };
        // Stale only from three calendar days on; a backup two days old is not yet flagged.
        return ("Last backup: " + when, (DateTime.Now.Date - local.Date).Days > 2);
    }
}
