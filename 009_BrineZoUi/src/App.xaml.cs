using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BrineZo.Data;
using BrineZo.Licensing;
using BrineZo.Ui.Views;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui;

public partial class App : Application
{
    /// <summary>
    /// Centre a popup window over the most recently shown window (or its owner). Done in Loaded, after the popup
    /// is already shown, so the handle exists for DPI. No-op when there is nothing to centre on or the popup is
    /// not in the normal window state.
    /// </summary>
    private static void CentreOnOpener(object sender, RoutedEventArgs e)
    {
        if (sender is not Window w || Current == null) return;
        if (w == Current.MainWindow) return;                     // the main window positions itself
        // Only a popup that asked for a centred startup gets overridden; a manually positioned window keeps its
        // own position.
        if (w.WindowStartupLocation == WindowStartupLocation.Manual) return;
        if (w.WindowState != WindowState.Normal) return;

        // Centre on the most recently shown visible window, otherwise on the owner.
        var earlier = Current.Windows.OfType<Window>()
                          .LastOrDefault(x => x != w && x.IsLoaded && x.IsVisible);
        var target = earlier ?? w.Owner;
        if (target == null || target.WindowState == WindowState.Minimized) return;

        // The centring reference: the main window's popup centre area when it is visible, otherwise the whole window.
        FrameworkElement ar = (target as MainWindow)?.PopupCentreArea is { IsVisible: true, ActualWidth: > 0 } mw
            ? mw : target;
        try
        {
            var presentationSource = PresentationSource.FromVisual(ar);
            var compositionTarget = presentationSource?.CompositionTarget;
            if (compositionTarget == null) return;
            var transformFromDevice = compositionTarget.TransformFromDevice;

            var owner = transformFromDevice.Transform(
                ar.PointToScreen(new Point(0, 0)));
            double ownerWidth = ar.ActualWidth, ownerHeight = ar.ActualHeight;
            if (ownerWidth <= 0 || ownerHeight <= 0 || w.ActualWidth <= 0 || w.ActualHeight <= 0)
                return;

            double left = owner.X + (ownerWidth - w.ActualWidth) / 2;
            double top = owner.Y + (ownerHeight - w.ActualHeight) / 2;

            // Keep it inside the area when the popup fits.
            if (w.ActualWidth <= ownerWidth) left = Math.Max(owner.X, Math.Min(left, owner.X + ownerWidth - w.ActualWidth));
            if (w.ActualHeight <= ownerHeight) top = Math.Max(owner.Y, Math.Min(top, owner.Y + ownerHeight - w.ActualHeight));

            w.Left = left;
            w.Top = top;
        }
        catch { /* keep the WPF-computed position */ }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var indiaCulture = new System.Globalization.CultureInfo("en-IN");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = indiaCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = indiaCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = indiaCulture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = indiaCulture;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(indiaCulture.Name)));

        base.OnStartup(e);

        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(CentreOnOpener));

        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception);
            // Surface it instead of a silent close, and let the app carry on.
            System.Windows.MessageBox.Show(args.Exception.ToString(), "Manditally - unexpected error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash(args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { LogCrash(args.Exception); args.SetObserved(); };

        // Warm-up first: builds EF Core's model cache off the UI thread.
        _ = Task.Run(AppServices.WarmUp);
        // Load and apply the saved theme before any window is created.
        ThemeService.LoadAndApply();
        // Load and apply the report-font settings before the main window is built.
        ReportFontService.LoadAndApplyAsync();

        // Screenshot mode: when requested on the command line, hand the main window to the screenshot runner
        // instead of the licence prompt / splash flow.
        var shot = ScreenshotOptions.Parse(e.Args);
        if (shot != null)
        {
            _ = ProbeLicense();
            var main = new MainWindow();
            MainWindow = main;
            ScreenshotRunner.RunAsync(main, shot);
            return;
        }

        // Read the current licence state up front; an unlicensed copy gets the blocking Activation window once the
        // main window is shown.
        var (licensed, licenseCheck, licenseSvc) = ProbeLicense();

        var splash = new SplashWindow();
        splash.ContentRendered += (_, _) =>
        {
            var main = new MainWindow();
            MainWindow = main;
            // The splash stays for five seconds, then hands off to the workspace.
            var minTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            minTimer.Tick += (_, _) =>
            {
                minTimer.Stop();
                main.Show();
                splash.Close();
                if (!licensed && !ActivateOver(main, licenseSvc))
                {               // refused / no code accepted
                    main.SkipCloseConfirm = true; // quitting an unactivated copy — don't ask "exit?"
                    Shutdown();
                    return;
                }
                if (licensed && licenseCheck != null && licenseCheck.InGrace)
                    System.Windows.MessageBox.Show(main, licenseCheck.Message, "License", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Start the periodic licence status check.
                LicenseStatusChecker.Start();
            };
            minTimer.Start();
        };
        splash.Show();
    }

    /// <summary>Read the current licence state and install the entry-date gates. When it's runnable, applies the
    /// edition.</summary>
    private static (bool licensed, LicenseCheck? check, LicenseService svc) ProbeLicense()
    {
        try
        {
            global::BrineZo.Licensing.LocalFolderMigration.Run();
            var svc = new LicenseService();
            var snap = svc.Check();
            ApplyEntryGate(svc);
            if (snap.IsRunnable) { ApplyEdition(snap); return (true, snap, svc); }
            return (false, snap, svc);
        }
        catch (Exception) { return (true, null, null); }   // can't read it: fail open
    }

    /// <summary>
    /// Install the entry-date gates (<see cref="BrineZo.Data.EntryGate"/>): the data layer asks these hooks whether
    /// an entry date is blocked by the licence and what the last allowed entry date is.
    /// </summary>
    internal static void ApplyEntryGate(LicenseService svc)
    {
        global::BrineZo.Data.EntryGate.Blocked = (DateOnly? entryDate) =>
        {
            var c = svc.Check();
            return LicenceGate.Reason(c.Expiry, c.GraceUntil, DateOnly.FromDateTime(DateTime.Today), entryDate, c.Trial);
        };
        global::BrineZo.Data.EntryGate.LastEntryDate = () =>
        {
            var c = svc.Check();
            return LicenceGate.LastEntryDate(c.Expiry, c.GraceUntil, c.Trial,
                AppServices.FyStart == default ? (DateOnly?)null : AppServices.FyStart,
                DateOnly.FromDateTime(DateTime.Today));
        };
    }

    /// <summary>
    /// Run the Activation window and re-read the licence. Returns whether the copy is now runnable so
    /// startup can continue into the workspace.
    /// </summary>
    private static bool ActivateOver(Window owner, LicenseService svc)
    {
        try
        {
            var win = new ActivationWindow(svc, startupGate: true) { Owner = owner };
            win.ShowDialog();
            var after = svc.Check();
            ApplyEntryGate(svc);
            if (after.IsRunnable) ApplyEdition(after);
            return after.IsRunnable;
        }
        catch (Exception) { return true; }   // never fail closed on an activation crash
    }

    /// <summary>Set the current edition from the licence's tier (falling back to the stored licence's tier).</summary>
    private static void ApplyEdition(LicenseCheck check) =>
        Editions.Current = Editions.FromTier(string.IsNullOrEmpty(check.Tier) ? check.License?.Tier : check.Tier);

    internal static void LogCrash(object ex)
    {
        try
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "crash.log"),
                $"{DateTime.Now:O}  Manditally {BrineZo.Licensing.AppBuild.Version}\n{ex}\n\n");
        }
        catch { }
    }
}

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
        {
            ctx.Database.EnsureCreated();
            BrineZo.Data.SchemaPatch.Apply(ctx);
            BrineZo.Data.SeedData.EnsureSeeded(ctx, fyStartYear);
            if (fyStartYear is int year) BrineZo.Data.SeedData.EnsureFiscalYear(ctx, year);
            BrineZo.Data.SeedData.EnsureAccountGroups(ctx);
            BrineZo.Data.SeedData.EnsureSystemAccounts(ctx);
            BrineZo.Data.SeedData.EnsureChequeProfile(ctx);
            BrineZo.Data.SeedData.EnsureTagProfile(ctx);
        }

        Documents = new DocumentService(factory);
        Masters = new MasterService(factory);
        Reports = new ReportService(factory);
        Config = new ConfigService(factory);
        Search = new SearchService(factory);
        Merge = new MergeService(factory);
        FormIBulk = new FormIBulkService(factory, Documents);
        MasterImport = new MasterImportService(factory);

        Documents.RepostOpeningDocumentsAsync().GetAwaiter().GetResult();
        Documents.RemoveShortageGainStockMovesAsync().GetAwaiter().GetResult();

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
