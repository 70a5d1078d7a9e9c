using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Licensing;
using BrineZo.Ui.ViewModels;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui;

/// <summary>
/// Drives a running BrineZo through every screen and popup and writes one PNG per screen,
/// for the help/product page.
///
/// It uses the live window - the same one a user sees - so what it captures is never a
/// mock-up:
///
///  - each screen is loaded through the main view model's own navigation, the way a click
///    in the side-nav loads it;
///  - each report is run over the financial-year bounds, with the first account or item
///    picked where the report needs one;
///  - the popups (favourites flyout, financial-year switcher, colour-theme pad) are opened
///    with the same toggles their header buttons bind to;
///  - dialogs are shown non-modally over the main window and captured from their content.
///
/// A popup, message box or dialog that appears on its own during the run is closed rather
/// than rendered on top of a capture, and reported on the next manifest line.
/// </summary>
public sealed class ScreenshotRunner
{
    private readonly MainWindow window;
    private readonly MainViewModel vm;
    private readonly ScreenshotOptions opt;
    private readonly List<ManifestRow> rows = [];
    private readonly StringBuilder log = new();
    private readonly HashSet<Window> expectedWindows = [];
    private readonly List<string> dismissed = [];
    private DispatcherTimer? dialogWatch;
    private int seq;

    /// <summary>
    /// The window's DataContext must already be a MainViewModel when the runner is built; any other
    /// type throws here.
    /// </summary>
    private ScreenshotRunner(MainWindow window, ScreenshotOptions opt)
    {
        this.window = window;
        this.opt = opt;
        vm = (MainViewModel)window.DataContext;
    }

    public static async Task RunAsync(MainWindow window, ScreenshotOptions opt)
    {
        var runner = new ScreenshotRunner(window, opt);
        try
        {
            await runner.RunCoreAsync();
        }
        catch (Exception ex)
        {
            runner.Log("FATAL: " + ex);
        }
        finally
        {
            // The manifest and log are written even after a fatal error, so a partial run still
            // leaves its captures described.
            runner.WriteManifest();
            // Set before Shutdown so closing the main window does not stop on its own confirmation
            // prompt, which would hold the run open.
            window.SkipCloseConfirm = true;
            Application.Current.Shutdown();
        }
    }

    private async Task RunCoreAsync()
    {
        Directory.CreateDirectory(opt.OutDir);
        Log($"Screenshot run {DateTime.Now:O} -> {opt.OutDir} ({opt.Width}x{opt.Height})");

        // Pin the window at the origin at a fixed size, never maximised: a captured page is
        // the window's full content at that size, fields and all.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = WindowState.Normal;
        window.Left = 0;
        window.Top = 0;
        window.Width = opt.Width;
        window.Height = opt.Height;
        window.Show();
        await SettleAsync();
        // The watch starts only after the window is shown and settled, so anything it closes from
        // here on belongs to a step.
        StartDialogWatch();

        // The startup screens are the same ones a user meets before any company is open: the
        // company grid, then a blank create/update form.
        await StepAsync("select-company", () => vm.ShowCompanySelection());
        await StepAsync("create-company", () => vm.ShowCreateCompany());

        // The company to photograph: the one named on the command line, else the one opened
        // most recently on this PC so its own figures appear in shots.
        var entry = opt.CompanyNumber is not null
            ? CompanyCatalog.LoadAll().FirstOrDefault(c => c.Number.Equals(opt.CompanyNumber, StringComparison.OrdinalIgnoreCase))
            : CompanyCatalog.LastOpened();
        // A catalog entry whose database file is gone ends the run after the two startup captures
        // rather than failing every later step.
        if (entry is null || !File.Exists(entry.DbPath))
        {
            Log(entry is null
                ? $"No company found ({(opt.CompanyNumber is null ? "none has been opened on this PC" : "number " + opt.CompanyNumber)}). Data root: {CompanyCatalog.DataRoot}"
                : $"Company {entry.Number} has no database at {entry.DbPath}");
            return;
        }
        Log($"Opening {entry.Number} '{entry.Name}' FY {entry.StartYear}-{entry.StartYear + 1} ({entry.DbPath})");
        // Initialization runs off the UI thread so the dispatcher keeps pumping, and the dialog
        // watch keeps ticking, while the database opens.
        await Task.Run(() => AppServices.Initialize(entry.DbPath, entry.StartYear));
        vm.EnterCompany(entry);

        // EnterCompany loads the dashboard itself, so this capture has no navigate step of its
        // own.
        await CaptureAsync("dashboard");
        await StepAsync("all-documents", () => vm.ShowDocuments());

        // The three chrome popups, via the same toggles their header buttons bind to.
        if (vm.HasFavourites)
            await StepAsync("popup-favourites",
                navigate: () => window.FavToggle.IsChecked = true,
                cleanup: () => window.FavToggle.IsChecked = false);
        else
            Skip("popup-favourites", "no favourites pinned on this PC");

        await StepAsync("popup-financial-years",
            navigate: () => window.FyToggle.IsChecked = true,
            cleanup: () => window.FyToggle.IsChecked = false);

        // Colour theme: the Tools / Masters group is opened and the pad shown, and the
        // active group is left as it is for this capture.
        await StepAsync("popup-colour-theme",
            navigate: () =>
            {
                ExpandGroup("Tools / Masters");
                // Expanding the group before the pad opens places the pad with its group visible,
                // and expandActiveGroup is false so the capture does not collapse it again.
                vm.IsThemePadOpen = true;
            },
            cleanup: () => vm.IsThemePadOpen = false,
            expandActiveGroup: false);

        // Day books, moved to the day of their latest saved voucher.
        await StepAsync("cashbook-day", () => vm.ShowCashBook(), afterLoad: () => MoveToLatestDayAsync("CASH_BOOK"));
        // The day is moved after the book has loaded, since setting DocDate before navigation
        // would be lost when the view model is created.
        await StepAsync("journalbook-day", () => vm.ShowJournalBook(), afterLoad: () => MoveToLatestDayAsync("JOURNAL_BOOK"));

        // Every document entry screen: one of each transaction type that has at least one
        // saved document, opened with that document loaded; one blank screen for a type with
        // none. The opening screens follow.
        foreach (var group in vm.EntryGroups)
            foreach (var e in group)
                await EntryAsync(e.Code);
        foreach (var e in vm.OpeningEntries)
            await EntryAsync(e.Code);

        // Every dedicated report, at the financial year with an account and commodity picked
        // (the first of each that the current book holds).
        foreach (var group in vm.ReportGroups)
            foreach (var r in group.Reports)
                await ReportAsync(r.Key);

        // Masters: the list screens and their new-entry dialogs.
        await StepAsync("masters-ledgers", () => vm.ShowParties());
        await DialogAsync("dialog-new-ledger", async () =>
            new PartyDialog(await AppServices.Masters.GetAccountGroupsAsync()));

        await StepAsync("masters-items", () => vm.ShowItems());
        await DialogAsync("dialog-new-item", async () =>
            new ItemDialog(await AppServices.Masters.GetUnitsAsync(), groupEnabled: true, await AppServices.Masters.GetItemGroupsAsync()));

        // Help and shortcuts dialogs.
        await DialogAsync("dialog-help", () => Task.FromResult<Window>(new HelpDialog()));
        await DialogAsync("dialog-shortcuts", () => Task.FromResult<Window>(new ShortcutsDialog()));

        // The tag-print report.
        await ReportAsync("tagprint");

        await StepAsync("bulk-print", () => vm.ShowBulkPrint());

        // Bank cheque printing, where the edition allows it.
        if (Editions.Allowed("CHEQUE_PRINT"))
            await DialogAsync("dialog-cheque-print", () => Task.FromResult<Window>(new BulkChequeDialog()));
        else
            Skip("dialog-cheque-print", LockedNote("CHEQUE_PRINT"));

        // Import bank statement, where the edition allows it.
        if (Editions.Allowed("bankreconcile"))
            await StepAsync("import-bank-statement", () => vm.ShowBankReconcile());
        else
            Skip("import-bank-statement", LockedNote("bankreconcile"));

        // Tools / Administration.
        await StepAsync("admin-update-company", () => vm.ShowSettings());
        await StepAsync("admin-security", () => vm.ShowSecurity());
        await StepAsync("admin-year-end-transfer", () => vm.ShowYearEndTransfer());
        await StepAsync("admin-database-update", () => vm.ShowDbUpdate());

        // Tools / Other, and Tools / Configurations.
        await DialogAsync("dialog-license", () => Task.FromResult<Window>(new ActivationWindow(new LicenseService(), startupGate: true)));
        await StepAsync("config", () => vm.ShowConfig());
        await StepAsync("config-tds", () => vm.ShowTdsConfig());
        await StepAsync("config-expenses", () => vm.ShowExpensesConfig());
        await StepAsync("config-due-days", () => vm.ShowDueDaysConfig());
        await StepAsync("config-number-series", () => vm.ShowNumberSeriesConfig());
        await DialogAsync("dialog-email-settings", () => Task.FromResult<Window>(new SmtpSettingsDialog()));

        Log($"Done: {rows.Count(r => r.Status == "ok")} captured, {rows.Count(r => r.Status == "skipped")} skipped, {rows.Count(r => r.Status == "failed")} failed.");
    }

    /// <summary>A document screen, opened with that type's latest saved document loaded.</summary>
    private async Task EntryAsync(string code)
    {
        // A code such as SALE_RETURN becomes "entry-sale-return", which keeps file names lower
        // case and hyphenated.
        var name = "entry-" + code.ToLowerInvariant().Replace('_', '-');
        if (!Editions.Allowed(code))
        {
            Skip(name, LockedNote(code));
            return;
        }
        long? latest = null;
        try
        {
            // Opening types get no lookup, so they always show a blank form.
            if (!DocTypes.Get(code).IsOpening)
            {
                var docs = await AppServices.Documents.GetListAsync(docTypeCode: code, take: 1);
                latest = docs.FirstOrDefault()?.Id;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is logged and the step goes on with a blank form, so one broken type
            // does not cost the capture.
            Log($"{name}: could not look up the latest document - {ex.Message}");
        }
        // SelectedKey is set before EditDocument so the side nav marks the same type the loaded
        // document belongs to.
        await StepAsync(name, latest is { } id ? () => { vm.SelectedKey = code; vm.EditDocument(id, code); } : () => vm.NewDocument(code),
            note: latest is null ? "no saved document of this type - blank form shown" : null);
    }

    /// <summary>Moves a day book to the day of its latest saved voucher.</summary>
    private async Task MoveToLatestDayAsync(string dayBookCode)
    {
        var latest = (await AppServices.Documents.GetListAsync(docTypeCode: dayBookCode, take: 1)).FirstOrDefault();
        if (latest is null) { Log($"{dayBookCode}: no saved day - blank day shown"); return; }
        // DocDate is a DateOnly here; the view models take a DateTime at midnight of that day.
        var date = latest.DocDate.ToDateTime(TimeOnly.MinValue);
        switch (vm.CurrentViewModel)
        {
            case CashBookEntryViewModel c: c.DocDate = date; break;
            case JournalBookEntryViewModel j: j.DocDate = date; break;
            // Any other screen is left untouched and the method returns without settling.
            default: return;
        }
        await SettleAsync();
        // Changing DocDate reloads the day; waiting on IsBusy keeps the capture from catching it
        // half-filled.
        await WaitIdleAsync(vm.CurrentViewModel!);
    }

    /// <summary>One dedicated report, run at the financial-year bounds.</summary>
    private async Task ReportAsync(string key)
    {
        var name = "report-" + key;
        // Report keys are checked against the edition the same way entry codes are, so a locked
        // report gets a skipped row rather than a failure.
        if (!Editions.Allowed(key))
        {
            Skip(name, LockedNote(key));
            return;
        }
        await StepAsync(name,
            navigate: () => vm.OpenReport(key),
            afterLoad: async () =>
            {
                switch (vm.CurrentViewModel)
                {
                    case ReportHostViewModel host:
                        host.FromDate = AppServices.FyStartDt;
                        host.ToDate = AppServices.FyEndDt;
                        // A drill-down report with no selector still wants an account/item.
                        if (host.NeedsAccount && host.SelectedAccount is null) host.SelectedAccount = host.Accounts.FirstOrDefault();
                        if (host.NeedsItem && host.SelectedItem is null) host.SelectedItem = host.Items.FirstOrDefault();
                        // The wait before RunAsync lets the load triggered by the date and
                        // selection changes finish, so the run is not overlapped by it.
                        await WaitNotBusyAsync(host);
                        await host.RunAsync();
                        await WaitNotBusyAsync(host);
                        break;
                    // A null current view model means navigation produced no screen; the step
                    // still captures what is shown.
                    case null:
                        break;
                    default:
                        await PrepareDedicatedReportAsync(vm.CurrentViewModel!);
                        break;
                }
            });
    }

    /// <summary>Drives one screen: navigate, wait for it to load, settle, capture.</summary>
    private async Task StepAsync(string name, Action navigate, Action? cleanup = null, Func<Task>? afterLoad = null,
        string? note = null, bool expandActiveGroup = true)
    {
        try
        {
            // Each step is wrapped so that one failing screen records a failed row and the run
            // moves on to the next.
            navigate();
            await WaitLoadAsync();
            if (afterLoad is not null) await afterLoad();
            await CaptureAsync(name, note, expandActiveGroup);
        }
        catch (Exception ex)
        {
            Fail(name, ex);
        }
        finally
        {
            // Cleanup errors are swallowed so a popup that fails to close cannot turn an ok row
            // into an exception out of the run.
            try { cleanup?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Shows a freshly created dialog non-modally (showing one modally would wedge the run
    /// until it was dismissed by hand) and captures it.
    /// </summary>
    private async Task DialogAsync(string name, Func<Task<Window>> make)
    {
        Window? win = null;
        try
        {
            win = await make();
            // Owner must be set before Show; CenterOwner has no effect without it.
            win.Owner = window;
            // Every dialog is centred over the main window.
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Registered before Show so the dialog watch, which could tick during Show, does not
            // close the dialog as a stray window.
            expectedWindows.Add(win);
            win.Show();
            await SettleAsync();
            // The second settle gives the new window's first layout and data binding a further
            // pass before capture.
            await SettleAsync();
            // Only the dialog's content is rendered, so the title bar and frame are never in the
            // image.
            var bitmap = Render(win.Content as FrameworkElement ?? throw new InvalidOperationException("dialog has no content"),
                win.Background, Array.Empty<FrameworkElement>());
            Save(name, bitmap);
        }
        catch (Exception ex)
        {
            Fail(name, ex);
        }
        finally
        {
            if (win is not null)
            {
                // Removed before Close so the set never keeps a reference to a closed window.
                expectedWindows.Remove(win);
                try { win.Close(); } catch { }
            }
        }
    }

    private async Task CaptureAsync(string name, string? note = null, bool expandActiveGroup = true)
    {
        await SettleAsync();
        if (expandActiveGroup)
            ExpandActiveGroup();
        await SettleAsync();
        // Rendering the content rather than the window leaves out the window frame, so every page
        // shot is the same client area.
        var content = window.Content as FrameworkElement ?? throw new InvalidOperationException("main window has no content");
        // Every popup that is open by now is captured with the page, at the offset it
        // occupies relative to the main window.
        var popupChildren = FindVisualChildren<Popup>(window)
            .Where(p => p.IsOpen && p.Child is FrameworkElement fe && fe.ActualWidth > 0)
            .Select(p => (FrameworkElement)p.Child);
        var bitmap = Render(content, window.Background, popupChildren.ToList());
        Save(name, bitmap, note);
    }

    private async Task WaitLoadAsync()
    {
        var load = vm.LastNavigation;
        // A load longer than 45 s is captured in whatever state it has reached rather than holding
        // the run.
        var done = await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(45)));
        if (done != load)
            Log("load did not finish within 45 s - capturing as is");
        else if (load.IsFaulted)
            Log("load failed: " + (load.Exception?.GetBaseException().Message ?? "?"));
        await SettleAsync();
    }

    /// <summary>Lets the view bindings, the DataGrid layout pass and any trailing store write land.</summary>
    private static async Task SettleAsync()
    {
        // ContextIdle runs after data binding and layout; the 300 ms delay covers work posted from
        // background tasks, then a render pass and another idle pass let the results draw.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        await Task.Delay(300);
        await Dispatcher.Yield(DispatcherPriority.Render);
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
    }

    private static async Task WaitNotBusyAsync(ReportHostViewModel host)
    {
        // At most 300 waits of 100 ms, about 30 s, after which the capture goes ahead even if the
        // host is still busy.
        for (int i = 0; i < 300 && host.IsBusy; i++)
            await Task.Delay(100);
    }

    /// <summary>
    /// Readies a report view model that the report host does not carry: sets the
    /// financial-year dates, picks a party and a commodity where none is chosen, gives any
    /// zero rate a figure, then runs its show, run or refresh command.
    /// </summary>
    private static async Task PrepareDedicatedReportAsync(object target)
    {
        var type = target.GetType();
        // Set only writes when the property exists, is writable and is exactly of the value's
        // type, so a report without these dates is left alone.
        Set(target, "FromDate", AppServices.FyStartDt);
        Set(target, "ToDate", AppServices.FyEndDt);
        await WaitIdleAsync(target);

        // The first party, where none is selected.
        if (Get(target, "SelectedParty") is null && Get(target, "Parties") is IEnumerable parties)
        {
            var first = parties.Cast<object?>().FirstOrDefault();
            if (first is not null) type.GetProperty("SelectedParty")?.SetValue(target, first);
        }
        var selectedCommodity = Get(target, "SelectedCommodity");
        // A selected packing material is replaced as well as a missing selection, so the report is
        // run on a commodity when the list holds one.
        if (selectedCommodity is null || selectedCommodity is Item { MaterialType: "Packing Material" })
        {
            if (Get(target, "Commodities") is IEnumerable commodities)
            {
                var all = commodities.OfType<Item>().ToList();
                // Falls back to the first item of any type when no commodity is listed.
                var item = all.FirstOrDefault(i => i.MaterialType == "Commodity") ?? all.FirstOrDefault();
                if (item is not null) type.GetProperty("SelectedCommodity")?.SetValue(target, item);
            }
        }
        // A zero rate is given a figure, so the report has amounts to show.
        if (Get(target, "Rate") is string rate && rate == "0") Set(target, "Rate", "12");
        if (Get(target, "RateCr") is string rateCr && rateCr == "0") Set(target, "RateCr", "12");
        if (Get(target, "RateDr") is string rateDr && rateDr == "0") Set(target, "RateDr", "12");
        await WaitIdleAsync(target);

        // The first of these commands the report has is run, as its own button runs it.
        foreach (var name in new[] { "ShowCommand", "RunCommand", "RefreshCommand" })
        {
            if (Get(target, name) is ICommand cmd)
            {
                // Async commands are awaited so the wait below starts after the command's work
                // rather than when it was queued.
                if (cmd is IAsyncRelayCommand asyncCmd) await asyncCmd.ExecuteAsync(null);
                else cmd.Execute(null);
                break;
            }
        }
        await WaitIdleAsync(target);
    }

    private static async Task WaitIdleAsync(object target)
    {
        // A target without a bool IsBusy property returns at once, so this is a no-op for screens
        // that do not report busy state.
        var busy = target?.GetType().GetProperty("IsBusy");
        if (target is null || busy?.PropertyType != typeof(bool)) return;
        for (int i = 0; i < 300 && (bool)busy.GetValue(target)!; i++)
            await Task.Delay(100);
    }

    /// <summary>Exposes the open group by opening its expander, the way a click on its header does.</summary>
    private void ExpandActiveGroup()
    {
        Expander? active = null;
        foreach (var exp in FindVisualChildren<Expander>(window.SideNavRoot))
        {
            // The active group is marked by a Tag of boolean true; the last such expander found
            // wins.
            if (exp.Tag is true) active = exp;
        }
        // With no active group marked, the side nav is left exactly as it is.
        if (active is null) return;
        foreach (var exp in FindVisualChildren<Expander>(window.SideNavRoot))
            if (!ReferenceEquals(exp, active)) exp.IsExpanded = false;
        active.IsExpanded = true;
    }

    /// <summary>Exposes the named group by opening its expander, the way a click on its header does.</summary>
    private void ExpandGroup(string header)
    {
        foreach (var exp in FindVisualChildren<Expander>(window.SideNavRoot))
            exp.IsExpanded = exp.Header as string == header;
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) yield break;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Matches are yielded before their descendants are searched, so a nested match of the
            // same type is also returned.
            if (child is T match) yield return match;
            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }

    private static RenderTargetBitmap Render(FrameworkElement root, Brush? background, IReadOnlyList<FrameworkElement> popups)
    {
        // Rounded up and held at least 1, since a RenderTargetBitmap cannot be zero-sized; a
        // 1280.4-wide root gives a 1281-pixel image.
        int w = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
        int h = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
        var group = new DrawingVisual();
        using (var dc = group.RenderOpen())
        {
            // The background fill comes first so transparent parts of the content show the
            // window's own colour, or white when it has none.
            dc.DrawRectangle(background ?? Brushes.White, null, new Rect(0, 0, w, h));
            dc.DrawRectangle(BrushOf(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            foreach (var popup in popups)
            {
                var at = OffsetOf(popup, root);
                dc.DrawRectangle(BrushOf(popup), null, new Rect(at.X, at.Y, popup.ActualWidth, popup.ActualHeight));
            }
        }
        // 96 dpi makes one device-independent unit one pixel, so the image matches the window size
        // in DIPs whatever the screen scaling.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(group);
        // Frozen so the encoder can use the bitmap without any further thread affinity.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// No stretching and top-left alignment keep each visual at its own size and position in the
    /// drawn rectangle.
    /// </summary>
    private static VisualBrush BrushOf(Visual v) => new(v) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };

    /// <summary>The position of a popup's content floating over <paramref name="root"/>, in root-local device-independent units.</summary>
    private static Point OffsetOf(FrameworkElement popupContent, FrameworkElement root)
    {
        try
        {
            var p = popupContent.PointToScreen(new Point(0, 0));
            var r = root.PointToScreen(new Point(0, 0));
            var device = new Vector(p.X - r.X, p.Y - r.Y);
            // PointToScreen is in device pixels; the render surface is in device-independent units.
            var m = PresentationSource.FromVisual(root)?.CompositionTarget;
            if (m is not null) device = m.TransformFromDevice.Transform(device);
            return new Point(device.X, device.Y);
        }
        catch
        {
            // Any failure places the popup at the top-left corner rather than losing the capture.
            return new Point(0, 0);
        }
    }

    private void Save(string name, BitmapSource bmp, string? note = null)
    {
        // The sequence prefix keeps the files sorted in run order; it is two digits up to 99, then
        // widens.
        var file = $"{seq:00}-{name}.png";
        var path = Path.Combine(opt.OutDir, file);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var fs = File.Create(path))
            encoder.Save(fs);

        // Stray dialogs closed during this step are attached to its row and cleared, so each is
        // reported once.
        var covered = TakeDismissed();
        rows.Add(new ManifestRow(seq, name, file, "ok", Join(note, covered)));
        Log($"ok      {file}" + (covered is null ? "" : $"  [{covered}]"));
        // seq advances for ok, skipped and failed rows alike, so file numbers match manifest order
        // even where no image was written.
        seq++;
    }

    private void Skip(string name, string why)
    {
        rows.Add(new ManifestRow(seq, name, null, "skipped", why));
        Log($"skipped {name}: {why}");
        seq++;
    }

    /// <summary>The note for a screen that the current edition locks.</summary>
    private static string LockedNote(string key) => $"locked in the {Editions.Current} edition";

    private void Fail(string name, Exception ex)
    {
        // A failed row also takes the auto-closed dialogs, since a closed message box is often
        // what explains the failure.
        rows.Add(new ManifestRow(seq, name, null, "failed", Join(ex.GetBaseException().Message, TakeDismissed())));
        Log($"FAILED  {name}: {ex}");
        seq++;
    }

    /// <summary>
    /// Either side may be null; both null gives null, which leaves the manifest note empty.
    /// </summary>
    private static string? Join(string? a, string? b) => a is null ? b : b is null ? a : $"{a}; {b}";

    /// <summary>The dialogs the watch closed since the last capture, consumed by that capture.</summary>
    private string? TakeDismissed()
    {
        if (dismissed.Count == 0) return null;
        var text = "auto-closed: " + string.Join(" | ", dismissed);
        dismissed.Clear();
        return text;
    }

    private void Log(string line) => this.log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {line}");

    private void WriteManifest()
    {
        try
        {
            dialogWatch?.Stop();
            // Created again here because a failure before RunCoreAsync made the folder would
            // otherwise lose the manifest.
            Directory.CreateDirectory(opt.OutDir);
            var manifest = new
            {
                CapturedAt = DateTime.Now,
                Company = AppServices.CompanyName,
                FinancialYear = AppServices.FyLabel,
                Edition = Editions.Current.ToString(),
                Width = opt.Width,
                Height = opt.Height,
                Rows = rows
            };
            File.WriteAllText(Path.Combine(opt.OutDir, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(Path.Combine(opt.OutDir, "run.log"), this.log.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Keeps a stray message box or dialog off the screen during the run: every 300 ms a
    /// MessageBox is answered and any visible window that is neither the main window nor one
    /// this run created is closed; each is recorded for the next manifest line.
    /// </summary>
    private void StartDialogWatch()
    {
        // Send priority lets the timer tick ahead of queued work, so a message box is answered
        // even while the dispatcher is busy with a load.
        dialogWatch = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(300) };
        dialogWatch.Tick += (_, _) =>
        {
            try
            {
                DismissMessageBoxes();
                // ToList takes a copy because closing a window changes Application.Current.Windows
                // during the loop.
                foreach (var win in Application.Current.Windows.OfType<Window>().ToList())
                {
                    // Invisible windows are left alone, so hidden helper windows the app keeps are
                    // never closed.
                    if (ReferenceEquals(win, window) || expectedWindows.Contains(win) || !win.IsVisible) continue;
                    dismissed.Add($"window '{(string.IsNullOrEmpty(win.Title) ? win.GetType().Name : win.Title)}'");
                    win.Close();
                }
            }
            catch (Exception ex)
            {
                Log($"dialog watch: {ex.Message}");
            }
        };
        dialogWatch.Start();
    }

    private const int IDOK = 1, IDCANCEL = 2, IDYES = 6, IDNO = 7;
    private const uint WM_COMMAND = 0x0111;

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

    private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Answers every visible MessageBox on the UI thread (a MessageBox is user32 #32770; it
    /// pumps messages, so it appears and this runs while a screen is loading)
    /// with Cancel, else No, else OK, else Yes, and records its caption and button.
    /// </summary>
    private void DismissMessageBoxes()
    {
        // Only windows of the UI thread are enumerated, which is where WPF's MessageBox creates
        // its dialog.
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            var cls = new StringBuilder(64);
            GetClassName(hwnd, cls, cls.Capacity);
            if (cls.ToString() != "#32770") return true;
            // Cancel is tried first so a question is declined rather than confirmed where the box
            // allows it; Yes is used only when no other button exists.
            foreach (var id in new[] { IDCANCEL, IDNO, IDOK, IDYES })
            {
                if (GetDlgItem(hwnd, id) == IntPtr.Zero) continue;
                var caption = new StringBuilder(256);
                GetWindowText(hwnd, caption, caption.Capacity);
                dismissed.Add($"message box '{caption}' ({ButtonName(id)})");
                // Posted rather than sent, so the box closes through its own message loop and the
                // callback is not re-entered from inside it.
                PostMessage(hwnd, WM_COMMAND, id, IntPtr.Zero);
                break;
            }
            // Returning true keeps the enumeration going, so several boxes open at once are all
            // answered in one tick.
            return true;
        }, IntPtr.Zero);
    }

    private static string ButtonName(int id) => id switch
    {
        IDNO => "No",
        IDYES => "Yes",
        IDOK => "OK",
        IDCANCEL => "Cancel",
        _ => id.ToString()
    };

    // Reflection helpers for report view models that the report host does not carry.
    private static void Set<T>(object o, string prop, T value)
    {
        // The type must match exactly; passing a value of a derived or convertible type is
        // silently ignored.
        if (o.GetType().GetProperty(prop) is { CanWrite: true } p && p.PropertyType == typeof(T))
            p.SetValue(o, value);
    }

    /// <summary>
    /// A missing property reads as null, the same as a property whose value is null.
    /// </summary>
    private static object? Get(object o, string prop) => o.GetType().GetProperty(prop)?.GetValue(o);

    private sealed record ManifestRow(int Seq, string Name, string? File, string Status, string? Note);
}
