using BrineZo.Data;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui;

/// <summary>
/// The open company's services and the settings loaded with it, shared by every screen.
/// </summary>
public static class AppServices
{
    public static string DbPath { get; private set; } = "";

    public static DocumentService Documents { get; private set; } = null!;
    public static MasterService Masters { get; private set; } = null!;
    public static ReportService Reports { get; private set; } = null!;
    public static ConfigService Config { get; private set; } = null!;
    public static SearchService Search { get; private set; } = null!;
    public static MergeService Merge { get; private set; } = null!;
    public static FormIBulkService FormIBulk { get; private set; } = null!;
    public static MasterImportService MasterImport { get; private set; } = null!;

    // ---- loaded settings (read-only to views; updated at open and when refreshed after Setup saves) ----
    public static string CompanyStateCode { get; private set; } = "06";
    public static string CompanyName { get; private set; } = "";
    public static bool GridFilters { get; private set; }
    public static bool GstSaleBill { get; private set; }
    public static bool EntryBalances { get; private set; } = true;
    public static bool DueMonth30 { get; private set; }
    public static string ExportPath { get; private set; } = "";
    public static string ImportPath { get; private set; } = "";
    public static string FyLabel { get; private set; } = "";

    public static DateOnly FyStart { get; private set; }
    /// <summary>The true end of the active fiscal year, ignoring any licence cut-off.</summary>
    public static DateOnly FyTrueEnd { get; private set; }

    /// <summary>The last day in the allowed entry range: the fiscal year end, pulled earlier when the licence's last
    /// allowed entry date falls inside the period.</summary>
    public static DateOnly FyEnd
    {
        get
        {
            var end = FyTrueEnd;
            if (end == default) return end;
            var cap = BrineZo.Data.EntryGate.LastAllowedEntryDate;
            return cap is DateOnly c && c < end && c >= FyStart ? c : end;
        }
    }
    /// <summary>True when <see cref="FyEnd"/> has been pulled earlier than the true fiscal year end by the licence.</summary>
    public static bool PeriodCutByLicence
    {
        get => (FyTrueEnd != default) && FyEnd < FyTrueEnd;
    }
    /// <summary>The period as "dd-MM-yyyy to dd-MM-yyyy", or empty when no fiscal year is loaded.</summary>
    public static string FyPeriodText
    {
        get => FyStart == default ? "" : $"{FyStart:dd-MM-yyyy} to {FyEnd:dd-MM-yyyy}";
    }
    public static DateTime FyStartDt { get { return FyStart == default ? new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1) : FyStart.ToDateTime(TimeOnly.MinValue); } }
    public static DateTime FyEndDt { get { return FyEnd == default ? new DateTime((DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1) + 1, 3, 31) : FyEnd.ToDateTime(TimeOnly.MinValue); } }
    /// <summary>The true fiscal year end (ignoring any licence cut-off), for showing the real Books Ending / Period
    /// date — not itself a cap on dates.</summary>
    public static DateTime FyTrueEndDt { get { return FyTrueEnd == default ? new DateTime((DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1) + 1, 3, 31) : FyTrueEnd.ToDateTime(TimeOnly.MinValue); } }
    /// <summary>First day of the current calendar month, clamped into the fiscal period.</summary>
    public static DateTime CurrentMonthStartDt { get { return Clamp(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)); } }
    /// <summary>Last day of the current calendar month, clamped into the fiscal period.</summary>
    public static DateTime CurrentMonthEndDt
    {
        get => Clamp(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1));
    }
    private static DateTime Clamp(DateTime d) { return d < FyStartDt ? FyStartDt : (d > FyEndDt ? FyEndDt : d); }

    /// <summary>The date used to fill a new entry: today, clamped into the fiscal period.</summary>
    public static DateTime EntryDate { get => Clamp(DateTime.Today); }

    public static Microsoft.EntityFrameworkCore.IDbContextFactory<BrineZo.Data.BrineZoDbContext> FactoryFor(string dbPath)
    {
        BrineZo.Data.DbCipher.EnsureEncrypted(dbPath);               // an old plain file → encrypted in place before use
        return new Factory(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<BrineZo.Data.BrineZoDbContext>()
            .UseSqlite(BrineZo.Data.DbKey.ConnString(dbPath)).Options);
    }
    public static ReportService ReportsFor(string dbPath) => new ReportService(FactoryFor(dbPath));

    /// <summary>A factory for the given database whose tables and schema have been patched to the current model
    /// before use.</summary>
    public static Microsoft.EntityFrameworkCore.IDbContextFactory<BrineZo.Data.BrineZoDbContext> SourceBookFor(string dbPath)
    {
        var f = FactoryFor(dbPath);
        try { using var ctx = f.CreateDbContext(); BrineZo.Data.TablePatch.EnsureTables(ctx); BrineZo.Data.SchemaPatch.Apply(ctx); } catch { }
        return f;
    }

    public static void WarmUp()
    {
        try
        {
            using var ctx = new BrineZo.Data.BrineZoDbContext(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<BrineZo.Data.BrineZoDbContext>()
                .UseSqlite("Data Source=:memory:").Options);
            _ = ctx.Model; // forces model build
        }
        catch { }
    }

    /// <summary>Open (creating and seeding when needed) the database at <paramref name="dbPath"/>, build the
    /// services over it and load the settings and the active fiscal year.</summary>
    public static void Initialize(string dbPath, int? fyStartYear = null)
    {
        DbPath = dbPath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath)!);
        BrineZo.Data.DbCipher.CleanupTemp(DbPath);
        BrineZo.Data.DbCipher.EnsureEncrypted(DbPath);
        var factory = new Factory(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<BrineZo.Data.BrineZoDbContext>()
            .UseSqlite(BrineZo.Data.DbKey.ConnString(DbPath)).Options);
        using (var ctx = factory.CreateDbContext())
            BrineZo.Data.SeedData.EnsureBook(ctx, fyStartYear);

        Documents = new DocumentService(factory);
        Masters = new MasterService(factory);
        Reports = new ReportService(factory);
        Config = new ConfigService(factory);
        Search = new SearchService(factory);
        Merge = new MergeService(factory);
        FormIBulk = new FormIBulkService(factory, Documents);
        MasterImport = new MasterImportService(factory);

        Documents.RepostOpeningDocumentsAsync().GetAwaiter().GetResult();
        Documents.DeleteStockMovesByLinkedBillAsync().GetAwaiter().GetResult();

        CompanyStateCode = Masters.GetSettingAsync("company.state_code").GetAwaiter().GetResult();
        CompanyName = Masters.GetSettingAsync("company.name").GetAwaiter().GetResult();
        GridFilters = Masters.GetSettingAsync("opt.grid_filters").GetAwaiter().GetResult() == "1";
        GstSaleBill = Masters.GetSettingAsync("opt.bill.new_format").GetAwaiter().GetResult() == "1";
        EntryBalances = Masters.GetSettingAsync("opt.entry_balance").GetAwaiter().GetResult() != "0";
        DueMonth30 = Masters.GetSettingAsync("opt.due_month_basis").GetAwaiter().GetResult() == "30";
        ExportPath = Masters.GetSettingAsync("export.path").GetAwaiter().GetResult();
        ImportPath = Masters.GetSettingAsync("import.path").GetAwaiter().GetResult();

        var (start, end) = Masters.GetActiveFiscalYearAsync().GetAwaiter().GetResult();
        FyStart = start;
        FyTrueEnd = end;
        FyLabel = $"{start.Year}-{end.Year}";
    }

    /// <summary>Reload the company state code and name after they are saved.</summary>
    public static async Task RefreshCompanyInfoAsync()
    {
        if (Masters == null) return;
        CompanyStateCode = await Masters.GetSettingAsync("company.state_code");
        CompanyName = await Masters.GetSettingAsync("company.name");
    }

    /// <summary>Reload the option settings after they are saved.</summary>
    public static async Task RefreshOptionsAsync()
    {
        if (Masters == null) return;
        GridFilters = await Masters.GetSettingAsync("opt.grid_filters") == "1";
        GstSaleBill = await Masters.GetSettingAsync("opt.bill.new_format") == "1";
        EntryBalances = await Masters.GetSettingAsync("opt.entry_balance") != "0";
        DueMonth30 = await Masters.GetSettingAsync("opt.due_month_basis") == "30";
        ExportPath = await Masters.GetSettingAsync("export.path");
        ImportPath = await Masters.GetSettingAsync("import.path");
    }


    private sealed class Factory : Microsoft.EntityFrameworkCore.IDbContextFactory<BrineZo.Data.BrineZoDbContext>
    {
        private readonly Microsoft.EntityFrameworkCore.DbContextOptions<BrineZo.Data.BrineZoDbContext> _options;
        public Factory(Microsoft.EntityFrameworkCore.DbContextOptions<BrineZo.Data.BrineZoDbContext> options) => _options = options;
        public BrineZo.Data.BrineZoDbContext CreateDbContext() => new BrineZo.Data.BrineZoDbContext(_options);
    }

}
