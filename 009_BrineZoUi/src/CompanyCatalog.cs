using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrineZo.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui;

/// <summary>
/// The list of companies Manditally manages, kept in a portable data folder.
///
/// ON-DISK LAYOUT — one folder per company, one folder per financial year:
/// <code>
///   MT-DATA\                          ← whole folder is relocatable (move / cloud-drive the lot)
///   MT-DATA\{number}\company.json     ← identity, FY list, last-opened, tamper stamp
///   MT-DATA\{number}\{start}{end}\manditally.db
/// </code>
/// {number} is the company's sequential number (MT10001, MT10002, …). {start}{end} are the two
/// calendar years of the financial year: FY 2025/2026 → "20252026".
/// </summary>
public static class CompanyCatalog
{
    const string DbFile = "manditally.db";

    private static string ExeDir => AppContext.BaseDirectory;
    private static string PointerFile => Path.Combine(ExeDir, "mt-datapath.txt");

    /// <summary>Where companies live right now. Defaults to MT-DATA beside the executable.</summary>
    public static string DataRoot
    {
        get
        {
            try
            {
                if (File.Exists(PointerFile))
                {
                    // The pointer file holds the data root path. An empty file or a read error
                    // falls back to MT-DATA beside the executable.
                    var p = File.ReadAllText(PointerFile).Trim();
                    if (p.Length > 0) return p;
                }
            }
            catch { /* fall through to the default */ }
            return Path.Combine(ExeDir, "MT-DATA");
        }
    }

    /// <summary>Re-point the data root (administration) and make sure the folder exists.</summary>
    public static void SetDataRoot(string path)
    {
        File.WriteAllText(PointerFile, path.Trim());
        // The folder is created from DataRoot as read back, so the trimmed path that was saved is
        // the one created.
        Directory.CreateDirectory(DataRoot);
    }

    /// <summary>Path of the mt-datapath.txt pointer file, so the UI can show it to anyone who
    /// needs to repair it by hand.</summary>
    public static string DataRootPointerFile => PointerFile;

    /// <summary>True when the pointer file holds a location. A missing or empty pointer file falls
    /// back to MT-DATA beside the executable.</summary>
    public static bool HasSavedDataRoot
    {
        get
        {
            try { return File.Exists(PointerFile) && File.ReadAllText(PointerFile).Trim().Length > 0; }
            catch { return false; }
        }
    }

    /// <summary>True when the pointer file names a folder that no longer exists.</summary>
    public static bool IsSavedDataRootMissing
    {
        get
        {
            if (!HasSavedDataRoot) return false;
            // A path that cannot be checked counts as missing.
            try { return !Directory.Exists(DataRoot); }
            catch { return true; }
        }
    }

    static string CompanyDir(string number) => Path.Combine(DataRoot, number);
    static string InfoPath(string number) => Path.Combine(CompanyDir(number), "company.json");
    // FY FOLDER = the two calendar years of the period — FY 2025/2026 is "20252026".
    static string FyFolder(int startYear) => $"{startYear}{startYear + 1}";

    static string DbPath(string number, int startYear)
        => Path.Combine(CompanyDir(number), FyFolder(startYear), DbFile);

    public static List<CompanyEntry> LoadAll()
    {
        MigrateIfNeeded();
        // Sorted by number as text, which matches numeric order while every number has the same
        // digit count.
        return ReadInfos().Select(ToEntry).OrderBy(e => e.Number, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static CompanyEntry? LastOpened()
    {
        MigrateIfNeeded();
        // A company that has never been opened competes using its creation time.
        return ReadInfos().OrderByDescending(i => i.LastOpenedAt ?? i.CreatedAt)
                          .Select(ToEntry).FirstOrDefault();
    }

    /// <summary>New company (a name and a financial-year start) gets the next number and its first
    /// financial year.</summary>
    public static CompanyEntry Create(string name, int startYear)
    {
        var number = NextNumber(ReadInfos());
        var fy = new FyInfo { StartYear = startYear, Folder = FyFolder(startYear), Period = FyPeriod(startYear) };
        var info = new CompanyInfo
        {
            Id = NewId(),
            Name = name.Trim(),
            Number = number,
            CurrentFyStartYear = startYear,
            FinancialYears = new List<FyInfo> { fy },
            CreatedAt = DateTime.Now
        };
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath(number, startYear))!);
        SaveInfo(info);
        return ToEntry(info);
    }

    /// <summary>
    /// Another financial year for the same company, on its own folder and database file. The
    /// database file is created by the app itself, like any other new FY, or restored from a
    /// backup over the returned path.
    /// </summary>
    public static string AddFinancialYear(string number, int newStartYear, bool makeActive = true)
    {
        var info = ReadInfo(number) ?? throw new InvalidOperationException("Company " + number + " not found.");
        // Adding a year that already exists keeps the one entry and only re-points the current
        // year and the folder.
        if (!info.FinancialYears.Any(f => f.StartYear == newStartYear))
            info.FinancialYears.Add(new FyInfo
            {
                StartYear = newStartYear,
                Folder = FyFolder(newStartYear),
                Period = FyPeriod(newStartYear)
            });
        if (makeActive) info.CurrentFyStartYear = newStartYear;
        SaveInfo(info);
        var dbPath = DbPath(number, newStartYear);
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        return dbPath;
    }

    /// <summary>
    /// Build a NEW company from existing database files, one per financial year. The files are
    /// moved into the new company's own folder and its company.json is written.
    /// </summary>
    /// <param name="years">StartYear → database path, one per financial year to gather (already
    /// copied into staging and not yet in use).</param>
    public static CompanyEntry RestoreAsNewCompany(string name, IReadOnlyList<(int startYear, string dbPath)> years)
    {
        if (years.Count == 0) throw new InvalidOperationException("Nothing to restore.");
        var number = NextNumber(ReadInfos());
        var info = new CompanyInfo
        {
            Id = NewId(),
            Name = name.Trim(),
            Number = number,
            CurrentFyStartYear = years.Max(y => y.startYear),
            FinancialYears = years.OrderBy(y => y.startYear)
                .Select(y => new FyInfo { StartYear = y.startYear, Folder = FyFolder(y.startYear), Period = FyPeriod(y.startYear) }).ToList(),
            CreatedAt = DateTime.Now
        };
        foreach (var (sy, path) in years)
        {
            var target = DbPath(number, sy);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The staged files are moved, not copied, so the staging paths no longer exist
            // afterwards. overwrite replaces any file already at the target.
            File.Move(path, target, overwrite: true);
            // The name given to the restored company is its books' name too, as the tamper check reads it.
            WriteSettings(target, new() { ["company.name"] = info.Name });
        }
        // company.json is written only after every file has been moved. If a move throws, no
        // company entry is created.
        SaveInfo(info);
        return ToEntry(info);
    }

    /// <summary>
    /// Replace a financial-year database with a validated restored/imported copy. Keep the old file
    /// beside it because this is the one administrative operation that deliberately changes the
    /// existing owner database for that year.
    /// </summary>
    public static string ReplaceYearDatabase(string number, int startYear, string dbFile)
    {
        var target = DbPath(number, startYear);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The backup name carries the minute of replacement, so a second replace within the same
        // minute overwrites the earlier backup.
        var backup = $"{target}.replaced-{DateTime.Now:yyyyMMdd-HHmm}";
        // The old database and its side files are moved aside before the new file goes in.
        // Otherwise the old -wal could be replayed into the replacement.
        if (File.Exists(target)) File.Move(target, backup, overwrite: true);
        foreach (var side in new[] { "-wal", "-shm" })
            if (File.Exists(target + side)) File.Move(target + side, backup + side, overwrite: true);
        File.Move(dbFile, target, overwrite: true);

        var info = ReadInfo(number);
        // A restore into a year the company did not list adds that year, so the new file becomes
        // reachable from company.json.
        if (info != null && !info.FinancialYears.Any(f => f.StartYear == startYear))
        {
            info.FinancialYears.Add(new FyInfo { StartYear = startYear, Folder = FyFolder(startYear), Period = FyPeriod(startYear) });
            SaveInfo(info);
        }
        return backup;
    }

    /// <summary>Company + FY that own a database file — for files opened from outside (Open
    /// Database…) that happen to live inside the data folder.</summary>
    public static (string number, int startYear)? LocateByDbPath(string dbPath)
    {
        foreach (var info in ReadInfos())
            foreach (var fy in info.FinancialYears)
                if (string.Equals(DbPath(info.Number, fy.StartYear), dbPath, StringComparison.OrdinalIgnoreCase))
                    return (info.Number, fy.StartYear);
        return null;
    }

    public static bool YearExists(string number, int startYear) => File.Exists(DbPath(number, startYear));

    public static List<FyInfo> FinancialYears(string number)
        => (ReadInfo(number)?.FinancialYears ?? new List<FyInfo>()).OrderBy(f => f.StartYear).ToList();

    public static List<(int startYear, string period, string dbPath)> FinancialYearDbs(string number)
        => FinancialYears(number)
            .Select(f => (f.StartYear, f.Period, DbPath(number, f.StartYear)))
            .Where(x => File.Exists(x.Item3)).ToList();

    public static CompanyEntry EntryFor(string number, int startYear)
    {
        var info = ReadInfo(number);
        var fy = info?.FinancialYears.FirstOrDefault(f => f.StartYear == startYear);
        // An unknown company still yields an entry, with an empty Id and Name and the computed
        // path.
        return new CompanyEntry
        {
            Id = info?.Id ?? "",
            Name = info?.Name ?? "",
            Number = number,
            DbPath = DbPath(number, startYear),
            Period = fy?.Period ?? FyPeriod(startYear),
            StartYear = startYear
        };
    }

    public static void MarkOpened(CompanyEntry entry)
    {
        var info = ReadInfo(entry.Number);
        if (info == null) return;
        // Picking up a name that was changed from inside the app — company.name lives in the FY
        // database.
        var dbName = ReadSetting(entry.DbPath, "company.name");
        // A name set inside the app wins over company.json. An empty or unreadable name leaves the
        // stored one as it is.
        if (!string.IsNullOrWhiteSpace(dbName)) info.Name = dbName;
        // The current year changes only to a year the company lists. A StartYear of 0 leaves it
        // unchanged.
        if (entry.StartYear > 0 && info.FinancialYears.Any(f => f.StartYear == entry.StartYear))
            info.CurrentFyStartYear = entry.StartYear;
        info.LastOpenedAt = DateTime.Now;
        SaveInfo(info);
    }

    /// <summary>
    /// Called right after a company database opens. Keeps company.json's name and the current
    /// FY's period in step with the database.
    /// </summary>
    public static void Sync(string dbPath, string name, string period)
    {
        var info = ReadInfos().FirstOrDefault(i => i.FinancialYears.Any(fy =>
            string.Equals(DbPath(i.Number, fy.StartYear), dbPath, StringComparison.OrdinalIgnoreCase)));
        if (info == null) return;
        if (!string.IsNullOrWhiteSpace(name)) info.Name = name;
        // The period is written to the current year's entry, not necessarily the year whose
        // database path was passed in.
        var fy = info.FinancialYears.FirstOrDefault(f => f.StartYear == info.CurrentFyStartYear);
        if (fy != null && !string.IsNullOrWhiteSpace(period)) fy.Period = period;
        SaveInfo(info);
    }

    static CompanyEntry ToEntry(CompanyInfo info)
    {
        // Current FY if its database exists, otherwise the most recent one that does.
        var fy = info.FinancialYears.FirstOrDefault(f => f.StartYear == info.CurrentFyStartYear &&
                                                        File.Exists(DbPath(info.Number, f.StartYear)))
                 ?? info.FinancialYears.Where(f => File.Exists(DbPath(info.Number, f.StartYear)))
                                       .OrderByDescending(f => f.StartYear).FirstOrDefault()
                 ?? info.FinancialYears.OrderByDescending(f => f.StartYear).FirstOrDefault();
        // A company with no years listed still maps to its CurrentFyStartYear path.
        var sy = fy?.StartYear ?? info.CurrentFyStartYear;
        return new CompanyEntry
        {
            Id = info.Id,
            Name = info.Name,
            Number = info.Number,
            DbPath = DbPath(info.Number, sy),
            Period = fy?.Period ?? FyPeriod(sy),
            StartYear = sy
        };
    }

    // ---- disk I/O (one folder per company, company.json inside) ----

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    static List<CompanyInfo> ReadInfos()
    {
        var list = new List<CompanyInfo>();
        // A missing root gives an empty list. Folders without a readable company.json are skipped.
        if (!Directory.Exists(DataRoot)) return list;
        foreach (var dir in Directory.GetDirectories(DataRoot))
        {
            var info = ReadInfoFile(Path.Combine(dir, "company.json"));
            if (info != null) list.Add(info);
        }
        return list;
    }

    static CompanyInfo? ReadInfo(string number) => ReadInfoFile(InfoPath(number));

    static CompanyInfo? ReadInfoFile(string path)
    {
        if (!File.Exists(path)) return null;
        // A corrupt or unreadable company.json reads as null, so that company drops out of every
        // list.
        try { return JsonSerializer.Deserialize<CompanyInfo>(File.ReadAllText(path)); }
        catch { return null; }
    }

    static void SaveInfo(CompanyInfo info)
    {
        Directory.CreateDirectory(CompanyDir(info.Number));
        // The stamp is computed just before writing, so every save through here produces a file
        // that IsTampered accepts. A change written any other way fails the check.
        info.Integrity = ComputeStamp(info);
        File.WriteAllText(InfoPath(info.Number), JsonSerializer.Serialize(info, JsonOpts));
    }

    /// <summary>The stamp is computed in Data, so the migration program writes the same one.</summary>
    static string ComputeStamp(CompanyInfo info) => CompanyStamp.ComputeStamp(info.Name, info.Number,
        info.CurrentFyStartYear, info.FinancialYears.Select(f => (f.StartYear, f.Folder, f.Period)));

    /// <summary>
    /// True if company.json no longer matches the stamp written at its last save — i.e. someone
    /// edited it by hand — or the current year's database names the company differently. A
    /// missing stamp isn't tampering.
    /// </summary>
    public static bool IsTampered(string number)
    {
        var info = ReadInfoFile(InfoPath(number));
        if (info == null) return false;
        // A file with no Integrity value, such as one written before stamping existed, is not
        // reported as tampered.
        if (!string.IsNullOrEmpty(info.Integrity) &&
            !string.Equals(info.Integrity, ComputeStamp(info), StringComparison.Ordinal))
            return true;
        // Database file's own copy of the company name vs what company.json says.
        var dbPath = DbPath(number, info.CurrentFyStartYear);
        if (File.Exists(dbPath))
        {
            var dbName = ReadSetting(dbPath, "company.name");
            // Names are compared after trimming and with case counted, so "Acme" and "ACME" are
            // reported as a mismatch.
            if (!string.IsNullOrWhiteSpace(dbName) && !string.Equals(dbName.Trim(), (info.Name ?? "").Trim(), StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>The folder holding a company and all of its per-FY subfolders.</summary>
    public static string FolderOf(string number) => CompanyDir(number);

    /// <summary>
    /// Permanently removes a company — every database and every financial year — from the
    /// data folder. Deliberately narrow: the number is accepted only in its "MT" + digits form
    /// and only when the resolved folder sits directly inside the current data location. Pooled
    /// connections are released first, and a still-open file is reported instead of a
    /// half-deleted folder.
    /// </summary>
    public static string Delete(string number)
    {
        static string Norm(string p) => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var n = (number ?? "").Trim();
        if (!Regex.IsMatch(n, @"^MT\d+$"))
            throw new InvalidOperationException("'" + number + "' is not a valid company number.");
        // The company number and the data root are both resolved to full paths. The folder is
        // deleted only when it sits directly under the data root.
        var target = Path.GetFullPath(CompanyDir(n));
        var parent = Path.GetFullPath(Path.Combine(target, ".."));
        var dataRoot = Path.GetFullPath(DataRoot);
        if (!string.Equals(Norm(parent), Norm(dataRoot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That company folder does not sit inside the current data location.");
        if (!Directory.Exists(target))
            throw new InvalidOperationException("The company folder no longer exists.");
        // Release connection-pool handles so the delete can actually see an unlocked file,
        // and log it: hard-deleting multi-FY data must leave a trace after it's gone.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(target, recursive: true); }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "The company's files are in use, so nothing was deleted. Close the company " +
                "(or restart Manditally) and try again.\n\n" + ex.Message, ex);
        }
        // The log line is written only after the delete succeeds.
        AppendDeletionLog(n, target);
        return target;
    }

    static void AppendDeletionLog(string number, string dir)
    {
        try
        {
            var log = Path.Combine(DataRoot, "deleted-companies.log");
            File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{number}\t{dir}{Environment.NewLine}");
        }
        catch { /* a missing log line must not matter more than the delete */ }
    }

    /// <summary>Internal, never shown to anyone.</summary>
    static string NewId() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>Company numbers are 10,000-based: MT10001, MT10002, …</summary>
    const int NumberBase = 10000;

    static string NextNumber(List<CompanyInfo> infos)
    {
        // Numbering starts from NumberBase, so the first company is MT10001 even when no folders
        // exist. Numbers that do not match MT plus digits, or that overflow an int, are ignored.
        var max = NumberBase;
        foreach (var i in infos)
        {
            var m = Regex.Match(i.Number ?? "", @"^MT(\d+)$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) max = Math.Max(max, n);
        }
        // Gaps are never reused: with MT10001 and MT10005 the next number is MT10006.
        return "MT" + (max + 1);
    }

    // ---- security answers (a setting in each FY's own database) ----

    /// <summary>Setting keys security lives under — reading and copying them is this family's
    /// whole job.</summary>
    static readonly string[] SecurityKeys =
    {
        "security.enabled", "security.username", "security.password_hash",
        "security.question1", "security.answer1_hash", "security.question2", "security.answer2_hash"
    };

    /// <summary>An FY's security settings, read from its database. A database that lacks security
    /// simply reports empty values.</summary>
    public static Dictionary<string, string> ReadSecurity(string dbPath)
    {
        var values = SecurityKeys.ToDictionary(k => k, _ => "");
        try
        {
            if (!File.Exists(dbPath)) return values;
            // Each read first brings the file to its encrypted form, so the keyed connection
            // string can open it.
            DbCipher.EnsureEncrypted(dbPath);
            using var db = new global::BrineZo.Data.BrineZoDbContext(
                new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<global::BrineZo.Data.BrineZoDbContext>()
                    .UseSqlite(DbKey.ConnString(dbPath)).Options);
            // Keys outside SecurityKeys are ignored, and keys missing from the database keep their
            // empty value.
            foreach (var s in db.Settings.AsNoTracking())
                if (values.ContainsKey(s.Key)) values[s.Key] = s.Value;
        }
        catch { /* caller decides what a read miss means */ }
        return values;
    }

    /// <summary>
    /// Security belongs to the whole company, not to a financial year: a login made in
    /// one year must open in every other. Push the values of the database just changed to that
    /// company's every OTHER existing financial-year database. Years without a database yet are
    /// skipped. The values are read and written verbatim — a password hash stays a hash.
    /// </summary>
    public static void PropagateSecurity(string number, string fromDbPath)
    {
        var info = ReadInfo(number);
        if (info == null || !File.Exists(fromDbPath)) return;
        // Missing keys come back as empty strings and are written as empty, so the other years end
        // up matching the source exactly.
        Dictionary<string, string> values;
        try { values = SecurityKeys.ToDictionary(k => k, k => ReadSettingOrThrow(fromDbPath, k)); }
        catch { return; }
        foreach (var fy in info.FinancialYears)
        {
            var target = DbPath(number, fy.StartYear);
            // The source database is skipped by path. Years with no file are skipped too, because
            // WriteSettings would otherwise create nothing useful.
            if (!File.Exists(target) || string.Equals(target, fromDbPath, StringComparison.OrdinalIgnoreCase)) continue;
            WriteSettings(target, values);
        }
    }

    /// <summary>
    /// A company's years are ONE login. Put right a company whose years no longer agree: the
    /// newest year with security switched on is copied to all the others.
    /// </summary>
    public static void EnsureSecurityConsistent(string number)
    {
        var info = ReadInfo(number);
        if (info == null) return;
        // Years are checked newest first. Only security.enabled equal to "1" counts. If no year
        // has it switched on, nothing is changed.
        foreach (var fy in info.FinancialYears.OrderByDescending(f => f.StartYear))
        {
            var db = DbPath(number, fy.StartYear);
            if (File.Exists(db) && ReadSetting(db, "security.enabled") == "1")
            {
                PropagateSecurity(number, db);   // that year's security wins; everything else follows
                return;
            }
        }
    }

    static void WriteSettings(string dbPath, Dictionary<string, string> values)
    {
        try
        {
            DbCipher.EnsureEncrypted(dbPath);
            using var db = new global::BrineZo.Data.BrineZoDbContext(
                new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<global::BrineZo.Data.BrineZoDbContext>()
                    .UseSqlite(DbKey.ConnString(dbPath)).Options);
            // Existing rows are updated and missing keys are added, so every key in values ends up
            // present in the target.
            var existing = db.Settings.ToDictionary(s => s.Key, s => s);
            foreach (var (key, value) in values)
            {
                if (existing.TryGetValue(key, out var s)) s.Value = value;
                else db.Settings.Add(new global::BrineZo.Domain.Entities.Setting { Key = key, Value = value });
            }
            db.SaveChanges();
        }
        catch { /* a year without a database yet, or a locked file — nothing to update */ }
    }

    static string ReadSetting(string dbPath, string key)
    {
        try
        {
            if (!File.Exists(dbPath)) return "";
            return ReadSettingOrThrow(dbPath, key);
        }
        catch { return ""; }
    }

    static string ReadSettingOrThrow(string dbPath, string key)
    {
        DbCipher.EnsureEncrypted(dbPath);
        using var db = new global::BrineZo.Data.BrineZoDbContext(
            new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<global::BrineZo.Data.BrineZoDbContext>()
                .UseSqlite(DbKey.ConnString(dbPath)).Options);
        return db.Settings.AsNoTracking().FirstOrDefault(s => s.Key == key)?.Value ?? "";
    }

    /// <summary>Period window for the Indian financial year that contains today: 1-Apr-yy to 31-Mar-yy.</summary>
    public static string CurrentFyPeriod() => FyPeriod(CurrentFyStartYear());

    /// <summary>Start year of the Indian financial year that contains today (April 1 rollover).</summary>
    public static int CurrentFyStartYear()
    {
        var today = DateTime.Today;
        // The financial year starts on 1 April: March 2026 gives 2025, April 2026 gives 2026.
        return today.Month >= 4 ? today.Year : today.Year - 1;
    }

    /// <summary>FY-period string for a given start year: 1-Apr-yy to 31-Mar-yy.</summary>
    public static string FyPeriod(int startYear) =>
        $"1-Apr-{startYear % 100:00} to 31-Mar-{(startYear + 1) % 100:00}";

    // ---- one-time migration from the old layouts ----

    static void MigrateIfNeeded()
    {
        // If the data root cannot be created, both migrations are skipped.
        try { Directory.CreateDirectory(DataRoot); } catch { return; }   // root vanished — nothing to migrate into
        // The flat layout is migrated first, so its companies take the lower numbers ahead of the
        // folder layout.
        MigrateFlat();                  // companies.json beside the exe (very first layout)
        MigrateGuidFolders();           // one-folder-per-company with GUID names
    }

    /// <summary>Moves the old company folders under Companies\ beside the executable into the data
    /// root, each under the next company number.</summary>
    static void MigrateGuidFolders()
    {
        var srcDir = Path.Combine(ExeDir, "Companies");
        if (!Directory.Exists(srcDir)) return;
        // When the old Companies folder is the data root itself, its folders are already in place,
        // and moving them would move the data root into itself.
        if (string.Equals(Path.GetFullPath(srcDir).TrimEnd('\\'), Path.GetFullPath(DataRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;

        var folders = Directory.GetDirectories(srcDir)
            .Select(d => (dir: d, info: ReadInfoFile(Path.Combine(d, "company.json"))))
            .Where(x => x.info != null)
            .OrderBy(x => x.info!.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var (dir, info) in folders)
        {
            try
            {
                // The next number is read fresh for each folder, because the one moved just before
                // now counts. If all other folders hold MT10001 and MT10002, this folder becomes
                // MT10003.
                var number = NextNumber(ReadInfos());
                var target = CompanyDir(number);
                // An existing folder under that number is never overwritten. The old folder stays
                // where it is and is tried again on the next load.
                if (Directory.Exists(target)) continue;
                Directory.Move(dir, target);
                // The number is changed only after the move succeeds, and SaveInfo restamps the
                // file, so a moved company.json is not flagged as tampered.
                info!.Number = number;
                SaveInfo(info);
            }
            catch { /* one folder not migrating doesn't stop the others */ }
        }
        // The old folder is removed only once it is empty. Folders left behind are retried on the
        // next load.
        try { if (!Directory.EnumerateFileSystemEntries(srcDir).Any()) Directory.Delete(srcDir); } catch { }
    }

    /// <summary>Migrate the old flat companies.json format into per-company folders.</summary>
    static void MigrateFlat()
    {
        var flatFile = Path.Combine(ExeDir, "companies.json");
        if (!File.Exists(flatFile)) return;

        List<OldEntry> old;
        try { old = JsonSerializer.Deserialize<List<OldEntry>>(File.ReadAllText(flatFile)) ?? new(); }
        catch { return; }

        foreach (var o in old.OrderBy(o => o.Number, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var sy = StartYearFromPeriod(o.Period, o.DbPath);
                // Each migrated company takes the next number in turn. NextNumber re-reads the
                // disk, so the company saved by the previous pass is counted.
                var number = NextNumber(ReadInfos());
                var target = DbPath(number, sy);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The database is moved only when the target is free. A rerun after a partial
                // migration leaves an already-moved file alone.
                if (File.Exists(o.DbPath) && !File.Exists(target))
                {
                    File.Move(o.DbPath, target);
                    // The -wal and -shm side files travel with the database. Left behind, they
                    // would hold changes the moved file would not see.
                    foreach (var side in new[] { "-wal", "-shm" })
                        if (File.Exists(o.DbPath + side)) File.Move(o.DbPath + side, target + side);
                }
                var info = new CompanyInfo
                {
                    Id = string.IsNullOrWhiteSpace(o.Id) ? NewId() : o.Id,
                    Name = string.IsNullOrWhiteSpace(o.Name) ? "My Company" : o.Name,
                    Number = number,
                    CurrentFyStartYear = sy,
                    FinancialYears = new List<FyInfo> { new() { StartYear = sy, Folder = FyFolder(sy), Period = FyPeriod(sy) } },
                    CreatedAt = o.CreatedAt == default ? DateTime.Now : o.CreatedAt,
                    LastOpenedAt = o.LastOpenedAt
                };
                SaveInfo(info);
            }
            catch { /* one company not migrating doesn't stop the others */ }
        }
        // Renaming the flat file to .bak stops this migration from running again on every load. A
        // failed rename means the next load tries again.
        try { File.Move(flatFile, flatFile + ".bak", overwrite: true); } catch { }
    }

    static int StartYearFromPeriod(string period, string dbPath)
    {
        // "1-Apr-26 to 31-Mar-27"  →  2026
        var m = Regex.Match(period ?? "", @"Apr-(\d{2})");
        // Only two digits are stored, so the century is taken as 2000: "Apr-26" gives 2026.
        if (m.Success) return 2000 + int.Parse(m.Groups[1].Value);
        // no period → ask the database itself
        if (DateTime.TryParse(ReadSetting(dbPath, "company.start_date"), out var dt))
            return dt.Month >= 4 ? dt.Year : dt.Year - 1;
        // The last fallback is the year containing today, so every old entry still gets a folder.
        return CurrentFyStartYear();
    }

    /// <summary>Shape of the pre-multi-year companies.json entries, for the flat-file migration only.</summary>
    sealed class OldEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Number { get; set; } = "";
        public string DbPath { get; set; } = "";
        public string Period { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime? LastOpenedAt { get; set; }
    }
}
