using System.Collections.ObjectModel;
using System.Windows;

using BrineZo.Data;
using BrineZo.Ui.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One ledger or commodity a little company has that this book does not,
/// with its own Pick and whether it is there already (and so cannot be
/// copied again).
/// </summary>
public partial class ImportRow : ObservableObject
{
    public ImportMaster Master { get; init; } = null!;

    [ObservableProperty]
    private bool pick;

    /// <summary>
    /// A name this book already has cannot be brought across a second
    /// time, so its box is switched off rather than letting the user
    /// tick something that could do nothing.
    /// </summary>
    public bool CanPick => !Master.AlreadyHere;

    public string KindText => Master.KindText;

    public string Name => Master.Name;

    public string FiledUnder => Master.FiledUnder;

    public string Detail => Master.Detail;

    public string Status => Master.Status;
}

/// <summary>
/// Import Ledgers / Commodities: bring the masters a little company
/// built its entries on into THIS book - names and details only, never a
/// balance, a stock figure or an entry.
/// </summary>
public partial class ImportMastersViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ImportMastersViewModel(MainViewModel main)
    {
        _main = main;
    }

    public string Title => "Import Ledgers / Commodities";

    /// <summary>
    /// Every other company's every accounting-year book on this PC. The
    /// CURRENT book is left out of the list (comparing a book with itself
    /// answers nothing) while this company's OTHER years stay in: a newer
    /// book does not have every name an older one recorded, and that is
    /// exactly what fetching from a sibling is for.
    /// </summary>
    public ObservableCollection<SourceBook> Sources { get; } = new();

    public ObservableCollection<ImportRow> Rows { get; } = new();

    [ObservableProperty]
    private SourceBook? selectedSource;

    // What to fetch at all.
    [ObservableProperty]
    private bool showLedgers = true;

    [ObservableProperty]
    private bool showCommodities = true;

    /// <summary>
    /// A name this book already has is shown with "Already here" and its
    /// box turned off; this strips it out of the list altogether, which
    /// is what most of a long list wants - on a fresh company almost
    /// every name is there already.
    /// </summary>
    [ObservableProperty]
    private bool hideAlreadyHere = true;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string note = "";

    [ObservableProperty]
    private string summary = "";

    private List<ImportMaster> all = new();

    // Counts each read of a source book, so only the latest one fills the rows.
    private int loadVersion;

    /// <summary>
    /// Load the books to import from and the first one's masters.
    /// </summary>
    public async Task InitializeAsync()
    {
        LoadSources();

        if (Sources.Count == 0)
        {
            Note = "There is no other company on this PC to import from. "
                 + "Create or restore the other company first (Company → Select Company → New).";
            return;
        }

        SelectedSource = Sources[0];
        await LoadMastersAsync();
    }

    /// <summary>
    /// The current company's own book is the one left out, by full path,
    /// which stops a book being compared with itself. Every other file is
    /// listed, other companies before this one's own years, then by
    /// company number and a later year before its earlier one.
    /// </summary>
    private void LoadSources()
    {
        // Sources is cleared and refilled in place rather than replaced, because the property is
        // get-only and the view stays bound to this one collection.
        Sources.Clear();

        // The current book is matched by full path, case ignored, so it never turns up in its own
        // list, while this company's other years still do.
        var current = AppServices.DbPath;
        var mine = _main.CurrentCompanyNumber ?? "";
        var found = new List<SourceBook>();

        foreach (var company in CompanyCatalog.LoadAll())
        {
            foreach (var (startYear, period, path) in CompanyCatalog.FinancialYearDbs(company.Number))
            {
                if (string.Equals(path, current, StringComparison.OrdinalIgnoreCase))
                    continue;

                found.Add(new SourceBook(company.Number, company.Name, startYear, period, path));
            }
        }

        // The key is 0 for another company and 1 for this one, so other companies sort first;
        // within each, company number ascends and the later start year comes first.
        foreach (var book in found
                     .OrderBy(r => string.Equals(r.Number, mine, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                     .ThenBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
                     .ThenByDescending(r => r.StartYear))
            Sources.Add(book);
    }

    /// <summary>
    /// A window that says what is happening while this one is busy, owned
    /// by the main window once that is loaded and centred on the screen
    /// otherwise.
    /// </summary>
    private static LoadingWindow Wait(string message, string detail)
    {
        var loading = new LoadingWindow(message, detail);
        var main = Application.Current?.MainWindow;
        if (main is not null && main.IsLoaded)
            loading.Owner = main;
        else
            loading.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        loading.Show();
        return loading;
    }

    /// <summary>
    /// The load is fired and not awaited, because a property-change hook cannot await.
    /// LoadMastersAsync catches its own errors and reports them itself.
    /// </summary>
    partial void OnSelectedSourceChanged(SourceBook? value) => _ = LoadMastersAsync();

    partial void OnShowLedgersChanged(bool value) => Refill();

    partial void OnShowCommoditiesChanged(bool value) => Refill();

    partial void OnHideAlreadyHereChanged(bool value) => Refill();

    /// <summary>
    /// Read SelectedSource's book and list every master it has that this
    /// one does not. Runs again whenever the picked source changes.
    /// </summary>
    private async Task LoadMastersAsync()
    {
        var version = ++loadVersion;

        // With no source picked, the list is emptied so rows from an earlier book do not linger.
        if (SelectedSource is null)
        {
            IsBusy = false;
            all = new List<ImportMaster>();
            Refill();
            return;
        }

        IsBusy = true;
        var path = SelectedSource.DbPath;
        string? trouble = null;
        try
        {
            // The read runs off the UI thread. Refill comes after the await, back on the caller's
            // context, because Rows is bound to the view.
            var masters = await Task.Run(() =>
                AppServices.MasterImport.ListAsync(AppServices.SourceBookFor(path)));
            if (version != loadVersion) return;
            all = masters;
            Refill();
        }
        catch (Exception exception)
        {
            if (version != loadVersion) return;
            // On failure the list and rows are emptied before the message, so nothing from a book
            // that could not be read is left to tick.
            all = new List<ImportMaster>();
            Refill();
            trouble = exception.Message;
        }
        finally
        {
            if (version == loadVersion) IsBusy = false;
        }

        // The warning is shown only after the finally, so IsBusy is already false while it is on
        // screen.
        if (trouble is not null)
        {
            MessageBox.Show("That company's book could not be read:\n\n" + trouble,
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Re-fill the rows from the full list and the two switches. Keeping
    /// the full list means turning a switch back on does not mean asking
    /// the other company's book for everything again.
    /// </summary>
    private void Refill()
    {
        // Rows are rebuilt from scratch, so every tick is lost whenever a switch changes or the
        // source is reloaded.
        Rows.Clear();

        foreach (var master in all)
        {
            if (master.Kind == MasterImportKind.Ledger && !ShowLedgers) continue;
            if (master.Kind == MasterImportKind.Commodity && !ShowCommodities) continue;
            if (HideAlreadyHere && master.AlreadyHere) continue;

            var row = new ImportRow { Master = master };
            // Each new row tells the summary when its tick changes. The old rows are only dropped
            // by Clear, so they need no unhooking.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ImportRow.Pick)) ShowSummary();
            };
            Rows.Add(row);
        }

        Describe();
        ShowSummary();
    }

    /// <summary>
    /// What the picked book has that this one does not, counted over the
    /// whole list rather than over what the switches let through.
    /// </summary>
    private void Describe()
    {
        if (SelectedSource is null) return;

        // These counts ignore the switches. For example, with ledgers hidden, the note still gives
        // the number of new ledgers.
        var fresh = all.Count(m => m.Kind == MasterImportKind.Ledger && !m.AlreadyHere);
        var freshCommodities = all.Count(m => m.Kind == MasterImportKind.Commodity && !m.AlreadyHere);
        var already = all.Count(m => m.AlreadyHere);

        Note = $"{SelectedSource.CompanyName} has {fresh} ledger(s) and {freshCommodities} commodity(ies) this book "
             + $"does not have"
             + (already > 0 ? $"; {already} name(s) are already here and are left untouched" : "")
             + ". Only names and details come across - no balance, no stock, no entry.";
    }

    /// <summary>
    /// How many rows are ticked, and of what.
    /// </summary>
    private void ShowSummary()
    {
        var ticked = Rows.Where(r => r.Pick).ToList();

        Summary = ticked.Count == 0
            ? "Tick the names to bring over (Space ticks the row the cursor is on, Ctrl+A ticks all)."
            : $"{ticked.Count(r => r.Master.Kind == MasterImportKind.Ledger)} ledger(s) and "
              + $"{ticked.Count(r => r.Master.Kind == MasterImportKind.Commodity)} commodity(ies) ticked.";
    }

    [RelayCommand]
    private void TickAll()
    {
        // Rows whose name is already here are skipped, so TickAll never ticks a box the view has
        // turned off.
        foreach (var row in Rows)
            if (row.CanPick) row.Pick = true;
    }

    [RelayCommand]
    private void ClearTicks()
    {
        foreach (var row in Rows)
            row.Pick = false;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (IsBusy || SelectedSource is null) return;

        // CanPick is checked again in case a Pick was set on a row that cannot be imported.
        var picks = Rows.Where(r => r.Pick && r.CanPick).Select(r => r.Master).ToList();

        if (picks.Count == 0)
        {
            MessageBox.Show("Tick at least one ledger or commodity to bring over.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var ledgers = picks.Count(p => p.Kind == MasterImportKind.Ledger);
        var commodities = picks.Count(p => p.Kind == MasterImportKind.Commodity);

        var confirm = MessageBox.Show(
            $"Bring {ledgers} ledger(s) and {commodities} commodity(ies) from \"{SelectedSource.CompanyName}\" "
            + $"({SelectedSource.Period}) into this book?\n\n"
            + "Names and details only - no opening balance, no stock and no entry comes with them. "
            + "A name this book already has is left exactly as it is.\n\n"
            + "A backup is taken first.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        var path = SelectedSource.DbPath;

        var wait = Wait("Importing from " + SelectedSource.CompanyName + "…",
            "Taking a backup first…");

        MasterImportResult? result = null;
        string? trouble = null;
        try
        {
            // A backup is tried only when a current company number is known. Without one, the
            // import goes ahead with no backup and no question.
            if (_main.CurrentCompanyNumber is { } number)
            {
                var backup = await BackupRunner.NowAsync(number, "beforeimport");
                if (!backup.Took)
                {
                    // The wait window is hidden so the question is not covered. It is shown again
                    // only if the user goes on.
                    wait.Hide();

                    var cont = MessageBox.Show(
                        "A backup could NOT be taken:\n\n" + backup.Message + "\n\nImport anyway?",
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No);
                    // This return still runs the finally, which closes the wait window and clears
                    // IsBusy.
                    if (cont != MessageBoxResult.Yes) return;

                    wait.Show();
                }
            }

            wait.Say("Bringing the names over…");
            wait.Report(0, picks.Count, "starting…");

            // Progress is reported from the worker thread through the callback, so
            // LoadingWindow.Report is relied on to cope with a caller off the UI thread.
            result = await Task.Run(() =>
                AppServices.MasterImport.ImportAsync(
                    AppServices.SourceBookFor(path),
                    picks,
                    step => wait.Report(step.Done, step.Total, step.KindText + ": " + step.Name)));
        }
        catch (Exception exception)
        {
            trouble = exception.Message;
        }
        finally
        {
            wait.Close();
            IsBusy = false;
        }

        if (trouble is not null)
        {
            MessageBox.Show(trouble, "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result is null) return;

        _main.StatusText = result.Summary;

        // The list is reloaded so that names just brought over now show as already here or drop
        // out of the list.
        await LoadMastersAsync();

        var report = result.Summary;
        // Groups and units may repeat, one per master that needed them, so Distinct lists each
        // only once.
        if (result.GroupsCreated.Count > 0)
            report += "\n\nAccount groups added: " + string.Join(", ", result.GroupsCreated.Distinct()) + ".";
        if (result.UnitsCreated.Count > 0)
            report += "\nUnits added: " + string.Join(", ", result.UnitsCreated.Distinct()) + ".";
        if (result.Problems.Count > 0)
            report += "\n\nCould not be brought over:\n- " + string.Join("\n- ", result.Problems);

        MessageBox.Show(report, Title, MessageBoxButton.OK,
            result.Problems.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Close()
    {
        _main.GoBack();
    }
}
