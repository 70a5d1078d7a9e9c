/*
 * Runs a TDS report screen in either sale or purchase mode, fixed when it is built. ShowAsync
 * fetches party rows and six totals for the chosen head and date range into _allRows. BuildDisplay
 * then filters and sorts those rows into Rows and resets the total strings. BuildReport turns the
 * visible or ticked rows into the model used by every email, WhatsApp, print, PDF and Excel
 * action. Sale mode can also regenerate TDS-on-Sale journal postings and then reloads the report.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// TDS Statement report — parties with TDS made deductible (sale side) or
/// deposited (purchase side, by expense head).
/// </summary>
public partial class TdsStatementViewModel : ObservableObject, IColumnFilterSource
{
    /// <summary>
    /// Used only for the status bar text and for GoBack when closing.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Set once; it picks the server query flag, the titles and the status wording.
    /// </summary>
    private readonly bool _saleMode;

    /// <summary>
    /// The head flags are read through Head in this order: Interest, Labour, Freight, Others, else
    /// Commission. With HeadCommission and HeadLabour both true, Head is "Labour"; with every flag
    /// false it is still "Commission".
    /// </summary>
    [ObservableProperty] private bool headCommission;
    [ObservableProperty] private bool headInterest;
    [ObservableProperty] private bool headLabour;
    [ObservableProperty] private bool headFreight;
    [ObservableProperty] private bool headOthers;
    /// <summary>
    /// Only the date part reaches the server, since both dates pass through DateOnly.FromDateTime.
    /// </summary>
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    /// <summary>
    /// OpenDetailAsync reads this; with nothing selected it does nothing.
    /// </summary>
    [ObservableProperty] private BrineZo.Data.ReportService.TdsStmtRow? selectedRow;
    /// <summary>
    /// Replaced on each load by the rate text the server returns.
    /// </summary>
    [ObservableProperty] private string rateLabel = "TDS %";
    /// <summary>
    /// The six total strings are set only by BuildDisplay. BuildReport reuses them when no rows are
    /// ticked.
    /// </summary>
    [ObservableProperty] private string prevAmountTotal = "0.00";
    [ObservableProperty] private string prevTdsTotal = "0.00";
    [ObservableProperty] private string curAmountTotal = "0.00";
    [ObservableProperty] private string curTdsTotal = "0.00";
    [ObservableProperty] private string depAmountTotal = "0.00";
    [ObservableProperty] private string depTdsTotal = "0.00";
    /// <summary>
    /// Guards ShowAsync against re-entry. While a load runs, a second request is dropped, not
    /// queued.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    public TdsStatementViewModel(MainViewModel main, bool saleMode = false)
    {
        _main = main;
        _saleMode = saleMode;
        // Head already falls back to Commission, so this only makes the default visible in the UI.
        HeadCommission = true;
        // The range defaults to the financial year held by AppServices.
        FromDate = AppServices.FyStartDt;
        ToDate = AppServices.FyEndDt;
    }

    public bool IsSaleMode => _saleMode;
    public bool IsPurchaseMode => !_saleMode;
    public string Title => _saleMode ? "TDS on Sales" : "TDS Statement";

    public ObservableCollection<BrineZo.Data.ReportService.TdsStmtRow> Rows { get; } = new();

    /// <summary>The single expense head for the Purchase TDS Statement report.</summary>
    private string Head =>
        HeadInterest ? "Interest"
        : HeadLabour ? "Labour"
        : HeadFreight ? "Freight"
        : HeadOthers ? "Others"
        : "Commission";

    /// <summary>
    /// Unfiltered server result. Rows, filter value lists and filtered totals are all derived from
    /// it.
    /// </summary>
    private List<BrineZo.Data.ReportService.TdsStmtRow> _allRows = new();
    /// <summary>
    /// Server-side sums. They are shown whenever no column filter is active, even if the rows are
    /// sorted.
    /// </summary>
    private (decimal prevAmt, decimal prevTds, decimal curAmt, decimal curTds, decimal depAmt, decimal depTds)
        _serverTotals;

    /// <summary>
    /// Only the "Party" key is registered, so filtering and sorting both work on the party name
    /// alone.
    /// </summary>
    private readonly ColumnFilterSet<BrineZo.Data.ReportService.TdsStmtRow> filters = new(
        new Dictionary<string, ColumnFilterSet<BrineZo.Data.ReportService.TdsStmtRow>.Column>
        {
            ["Party"] = new("Party Name", r => r.Party, r => r.Party),
        });

    /// <summary>Show it for the current head and date range.</summary>
    public Task InitializeAsync() => ShowAsync();

    [RelayCommand]
    private async Task ShowAsync()
    {
        // A reload started by PostSaleAsync while a load is running is skipped here without
        // notice.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await AppServices.Reports.TdsStatementDetailAsync(
                _saleMode, Head, DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));
            // Copied into a list so that later filtering and summing do not touch the server
            // result object.
            _allRows = r.Rows.ToList();
            _serverTotals = (r.PrevAmount, r.PrevTds, r.CurAmount, r.CurTds, r.DepAmount, r.DepTds);
            RateLabel = r.RatePct;
            // Runs before the status message so that the count reflects the filtered rows.
            BuildDisplay();
            _main.StatusText = _saleMode
                ? $"TDS on Sales: {Rows.Count} party(ies)"
                : $"TDS Statement (Purchase · {Head}): {Rows.Count} party(ies)";
        }
        catch (Exception ex)
        {
            // On failure the previous rows and totals stay on screen unchanged.
            System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task OpenDetailAsync()
    {
        // Captured before the await, so a selection change during the fetch cannot swap the party
        // shown in the dialog.
        var sel = SelectedRow;
        if (sel is null) return;
        try
        {
            var d = await AppServices.Reports.TdsPartyDetailAsync(
                _saleMode, Head, sel.PartyId,
                DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));
            // Modal dialog owned by the main window. The detail query uses the same head and range
            // as the grid.
            var dlg = new TdsDetailDialog(sel.Party, _saleMode, FromDate, ToDate, d.Rows)
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>TDS on Sale → one line per qualifying bill (Dr party / Cr TDS on Sale A/c).</summary>
    [RelayCommand]
    private Task PostSaleBillByBill() => PostSaleAsync(false);

    /// <summary>TDS on Sale → one posting per month (all qualifying bills of a month in one entry).</summary>
    [RelayCommand]
    private Task PostSaleMonthWise() => PostSaleAsync(true);

    /// <summary>
    /// Shared body of both posting commands. monthWise picks one entry per month instead of one per
    /// bill.
    /// </summary>
    private async Task PostSaleAsync(bool monthWise)
    {
        var mode = monthWise ? "month-wise (one entry per month)" : "bill by bill (one entry per qualifying bill)";
        // Any answer other than Yes returns at once, without posting or reloading.
        if (System.Windows.MessageBox.Show(
                "Post TDS-on-Sale " + mode + " into the Journal Book (date-wise)?\n\n" +
                "For each party, once its running total crosses the limit, every bill from " +
                "there on bears TDS (Dr party / Cr TDS on Sale A/c) added to that date's Journal Book. " +
                "This replaces the earlier auto TDS-on-Sale lines; your manual Journal Book entries are kept.",
                "TDS on Sale", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            // Only ToDate is passed; the returned count becomes the status message.
            var n = await AppServices.Documents.RegenerateTdsOnSaleAsync(
                DateOnly.FromDateTime(ToDate), monthWise);
            // For n = 1 this reads "1 entry"; for 0 or 3 it reads "0 entries" or "3 entries".
            _main.StatusText = $"TDS on Sale posted - {n} entr{(n == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        // The reload runs after a failed posting too, so the grid reflects whatever the store now
        // holds.
        await ShowAsync();
    }

    // ---- Column filters + sort -------------------------------------------

    public bool KnowsColumn(string key) => filters.Knows(key);
    /// <summary>
    /// These members answer the view's column funnel through the shared filter set.
    /// </summary>
    public bool IsColumnFiltered(string key) => filters.IsOn(key);
    public IReadOnlyCollection<string> ChosenValues(string key) => filters.Chosen(key);
    /// <summary>
    /// Choices come from all loaded rows, not the filtered ones, so values hidden by a filter can
    /// still be picked.
    /// </summary>
    public IReadOnlyList<string> ValuesFor(string key) => filters.Values(_allRows, key);
    /// <summary>
    /// The funnel for this grid always offers sorting.
    /// </summary>
    public bool CanSortFromFunnel => true;

    [ObservableProperty] private bool hasColumnFilters;
    [ObservableProperty] private string filterNote = "";

    public void SetColumnFilter(string key, IReadOnlyList<string> values)
    {
        // A false result means nothing changed, so the grid is not rebuilt.
        if (!filters.Set(key, values)) return;
        BuildDisplay();
    }

    public void SortColumn(string key, bool ascending)
    {
        // Same no-change short cut as for filters.
        if (!filters.Sort(key, ascending)) return;
        BuildDisplay();
    }

    [RelayCommand] private void ClearColumnFilters()
    {
        // Same no-change short cut as for filters.
        if (!filters.Clear()) return;
        BuildDisplay();
    }

    // ---- Row ticking (exported rows only; totals adjust like the Excel SUM) ----

    private List<BrineZo.Data.ReportService.TdsStmtRow> ticked = new();
    /// <summary>
    /// HasTicks and TickNote are kept in step with the ticked list by SetTicked.
    /// </summary>
    [ObservableProperty] private bool hasTicks;
    [ObservableProperty] private string tickNote = "";

    /// <summary>Asks the view to clear all ticks.</summary>
    public event Action? ClearTicksRequested;

    /// <summary>
    /// The view reports the ticked rows here; the list is copied. An empty list clears the note.
    /// </summary>
    public void SetTicked(IReadOnlyList<BrineZo.Data.ReportService.TdsStmtRow> rows)
    {
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        // The note sums current amount, current TDS and depositable TDS over the ticked rows only.
        TickNote = !HasTicks ? "" : TickMath.Note(ticked.Count,
            ("Current Amount", ticked.Sum(r => r.CurAmount).ToString("N2")),
            ("Current TDS", ticked.Sum(r => r.CurTds).ToString("N2")),
            ("Depositable TDS", ticked.Sum(r => r.DepTds).ToString("N2")));
    }

    [RelayCommand] private void ClearTicks()
    {
        // Only raises the event. The ticked list changes only when the view reports back through
        // SetTicked.
        ClearTicksRequested?.Invoke();
    }

    private void BuildDisplay()
    {
        // Ticks are dropped first because they point at rows of the grid being replaced.
        ClearTicksRequested?.Invoke(); // ticks refer to the previous view
        // Filtering runs before ordering, and the result is materialised so it can be counted and
        // summed.
        var shown = filters.Order(filters.Apply(_allRows).ToList());
        Rows.Clear();
        foreach (var r in shown) Rows.Add(r);
        HasColumnFilters = filters.Any;
        // The note is built from the shown count and the loaded count.
        FilterNote = filters.Note(shown.Count, _allRows.Count);

        // Totals follow the filtered rows (the server-side sums for the all-rows view),
        // matching the Excel SUM convention exported underneath.
        var t = filters.AnyFilter
            ? (shown.Sum(r => r.PrevAmount), shown.Sum(r => r.PrevTds),
                shown.Sum(r => r.CurAmount), shown.Sum(r => r.CurTds),
                shown.Sum(r => r.DepAmount), shown.Sum(r => r.DepTds))
            : _serverTotals;
        // Item1 to Item6 follow the tuple order: previous, current, then depositable, each as
        // amount then TDS. If a filter leaves two rows with Current TDS of 100 and 50, CurTdsTotal
        // becomes "150.00".
        PrevAmountTotal = t.Item1.ToString("N2");
        PrevTdsTotal = t.Item2.ToString("N2");
        CurAmountTotal = t.Item3.ToString("N2");
        CurTdsTotal = t.Item4.ToString("N2");
        DepAmountTotal = t.Item5.ToString("N2");
        DepTdsTotal = t.Item6.ToString("N2");
    }

    /// <summary>The visible (or ticked) grid rows as a report model with totals for export.</summary>
    private ReportResult BuildReport()
    {
        // The subtitle carries the date range, plus the filter and tick notes when they are not
        // empty.
        var result = new ReportResult
        {
            Title = _saleMode ? "TDS on Sales" : "TDS Statement - Purchase (" + Head + ")",
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}"
                     + (FilterNote.Length > 0 ? "   ·   " + FilterNote : "")
                     + (HasTicks ? "   ·   " + TickNote : ""),
            Columns =
            [
                new BrineZo.Data.ReportColumn("party", "Party Name", false, false, 2, 0, 0, false, false),
                new BrineZo.Data.ReportColumn("prop", "Proprietor"),
                new BrineZo.Data.ReportColumn("pan", "PAN No"),
                new BrineZo.Data.ReportColumn("city", "City"),
                new BrineZo.Data.ReportColumn("pa", "Prev Amount", true),
                new BrineZo.Data.ReportColumn("pt", "Prev TDS", true),
                new BrineZo.Data.ReportColumn("ca", "Current Amount", true),
                new BrineZo.Data.ReportColumn("ct", "Current TDS", true),
                new BrineZo.Data.ReportColumn("da", "Depositable Amount", true),
                new BrineZo.Data.ReportColumn("dt", "Depositable TDS", true),
            ],
        };
        // Ticked rows win over the visible grid, so the export holds exactly what the user ticked.
        var src = HasTicks ? ticked : Rows.ToList();
        foreach (var r in src)
        {
            result.Rows.Add(new Dictionary<string, string>
            {
                ["party"] = r.Party,
                ["prop"] = r.Proprietor,
                ["pan"] = r.Pan,
                ["city"] = r.City,
                ["pa"] = r.PrevAmount.ToString("N2"),
                ["pt"] = r.PrevTds.ToString("N2"),
                ["ca"] = r.CurAmount.ToString("N2"),
                ["ct"] = r.CurTds.ToString("N2"),
                ["da"] = r.DepAmount.ToString("N2"),
                ["dt"] = r.DepTds.ToString("N2"),
            });
        }
        // With ticks, totals are summed from the ticked rows; without ticks, the on-screen total
        // strings are reused as they are.
        result.Totals["party"] = HasTicks ? $"Ticked ({ticked.Count})" : "Total";
        result.Totals["pa"] = HasTicks ? src.Sum(r => r.PrevAmount).ToString("N2") : PrevAmountTotal;
        result.Totals["pt"] = HasTicks ? src.Sum(r => r.PrevTds).ToString("N2") : PrevTdsTotal;
        result.Totals["ca"] = HasTicks ? src.Sum(r => r.CurAmount).ToString("N2") : CurAmountTotal;
        result.Totals["ct"] = HasTicks ? src.Sum(r => r.CurTds).ToString("N2") : CurTdsTotal;
        result.Totals["da"] = HasTicks ? src.Sum(r => r.DepAmount).ToString("N2") : DepAmountTotal;
        result.Totals["dt"] = HasTicks ? src.Sum(r => r.DepTds).ToString("N2") : DepTdsTotal;
        return result;
    }

    [RelayCommand]
    private void EmailReport()
    {
        var report = BuildReport();
        // Email and WhatsApp both send the same report model and title.
        ReportEmail.Compose(report.Title, report);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var report = BuildReport();
        await ReportWhatsApp.SendAsync(report.Title, report);
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // Cancelling the prompt returns null and leaves both dates and the grid unchanged.
        var range = ReportDatePrompt.AskRange(false);
        if (range is null) return;
        FromDate = range.Value.From;
        ToDate = range.Value.To;
        // The new range takes effect only through this reload.
        await ShowAsync();
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Nothing is printed for an empty grid, even if rows are ticked.
            if (Rows.Count == 0) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            // The status changes only when the printer call reports success.
            if (ReportPrinter.Print(model, model.Title)) _main.StatusText = "Sent to printer.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // An empty grid makes no PDF.
        if (Rows.Count == 0) return;
        try
        {
            // The saved file is opened, and its returned path is shown in the status bar.
            _main.StatusText = "PDF saved: " + await PdfExporter.ExportReportAsync(BuildReport(), open: true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            if (Rows.Count == 0) return;
            // Same flow as the PDF export, but it writes and opens an Excel file.
            _main.StatusText = "Exported: " + await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Close() => _main.GoBack();
}
