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
        FrameworkElement reference = (target as MainWindow)?.PopupCentreArea is { IsVisible: true, ActualWidth: > 0 } mw
            ? mw : target;
        try
        {
            var presentationSource = PresentationSource.FromVisual(reference);
            var compositionTarget = presentationSource?.CompositionTarget;
            if (compositionTarget == null) return;
            var transformFromDevice = compositionTarget.TransformFromDevice;

            // PointToScreen gives device pixels. TransformFromDevice converts them to DIPs, the
            // unit Left and Top use.
            var owner = transformFromDevice.Transform(
                reference.PointToScreen(new Point(0, 0)));
            double ownerWidth = reference.ActualWidth, ownerHeight = reference.ActualHeight;
            if (ownerWidth <= 0 || ownerHeight <= 0 || w.ActualWidth <= 0 || w.ActualHeight <= 0)
                return;

            // For example, with the area at X=100 and width 800 and a popup 300 wide, left = 100 +
            // (800 - 300) / 2 = 350.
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
        // This metadata override must run before any element is created, and it can be done only
        // once per type. WPF bindings format with the element Language, not the thread culture, so
        // without it dates and numbers in bindings would not follow en-IN.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(indiaCulture.Name)));

        base.OnStartup(e);

        // A class handler fires on Loaded for every Window in the app, including the main window
        // and windows opened later.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(CentreOnOpener));

        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception);
            // Surface it instead of a silent close, and let the app carry on.
            System.Windows.MessageBox.Show(args.Exception.ToString(), "Manditally - unexpected error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the dispatcher running instead of terminating the process.
            args.Handled = true;
        };
        // This event cannot cancel termination, so it only logs.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash(args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { LogCrash(args.Exception); args.SetObserved(); };

        // Warm-up first: builds EF Core's model cache off the UI thread.
        _ = Task.Run(AppServices.WarmUp);
        // Load and apply the saved theme before any window is created.
        ThemeService.LoadAndApply();

        // Screenshot mode: when requested on the command line, hand the main window to the screenshot runner
        // instead of the licence prompt / splash flow.
        var shot = ScreenshotOptions.Parse(e.Args);
        if (shot != null)
        {
            // The result is discarded here, but the call still installs the entry gates and
            // applies the edition when runnable.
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
        // MainWindow is built only after the splash has painted, so the splash is visible while
        // construction blocks the UI thread.
        splash.ContentRendered += (_, _) =>
        {
            var main = new MainWindow();
            MainWindow = main;
            // The splash stays for five seconds, then hands off to the workspace.
            var minTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            minTimer.Tick += (_, _) =>
            {
                // Stopping first makes the hand-off run once.
                minTimer.Stop();
                main.Show();
                // The main window is shown before the splash closes. Otherwise closing the only
                // open window could trigger shutdown under the default OnLastWindowClose mode.
                splash.Close();
                // Activation runs after main.Show so the dialog has a shown owner to sit over.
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
        // Each call re-reads the licence and today's date, so an activation or expiry after
        // startup takes effect without reinstalling.
        global::BrineZo.Data.EntryGate.Blocked = (DateOnly? entryDate) =>
        {
            var c = svc.Check();
            return LicenceGate.Reason(c.Expiry, c.GraceUntil, DateOnly.FromDateTime(DateTime.Today), entryDate, c.Trial);
        };
        global::BrineZo.Data.EntryGate.LastEntryDate = () =>
        {
            var c = svc.Check();
            return LicenceGate.LastEntryDate(c.Expiry, c.GraceUntil, c.Trial,
                AppServices.FyStart == default ? null : AppServices.FyStart,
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

    /// <summary>
    /// Logging failures are swallowed so the crash handlers themselves never throw.
    /// </summary>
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
