using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Importer;

/// <summary>A company of the older program: its folder under the legacy root, its name (the folder's)
/// and its year folders that hold a MandiTally.mdb ("2019-2020"), oldest first.</summary>
public sealed record LegacyCompany(string Folder, string Name, List<string> Years);

/// <summary>One migrated year: the company number it went into, whether that year's books balance
/// (journal debits equal credits), the documents posted and the legacy accounts not carried over.</summary>
public sealed record MigrationResult(string Number, bool Reconciles, int DocsPosted, int AccMiss);

/// <summary>
/// Moves a company's books from the older program's Access files into this program's data folder:
/// one company (company.json, stamped as the program's CompanyCatalog stamps it) with one database
/// per financial year, opened and seeded as the program opens a year.
/// </summary>
public static class Migrator
{
    const string LegacyFile = "MandiTally.mdb";
    const string DbFile = "manditally.db";

    /// <summary>opening = opening balances, full = journals, typed = typed documents.</summary>
    public static readonly string[] Modes = { "typed", "full", "opening" };

    /// <summary>COLOPTION's columns and the settings they become, as SettingKeys maps them.</summary>
    static readonly (string Column, string Key)[] Options =
    {
        ("PURCHASER_AGENT_YN", SettingKeys.OptMultiPurchaser),
        ("ENABLE_COUPON", SettingKeys.OptCouponNumber),
        ("FORM_I_1_NAME", SettingKeys.OptGatePassFormI),
        ("INOUT_IN_STOCK_ENTRY", SettingKeys.OptInwardOutwardInStock),
        ("MILLING_IN_STOCK_ENTRY", SettingKeys.OptMillingInStock),
        ("PACKING_COMMODITY_CONSUMPTION", SettingKeys.OptPackingMaterial),
        ("SALE_BASIS_IN_DUE_MONTH", SettingKeys.DueMonthBasis),
        ("GST_EXEMPTED", SettingKeys.OptGstExempted),
        ("USE_D1", SettingKeys.OptUseD1System),
        ("MULTI_SERIES", SettingKeys.OptMultiSeries),
    };

    /// <summary>The company folders under the legacy root that hold at least one year folder with
    /// its MandiTally.mdb.</summary>
    public static List<LegacyCompany> ListCompanies(string root) =>
        Directory.GetDirectories(root)
            .Select(d => new LegacyCompany(d, Path.GetFileName(d), YearsOf(d)))
            .Where(c => c.Years.Count > 0)
            .OrderBy(c => c.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();

    static List<string> YearsOf(string companyDir) =>
        Directory.GetDirectories(companyDir).Select(Path.GetFileName).OfType<string>()
            .Where(n => Regex.IsMatch(n, @"^\d{4}-\d{4}$") && File.Exists(Path.Combine(companyDir, n, LegacyFile)))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>Every year of a company, oldest first, into one company under dataRoot.</summary>
    public static async Task<List<MigrationResult>> MigrateCompanyAsync(string companyDir, IReadOnlyList<string> years,
        string dataRoot, string mode, Action<string> log, IProgress<int>? progress)
    {
        var results = new List<MigrationResult>();
        foreach (var fy in years)
        {
            var r = await MigrateAsync(companyDir, fy, dataRoot, mode, log, null);
            log($"RESULT {fy} {r.Number} reconciles={r.Reconciles} docs={r.DocsPosted} accMiss={r.AccMiss}");
            results.Add(r);
            progress?.Report(100 * results.Count / years.Count);
        }
        return results;
    }

    /// <summary>One year (folder name "2019-2020") of a legacy company into its company under
    /// dataRoot, created on the first year and reused after.</summary>
    public static async Task<MigrationResult> MigrateAsync(string companyDir, string fy, string dataRoot, string mode,
        Action<string> log, IProgress<int>? progress)
    {
        if (!Modes.Contains(mode)) throw new ArgumentException("Unknown mode '" + mode + "': use " + string.Join(", ", Modes) + ".");
        var mdb = Path.Combine(companyDir, fy, LegacyFile);
        if (!Regex.IsMatch(fy, @"^\d{4}-\d{4}$") || !File.Exists(mdb))
            throw new FileNotFoundException("No " + LegacyFile + " for year " + fy + " under " + companyDir, mdb);
        var startYear = int.Parse(fy[..4]);
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(companyDir));

        log($"Migrating {name} {fy} ({mode}) into {dataRoot}");
        var company = EnsureCompany(dataRoot, name, startYear, log);
        var number = company.Number;
        var dbPath = Path.Combine(dataRoot, number, $"{startYear}{startYear + 1}", DbFile);
        var fresh = !File.Exists(dbPath);
        var factory = OpenYear(dbPath, startYear);
        var masters = new MasterService(factory);
        var documents = new DocumentService(factory);
        log("Year database: " + dbPath);
        progress?.Report(20);

        using var legacy = new LegacyDb(mdb);
        log("Reading " + mdb + " with " + LegacyDb.Working);
        var settings = new Dictionary<string, string> { [SettingKeys.CompanyName] = company.Name };
        // A new year's book is seeded with the program's sample company details; as from the Create
        // Company form left blank, the migrated year has none of them and starts on its 1 April.
        if (fresh)
        {
            foreach (var key in new[] { SettingKeys.CompanyAddress, SettingKeys.CompanyCity, SettingKeys.CompanyGstin, SettingKeys.CompanyPhone })
                settings[key] = "";
            settings[SettingKeys.CompanyStartDate] = $"{startYear}-04-01";
        }
        if (legacy.HasTable("COLOPTION") && legacy.Rows("COLOPTION").FirstOrDefault() is { } opt)
        {
            foreach (var (column, key) in Options)
                if (opt.ContainsKey(column)) settings[key] = OptionValue(column, LegacyDb.Str(opt, column));
                else log("~ COLOPTION has no " + column + "; " + key + " keeps its default.");
        }
        else log("~ No COLOPTION table: the options keep their defaults.");
        await masters.SaveSettingsAsync(settings);
        log($"Settings: {settings.Count} written.");
        progress?.Report(50);

        // Which columns of the old account table hold a ledger's name, group and balance is not
        // known; its ledgers are counted, not guessed at.
        var accMiss = legacy.HasTable("B3_ACCOUNTS") ? legacy.Rows("B3_ACCOUNTS").Count : 0;
        log($"~ Accounts (B3_ACCOUNTS): not mapped, {accMiss} ledger(s) not carried over.");
        log(mode switch
        {
            "opening" => "~ Opening balances: not mapped, none posted.",
            "full" => "~ Journals: not mapped, none posted.",
            _ => "~ Typed documents: not mapped, none posted.",
        });
        // As the program does on opening a year: re-post its opening documents.
        await documents.RepostOpeningDocumentsAsync();

        bool reconciles;
        using (var db = factory.CreateDbContext())
        {
            var lines = await db.JournalLines.Select(j => new { j.Debit, j.Credit }).ToListAsync();
            reconciles = lines.Sum(l => l.Debit) == lines.Sum(l => l.Credit);
        }
        progress?.Report(100);
        return new MigrationResult(number, reconciles, 0, accMiss);
    }

    /// <summary>A COLOPTION value as the setting stores it: FORM_I_1_NAME names the Gate Pass or
    /// not, the due-month basis is a number of days, the rest are yes/no flags.</summary>
    static string OptionValue(string column, string value) => column switch
    {
        "FORM_I_1_NAME" => Regex.Replace(value, @"[^A-Za-z]", "").Equals("GatePass", StringComparison.OrdinalIgnoreCase) ? "1" : "0",
        "SALE_BASIS_IN_DUE_MONTH" => value,
        _ => value.ToUpperInvariant() is "Y" or "YES" or "TRUE" or "1" or "-1" ? "1" : "0",
    };

    /// <summary>Opens (creating and seeding when new) a year's database, as the program opens a year.</summary>
    static IDbContextFactory<BrineZoDbContext> OpenYear(string dbPath, int startYear)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        DbCipher.CleanupTemp(dbPath);
        DbCipher.EnsureEncrypted(dbPath);
        var factory = new Factory(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(dbPath)).Options);
        using var ctx = factory.CreateDbContext();
        SeedData.EnsureBook(ctx, startYear);
        return factory;
    }

    sealed class Factory(DbContextOptions<BrineZoDbContext> options) : IDbContextFactory<BrineZoDbContext>
    {
        public BrineZoDbContext CreateDbContext() => new(options);
    }

    // ---- company.json, as the program's CompanyCatalog writes it ----

    sealed class FyInfo
    {
        public int StartYear { get; set; }
        public string Folder { get; set; } = "";
        public string Period { get; set; } = "";
    }

    sealed class CompanyInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Number { get; set; } = "";
        public List<FyInfo> FinancialYears { get; set; } = new();
        public int CurrentFyStartYear { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastOpenedAt { get; set; }
        public string? Integrity { get; set; }
    }

    /// <summary>The company of this name under dataRoot, or a new one with the next number (MT10001
    /// on); the year is added to its list and made current when it is the newest.</summary>
    static CompanyInfo EnsureCompany(string dataRoot, string name, int startYear, Action<string> log)
    {
        Directory.CreateDirectory(dataRoot);
        var infos = new List<CompanyInfo>();
        foreach (var dir in Directory.GetDirectories(dataRoot))
        {
            var path = Path.Combine(dir, "company.json");
            try { if (File.Exists(path) && JsonSerializer.Deserialize<CompanyInfo>(File.ReadAllText(path)) is { } i) infos.Add(i); }
            catch (JsonException) { }
        }
        var info = infos.FirstOrDefault(i => string.Equals(i.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (info == null)
        {
            var max = infos.Select(i => Regex.Match(i.Number, @"^MT(\d+)$"))
                .Select(m => m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0).Append(10000).Max();
            info = new CompanyInfo { Id = Guid.NewGuid().ToString("N")[..8], Name = name.Trim(), Number = "MT" + (max + 1), CreatedAt = DateTime.Now };
            log($"New company {info.Number}: {info.Name}");
        }
        else log($"Company {info.Number}: {info.Name} (already there)");

        if (!info.FinancialYears.Any(f => f.StartYear == startYear))
            info.FinancialYears.Add(new FyInfo
            {
                StartYear = startYear,
                Folder = $"{startYear}{startYear + 1}",
                Period = $"1-Apr-{startYear % 100:00} to 31-Mar-{(startYear + 1) % 100:00}",
            });
        info.CurrentFyStartYear = info.FinancialYears.Max(f => f.StartYear);
        info.Integrity = CompanyStamp.ComputeStamp(info.Name, info.Number, info.CurrentFyStartYear,
            info.FinancialYears.Select(f => (f.StartYear, f.Folder, f.Period)));
        Directory.CreateDirectory(Path.Combine(dataRoot, info.Number));
        File.WriteAllText(Path.Combine(dataRoot, info.Number, "company.json"),
            JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        return info;
    }
}
