using System.Windows;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using Microsoft.Win32;

namespace BrineZo.Ui.ViewModels;

// Generic report driver. One instance per open report; the report key decides which filters / columns apply.
public partial class ReportHostViewModel : ObservableObject
{
    /// <summary>
    /// Only stores its inputs; no data is loaded until one of the Initialize methods is called.
    /// </summary>
    public ReportHostViewModel(MainViewModel main, string reportKey, string reportName)
    {
        mainVm = main;
        ReportKey = reportKey;
        ReportName = reportName;
    }

    /// <summary>
    /// Receives the status-bar text and every navigation call (drill to a document, open a ledger,
    /// go back).
    /// </summary>
    private MainViewModel mainVm;

    public string ReportKey { get; }
    public string ReportName { get; }
    public bool ReturningFromDrill { get; set; }

    public bool NeedsAccount => ReportKey == "ledger";
    public bool NeedsItem => ReportKey == "stockdet";
    public bool NeedsRate => ReportKey is "interest" or "interestdr";
    public bool NeedsNameFilter => ReportKey is "formm" or "forma" or "formmj" or "formaj" or "bardanabal";
    public bool NeedsFormJSelf => ReportKey is "formm" or "forma";
    /// <summary>
    /// Set by InitializeForGroupAsync before InitializeAsync runs. InitializeAsync uses it only to
    /// preselect a group in FilterGroups.
    /// </summary>
    private string? pendingGroupName;
    /// <summary>
    /// Set by InitializeForGroupNameFilterAsync. RunAsync passes it to PartyBalancesAsync as given,
    /// and only for "partybal".
    /// </summary>
    private string? groupNameFilter;
    public bool NeedsGroupFilter => ReportKey is "trial" or "partybal";
    public bool NeedsRowFilter => ReportKey == "partybal";
    public bool NeedsBillByBill => ReportKey is "gstr1" or "gstr2";
    public bool NeedsDocTypes => ReportKey is "gstr1" or "gstr2";
    public bool NeedsDetailed => ReportKey is "trading" or "drcrnote" or "inout" or "challanreg" or "ledger" or "grouptrial";
    public bool NeedsNoteSide => ReportKey == "drcrnote";
    public bool NeedsInOutSide => ReportKey == "inout";
    public bool NeedsChallanDetail => ReportKey == "challanreg";
    public bool IsGstr1Tally => ReportKey is "gstr1tally" or "gstr2tally";
    /// <summary>
    /// Chooses the inward (purchase) side for the GSTR exports and the section drill-down, so the
    /// same commands serve both the gstr1tally and gstr2tally screens.
    /// </summary>
    bool GstrInward => ReportKey == "gstr2tally";
    public bool IsGstr2bRecon => ReportKey == "gstr2brecon";
    public bool IsPairedSides => ReportKey is "trial" or "trading" or "daybook" or "cashbook";
    public bool NeedsTradingDetailed => ReportKey is "trading" or "ledger" or "grouptrial";
    public bool NeedsRecalc => ReportKey is "tds" or "tdssale";
    public bool NeedsDheriMode => ReportKey == "pending";
    public bool NeedsBardanaGroup => ReportKey == "bardanabal";
    public bool IsFreightBilty => ReportKey is "freight" or "dispatch";
    public bool IsDispatch => ReportKey == "dispatch";
    public bool NeedsPrintBilty => ReportKey == "freight";
    // The Name dropdown serves the market-fee / HRDF I-Forms AND dispatch register / bilty print.
    public bool ShowPartyFilter => NeedsNameFilter || IsFreightBilty || IsStatutoryFeeForm;
    /// <summary>
    /// Only these two keys load the remembered receipt lines after each run (see the end of
    /// RunAsync).
    /// </summary>
    public bool IsStatutoryFeeForm => ReportKey is "forml1" or "forme";
    private bool IsFormE => ReportKey == "forme";
    /// <summary>
    /// The levy code used to fetch payments: "forme" gives "HRDF", and "forml1" (or any other key)
    /// gives "MARKET_FEE".
    /// </summary>
    private string LevyChargeCode => IsFormE ? "HRDF" : "MARKET_FEE";
    public string FeesDetailTitle => IsFormE ? "HRDF Fees Detail" : "Market Fees Detail";

    public bool NeedsTransferProfit => ReportKey == "trading";
    public bool NeedsValuationMethod => ReportKey == "closingstock";
    public StockValuationOption[] ValuationMethods { get; } = StockValuationMethods.All;

    /// <summary>
    /// Fetches payments of this report's levy between the two dates on screen. It goes through
    /// Reports, so the current series filter applies.
    /// </summary>
    public Task<List<BrineZo.Data.MarketFeePayment>> GetFeePaymentsAsync()
        => Reports.GetLevyPaymentsAsync(LevyChargeCode, DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));

    /// <summary>
    /// Replaced as a whole, never merged, both when it is read from settings and when
    /// SetReceiptDetailsAsync saves a new pick.
    /// </summary>
    private HashSet<long> usedFeeDocIds = new();
    /// <summary>
    /// Stays empty until LoadGstr2b reads a file. The recon run then uses whatever list was loaded
    /// last.
    /// </summary>
    private IReadOnlyList<Gstr2bInvoice> gstr2bInvoices = Array.Empty<Gstr2bInvoice>();
    /// <summary>
    /// Set only by InitializeForMultiYearLedgerAsync. While it is null, RunAsync passes an empty
    /// name.
    /// </summary>
    private string? multiYearLedgerName;

    // Receipts already put into the Receipt Detail box - remembered per report in the settings.
    public IReadOnlyCollection<long> UsedReceiptDocIds => usedFeeDocIds;

    /// <summary>
    /// The keys are prefixed with the report key, so "forml1" and "forme" keep separate lists. For
    /// example, Form E uses "forme.used_fee_payments".
    /// </summary>
    private string UsedFeeKey => ReportKey + ".used_fee_payments";
    private string ReceiptLinesKey => ReportKey + ".receipt_lines";

    /// <summary>
    /// Splits on commas, trims each part, and drops parts that do not parse or are not above zero;
    /// duplicates collapse in the set. For example, "12, x,7,,12" gives {12, 7}, and an empty
    /// string gives an empty set.
    /// </summary>
    private static HashSet<long> ParseDocIds(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToHashSet();

    /// <summary>
    /// Reads the IDs from settings again instead of trusting the field, so the caller sees what was
    /// last saved. The field is refreshed as a side effect.
    /// </summary>
    public async Task<IReadOnlyCollection<long>> GetUsedReceiptDocIdsAsync()
    {
        usedFeeDocIds = ParseDocIds(await AppServices.Masters.GetSettingAsync(UsedFeeKey));
        return usedFeeDocIds;
    }

    // One line per receipt: date, remark and amount.
    private static string FormatReceipt(BrineZo.Data.MarketFeePayment p) =>
        string.Join("   ", new[] { p.Date.ToString("dd/MM/yyyy"), p.Remark, p.Amount.ToString("N2") }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    // Load the remembered IDs + list when the report becomes ready, so it survives restart.
    private async Task LoadReceiptDetailsAsync()
    {
        // The lines live on Result, and each run replaces Result with a new object. That is why
        // RunAsync calls this after every fee-form run; without it, the box would come back empty.
        if (Result == null) return;
        usedFeeDocIds = ParseDocIds(await AppServices.Masters.GetSettingAsync(UsedFeeKey));
        var raw = await AppServices.Masters.GetSettingAsync(ReceiptLinesKey);
        // The stored text is split on '\n', matching the join in SetReceiptDetailsAsync. Empty
        // entries are dropped, so an unset key leaves the box empty.
        Result.ReceiptDetailLines.Clear();
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Result.ReceiptDetailLines.Add(line);
    }

    // The "Save as Receipt" action from the receipt dialog: put the picked receipts into the Receipt
    // Detail box AND remember them, so the *new* indicator survives leaving and coming back.
    public async Task SetReceiptDetailsAsync(IEnumerable<BrineZo.Data.MarketFeePayment> payments)
    {
        // Without a result there is nothing to show the lines in, so nothing is saved either.
        if (Result == null) return;
        // The picks are copied into a list once because they are read twice below, once for the
        // IDs and once for the lines.
        var list = payments.ToList();
        usedFeeDocIds = list.Select(p => p.DocId).ToHashSet();
        Result.ReceiptDetailLines.Clear();
        // Each line is the date (dd/MM/yyyy), the remark and the amount (N2), joined by three
        // spaces. Blank parts are skipped, so a payment without a remark shows only the date and
        // the amount.
        foreach (var p in list) Result.ReceiptDetailLines.Add(FormatReceipt(p));
        // The IDs are saved first and the display lines second, under the two per-report keys.
        // LoadReceiptDetailsAsync reads both back after the next run.
        await AppServices.Masters.SaveSettingAsync(UsedFeeKey, string.Join(",", usedFeeDocIds));
        await AppServices.Masters.SaveSettingAsync(ReceiptLinesKey, string.Join("\n", Result.ReceiptDetailLines));
        mainVm.StatusText = $"{Result.ReceiptDetailLines.Count} receipt(s) added to Reciept Detail.";
    }

    /// <summary>
    /// Only keys in AsOnReports take a single as-on date. Because NeedsAsOn is its negation,
    /// NeedsDate is always true.
    /// </summary>
    public bool NeedsRange => !AsOnReports.Contains(ReportKey);
    public bool NeedsAsOn => !NeedsRange;
    public bool NeedsDate => NeedsRange || NeedsAsOn;

    // Multi-year balance is stitched across every FY data set, so its window spans ALL of them.
    // partybalmulti aggregates across all series too, so a series filter must not snap the window either.
    public bool EnforceFyDates => ReportKey is not ("partybalmulti" or "ledgermulti" or "batchexp");
    /// <summary>
    /// An empty list means no series restriction ("All series"). It is handed to the report service
    /// each time Reports is read.
    /// </summary>
    private List<string> seriesCodesInSet = new();

    // Series-set filter for Daybook / Cashbook / Ledger / Trial / Party Balances / Group Trial.
    [ObservableProperty] private string? selectedSeriesSet;
    /// <summary>
    /// The dropdown is shown only when more than one series set exists; see LoadSeriesFilterAsync.
    /// </summary>
    [ObservableProperty] private bool showSeriesFilter;
    public const string AllSeries = "All series";
    /// <summary>
    /// While true, OnSelectedSeriesSetChanged ignores changes. Otherwise rebuilding the list and
    /// selecting "All series" would start a run before initialisation finishes.
    /// </summary>
    private bool loadingSeries;

    public ObservableCollection<string> SeriesSets { get; } = new();

    /// <summary>
    /// Rebuilds the list with "All series" first and selects it. Any failure only hides the filter,
    /// and the loading flag is cleared in finally either way.
    /// </summary>
    private async Task LoadSeriesFilterAsync()
    {
        loadingSeries = true;
        try
        {
            var sets = await AppServices.Documents.GetSeriesSetsAsync();
            SeriesSets.Clear();
            SeriesSets.Add(AllSeries);
            foreach (var s in sets) SeriesSets.Add(s);
            SelectedSeriesSet = AllSeries;
            ShowSeriesFilter = sets.Count > 1;
        }
        catch { ShowSeriesFilter = false; }
        finally { loadingSeries = false; }
    }

    private async Task ApplySeriesAsync()
    {
        // Choosing "All series" (or nothing) clears the code list instead of asking the service,
        // so every series is included again.
        seriesCodesInSet = SelectedSeriesSet is null or AllSeries
            ? new List<string>()
            : await AppServices.Documents.GetSeriesCodesOfSetAsync(SelectedSeriesSet);
        // If a run is already in progress the new series is run once it ends.
        await RunAsync();
    }

    /// <summary>
    /// Built again on every access from the current series codes, so a series change reaches the
    /// next service call with no other step.
    /// </summary>
    private ReportService Reports => AppServices.Reports.WithSeries(seriesCodesInSet);

    // Maintain the entry on the spot - edit the chosen item, then refresh the lists that hold it
    // without re-opening.
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        // A null result means the editor was closed without saving, so no list is touched.
        var saved = await ItemEditor.EditAsync(param);
        if (saved is null) return;
        // The saved item is refreshed in Items, or in FilterItems when Items does not hold it.
        var updated = await ItemEditor.RefreshOneAsync(Items, saved.Id) ?? await ItemEditor.RefreshOneAsync(FilterItems, saved.Id);
        await ItemEditor.RefreshOneAsync(FilterItems, saved.Id);
        // The selected item is swapped for the refreshed instance so bindings show the edited
        // values. This happens only when the edited item is the one selected.
        if (SelectedItem?.Id == saved.Id && updated != null) SelectedItem = updated;
    }

    /// <summary>
    /// Accounts and Items are filled only for ledger and stock-detail reports, or by
    /// InitializeForAccountAsync.
    /// </summary>
    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<Item> Items { get; } = new();

    // GSTR-1 / GSTR-2 document-type filter.
    public ObservableCollection<DocTypePick> DocTypeOptions { get; } = new();
    /// <summary>
    /// The handlers are attached while the options are built, and this flag stays false until the
    /// last option is added.
    /// </summary>
    private bool docTypesReady;   // guard so ticking doc types doesn't refresh before the list is built
    /// <summary>
    /// The codes of the ticked options, in list order, are passed to Gstr1Async and Gstr2Async on
    /// every run.
    /// </summary>
    private List<string> SelectedDocTypes => DocTypeOptions.Where(o => o.IsSelected).Select(o => o.Code).ToList();

    // Name / commodity filters for Form M, Form A and Bardana Consignee Balance. Commodity lists every
    // item ("All commodities"); packing material is isolated only for Bardana Consignee Balance.
    public ObservableCollection<Party> FilterParties { get; } = new();
    /// <summary>
    /// The first entry is always a placeholder with Id 0 that stands for "all".
    /// </summary>
    public ObservableCollection<Item> FilterItems { get; } = new();
    /// <summary>
    /// The handler is attached after the initializer sets IsSelected, so the starting tick never
    /// fires it. Later ticks or unticks start a run, but only once docTypesReady is true.
    /// </summary>
    private void AddDocType(string code, string name, bool selected)
    {
        var o = new DocTypePick { Code = code, Name = name, IsSelected = selected };
        o.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DocTypePick.IsSelected) && docTypesReady) _ = RunAsync(); };
        DocTypeOptions.Add(o);
    }
    /// <summary>
    /// Also starts with an Id 0 "(All Groups)" placeholder when the group filter is used.
    /// </summary>
    public ObservableCollection<AccountGroup> FilterGroups { get; } = new();
    /// <summary>
    /// The dates default to the current month from AppServices. InitializeAsync or the
    /// InitializeFor* methods may replace them.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = AppServices.CurrentMonthStartDt;
    [ObservableProperty] private DateTime toDate = AppServices.CurrentMonthEndDt;
    [ObservableProperty] private Account? selectedAccount;
    [ObservableProperty] private Item? selectedItem;
    /// <summary>
    /// Passed straight to InterestAsync as the rate for both interest reports.
    /// </summary>
    [ObservableProperty] private decimal interestRate = 12m;
    [ObservableProperty] private Party? selectedPartyFilter;       // null / Id 0 = all
    [ObservableProperty] private Item? selectedCommodityFilter;    // null / Id 0 = all
    [ObservableProperty] private AccountGroup? selectedGroupFilter; // Trial Balance: null / Id 0 = all
    /// <summary>
    /// Starts null; InitializeAsync loads the saved method, or "AVERAGE" when none is saved, for
    /// closing stock.
    /// </summary>
    [ObservableProperty] private string? selectedValuationMethod;
    [ObservableProperty] private bool billByBill;
    [ObservableProperty] private bool detailed;

    // 0 = pending dheris, 1 = pending (Form I), 2 = marked by hand only
    [ObservableProperty] private int dheriMode = 1;
    /// <summary>
    /// These work like radio buttons: a setter acts only on true, so unticking one never changes
    /// the mode. Their change notices come from OnDheriModeChanged.
    /// </summary>
    public bool DheriFormJ { get => DheriMode == 0; set { if (value) DheriMode = 0; } }
    public bool DheriFormI { get => DheriMode == 1; set { if (value) DheriMode = 1; } }
    public bool DheriMarked { get => DheriMode == 2; set { if (value) DheriMode = 2; } }
    // "Mark" / "Un-mark" share one button - its text and what it does follow the view being shown
    public string DheriActionText => DheriMarked ? "Un-mark (back to pending)" : "Mark (out of pending)";
    /// <summary>
    /// Used only by the Form M and Form A runs; any change re-runs the report.
    /// </summary>
    [ObservableProperty] private bool includeFormJSelf;
    /// <summary>
    /// Null at start, so neither radio shows checked. RunAsync treats null as false, which is the
    /// party-wise view.
    /// </summary>
    [ObservableProperty] private bool? bardanaByPacking;
    // vehicle / dispatch register filters
    [ObservableProperty] private string? vehicleFilter;
    /// <summary>
    /// The vehicle, GR no, driver and vehicle-only filters are passed to the freight and dispatch
    /// registers. Their change handlers go through RerunFromFilter.
    /// </summary>
    [ObservableProperty] private string? grNoFilter;
    [ObservableProperty] private string? driverFilter;
    [ObservableProperty] private bool vehicleOnly;
    /// <summary>
    /// Set once InitializeAsync has filled the dropdowns and picked defaults. Until then the filter
    /// change handlers do not run the report, so setting the defaults causes no extra runs.
    /// </summary>
    private bool filtersReady;
    /// <summary>
    /// A single flag, so any number of requests made during one run collapse into one rerun.
    /// </summary>
    private bool rerunPending;
    // Filtering the grid must not throw away the cursor's place - the row is remembered and put back
    // once the new result is on screen (by the view).
    public bool KeepFilterFocus { get; set; }

    /// <summary>
    /// Sets KeepFilterFocus before the run starts, so the view can put the cursor back on its row
    /// when the new result arrives. The run is started without waiting for it.
    /// </summary>
    private void RerunFromFilter()
    {
        if (!filtersReady) return;
        KeepFilterFocus = true;
        _ = RunAsync();
    }

    // Debit-Credit statement: 0 = Full Statement (every line), 1 = Debits only, 2 = Credits only
    [ObservableProperty] private int noteSideMode;
    /// <summary>
    /// Same radio pattern as the dheri modes; the change notices are raised by
    /// OnNoteSideModeChanged.
    /// </summary>
    public bool NoteAll { get => NoteSideMode == 0; set { if (value) NoteSideMode = 0; } }
    public bool NoteDebit { get => NoteSideMode == 1; set { if (value) NoteSideMode = 1; } }
    public bool NoteCredit { get => NoteSideMode == 2; set { if (value) NoteSideMode = 2; } }
    // Inward-Outward register: 0 = Full Statement (every line), 1 = Inward only, 2 = Outward only
    [ObservableProperty] private int inOutSideMode;
    /// <summary>
    /// Same radio pattern; the change notices are raised by OnInOutSideModeChanged.
    /// </summary>
    public bool InOutAll { get => InOutSideMode == 0; set { if (value) InOutSideMode = 0; } }
    public bool InOutInward { get => InOutSideMode == 1; set { if (value) InOutSideMode = 1; } }
    public bool InOutOutward { get => InOutSideMode == 2; set { if (value) InOutSideMode = 2; } }
    // Bardana balance: party-wise / packing-wise view
    public bool PartyWiseChecked
    {
        // A true/false pair over the nullable flag: while it is null, both report false.
        get => BardanaByPacking == false;
        set { if (value) BardanaByPacking = false; }
    }
    public bool PackingWiseChecked
    {
        get => BardanaByPacking == true;
        set { if (value) BardanaByPacking = true; }
    }
    /// <summary>
    /// The same commodity dropdown is relabelled for the bardana balance, where it holds packing
    /// materials only.
    /// </summary>
    public string CommodityFilterLabel => NeedsBardanaGroup ? "Packing Material" : "Commodity";
    /// <summary>
    /// Replaced as a whole by each successful run; a failed run keeps the previous result.
    /// </summary>
    [ObservableProperty] private ReportResult? result;
    [ObservableProperty] private bool isBusy;

    // What the grid shows right now - the view keeps the filtered copy here so a later print or
    // export can use it.
    public List<Dictionary<string, string>>? VisibleRows { get; set; }
    /// <summary>
    /// Written by the view and read by Output.
    /// </summary>
    public Dictionary<string, string>? VisibleTotals { get; set; }

    // Note the view computes for the visible rows.
    public string VisibleNote { get; set; } = "";
    // What would be printed/exported if only the TICKED rows were taken (null while none are ticked).
    public List<Dictionary<string, string>>? TickedRows { get; set; }
    /// <summary>
    /// Used only while TickedRows is not null; see Output.
    /// </summary>
    public Dictionary<string, string>? TickedTotals { get; set; }
    public string TickedNote { get; set; } = "";

    // Reports whose underlying data isn't tied to a date range - one day, not a day to day range.
    private static readonly HashSet<string> AsOnReports = new(new[]
    {
        "trial", "grouptrial", "balancesheet", "closingstock", "duebal", "stockbal", "oilstock", "pending", "depreciation", "bardanabal"
    });

    /// <summary>
    /// The rate becomes editable only for closing stock valued at MARKET.
    /// OnSelectedValuationMethodChanged raises its change notice.
    /// </summary>
    public bool EditableRate => NeedsValuationMethod && SelectedValuationMethod == "MARKET";

    // ------------------------------------------------------------------
    // Preview actions - shared by the window buttons and keyboard shortcuts
    // ------------------------------------------------------------------
    // With none ticked the visible rows go out; with no view rows the full report goes out.
    private ReportResult? Output()
    {
        // Nothing has run yet, so no output can be built.
        if (Result == null) return null;
        // Ticked rows win over visible rows; when the view has supplied neither, the unchanged
        // Result is returned.
        var rows = TickedRows ?? VisibleRows;
        if (rows == null) return Result;
        // Totals and the note come from the same source as the rows. Totals fall back to Result's
        // own totals when the view gave none.
        var total = TickedRows != null ? TickedTotals : VisibleTotals;
        var note = TickedRows != null ? TickedNote : VisibleNote;
        var subTitle = Result.SubTitle;
        // The note is appended to the subtitle with a dot separator. For example, subtitle "Party
        // A" with note "3 rows" becomes "Party A   ·   3 rows"; an empty subtitle takes the note
        // alone.
        if (note.Length > 0) subTitle = subTitle.Length == 0 ? note : subTitle + "   ·   " + note;
        // A new result reuses Result's columns, titles and layout settings. Only rows, totals and
        // subtitle differ, so Result itself is never changed.
        var output = new ReportResult
        {
            Title = Result.Title, SubTitle = subTitle, Columns = Result.Columns, Rows = rows,
            Totals = total ?? Result.Totals,
            TitleAlignLeft = Result.TitleAlignLeft, TitleAlignCenter = Result.TitleAlignCenter,
            HeaderRight = Result.HeaderRight, HeaderCenter = Result.HeaderCenter,
            Landscape = Result.Landscape, FooterLines = Result.FooterLines,
            StatutoryForm = Result.StatutoryForm
        };
        // The receipt lines are copied into the new object's own collection, so the printed fee
        // forms keep their Receipt Detail box.
        foreach (var line in Result.ReceiptDetailLines) output.ReceiptDetailLines.Add(line);
        return output;
    }

    /// <summary>
    /// Afterwards Output returns the full Result until the view writes new rows.
    /// </summary>
    public void ClearVisibleRows()
    {
        VisibleRows = null;
        VisibleTotals = null;
        VisibleNote = "";
        TickedRows = null;
        TickedTotals = null;
        TickedNote = "";
    }

    /// <summary>
    /// Does nothing for reports without a detailed option. For the others, the toggle fires
    /// OnDetailedChanged, which re-runs the report.
    /// </summary>
    [RelayCommand]
    private void ToggleDetailed()
    {
        if (NeedsDetailed) Detailed = !Detailed;
    }

    /// <summary>
    /// Both null and the Id 0 "(All ...)" placeholder map to null, which the report calls take as
    /// no filter.
    /// </summary>
    private long? PartyFilterId => SelectedPartyFilter is { Id: > 0 } p ? p.Id : null;
    private long? CommodityFilterId => SelectedCommodityFilter is { Id: > 0 } i ? i.Id : null;
    private long? GroupFilterId => SelectedGroupFilter is { Id: > 0 } g ? g.Id : null;

    /// <summary>
    /// Saves a market rate per item for closing stock valuation.
    /// </summary>
    public Task SaveMarketRateAsync(long itemId, decimal rate) => AppServices.Masters.SetMarketRateAsync(itemId, rate);

    /// <summary>
    /// The order matters. Series loading comes first under its own guard, then the dates, then the
    /// lists and default selections. Each filtersReady flag is set only after its defaults are
    /// chosen, so setting them starts no runs.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadSeriesFilterAsync();
        // The multi-year party balance takes the full span of all years when MultiYearBalance
        // reports one. Closing stock and trading use the whole financial year.
        if (ReportKey == "partybalmulti" && MultiYearBalance.FullSpan() is { } span)
        {
            FromDate = span.firstDate;
            ToDate = span.lastDate;
        }
        else if (ReportKey is "closingstock" or "trading")
        {
            FromDate = AppServices.FyStartDt;
            ToDate = AppServices.FyEndDt;
        }

        if (NeedsAccount)
            foreach (var a in await AppServices.Masters.GetAccountsAsync()) Accounts.Add(a);
        if (NeedsItem)
            foreach (var i in await AppServices.Masters.GetItemsAsync()) Items.Add(i);

        if (NeedsNameFilter)
        {
            // Form M/A and the bardana balance share the name dropdown, headed by an Id 0
            // placeholder.
            FilterParties.Add(new Party { Id = 0, Name = "(All parties)" });
            foreach (var p in await AppServices.Masters.GetPartiesAsync()) FilterParties.Add(p);
            var items = await AppServices.Masters.GetItemsAsync();
            if (NeedsBardanaGroup)
            {
                FilterItems.Add(new Item { Id = 0, Name = "(All packing materials)" });
                // A packing material is an item whose MaterialType is exactly "Packing Material",
                // or whose group contains "packing" in any case. A null group counts as empty.
                foreach (var i in items.Where(i => i.MaterialType == "Packing Material" || (i.ItemGroup ?? "").Contains("packing", StringComparison.OrdinalIgnoreCase)))
                    FilterItems.Add(i);
            }
            else
            {
                FilterItems.Add(new Item { Id = 0, Name = "(All commodities)" });
                foreach (var i in items) FilterItems.Add(i);
            }
            // The "(All ...)" placeholders are selected before filtersReady is set, so these
            // assignments do not run the report.
            SelectedPartyFilter = FilterParties[0];
            SelectedCommodityFilter = FilterItems[0];
            filtersReady = true;
        }

        if (IsFreightBilty || IsStatutoryFeeForm)
        {
            // The freight, dispatch and fee forms use the same party list. Only the placeholder
            // text differs: "(All purchasers)" for the fee forms.
            FilterParties.Add(new Party { Id = 0, Name = IsStatutoryFeeForm ? "(All purchasers)" : "(All parties)" });
            foreach (var p in await AppServices.Masters.GetPartiesAsync()) FilterParties.Add(p);
            SelectedPartyFilter = FilterParties[0];
            filtersReady = true;
        }

        if (NeedsGroupFilter)
        {
            FilterGroups.Add(new AccountGroup { Id = 0, Name = "(All Groups)" });
            foreach (var g in await AppServices.Masters.GetAccountGroupsAsync()) FilterGroups.Add(g);
            // The first group whose name contains the requested text, ignoring case, is selected.
            // For example, "debtors" would match "Sundry Debtors"; with no match, "(All Groups)"
            // is used.
            var wanted = pendingGroupName;
            SelectedGroupFilter = wanted == null
                ? FilterGroups[0]
                : FilterGroups.FirstOrDefault(g => g.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase)) ?? FilterGroups[0];
            filtersReady = true;
        }

        if (NeedsValuationMethod)
        {
            var settings = await AppServices.Masters.GetSettingsAsync();
            // The saved default is applied while filtersReady is still false.
            // OnSelectedValuationMethodChanged therefore neither saves it back nor starts a run.
            SelectedValuationMethod = settings.GetValueOrDefault("stock.valuation_method", "AVERAGE");
            filtersReady = true;
        }

        if (NeedsDocTypes)
        {
            // GSTR-2 takes purchase goods types (credit party side, PURCHASES tag, stock in) and
            // GSTR-1 takes the sales side. Types with no stock direction are included on both.
            var isPurchase = ReportKey == "gstr2";
            var side = isPurchase ? PartySide.Credit : PartySide.Debit;
            var goodsTag = isPurchase ? "PURCHASES" : "SALES";
            var direction = isPurchase ? StockDirection.In : StockDirection.Out;
            // FORM_J is sorted last and the rest by short name. Every type starts ticked.
            var configs = DocTypes.All.Values
                .Where(c => c.Kind == DocKind.Goods && c.PartySide == side && c.GoodsTag == goodsTag && (c.Stock == direction || c.Stock == null))
                .OrderBy(c => c.Code == "FORM_J" ? 1 : 0)
                .ThenBy(c => c.ShortName);
            foreach (var cfg in configs)
                AddDocType(cfg.Code, cfg.Code == "FORM_J" ? "Form-J (Self)" : cfg.ShortName, true);
            // The matching note type is added at the end: DEBIT_NOTE for purchases, CREDIT_NOTE
            // for sales.
            var noteCode = isPurchase ? "DEBIT_NOTE" : "CREDIT_NOTE";
            AddDocType(noteCode, DocTypes.All[noteCode].ShortName, true);
            docTypesReady = true;
        }

        // Ledger and stock detail wait for the user to pick an account or item; every other report
        // runs at once.
        if (!NeedsAccount && !NeedsItem) await RunAsync();
    }

    /// <summary>
    /// The group name and any given dates are stored before the shared initialisation. Keys that
    /// InitializeAsync gives fixed dates (partybalmulti, closingstock, trading) still end up with
    /// those dates.
    /// </summary>
    public Task InitializeForGroupAsync(string groupName, DateTime? from = null, DateTime? to = null)
    {
        pendingGroupName = groupName;
        if (from.HasValue) FromDate = from.Value;
        if (to.HasValue) ToDate = to.Value;
        return InitializeAsync();
    }

    /// <summary>
    /// Same flow as InitializeForGroupAsync, but the tokens go to the party balance call instead of
    /// choosing a dropdown entry.
    /// </summary>
    public Task InitializeForGroupNameFilterAsync(string tokens, DateTime? from = null, DateTime? to = null)
    {
        groupNameFilter = tokens;
        if (from.HasValue) FromDate = from.Value;
        if (to.HasValue) ToDate = to.Value;
        return InitializeAsync();
    }

    /// <summary>
    /// Skips InitializeAsync, so no series list or filter lists are loaded; the ledger is built
    /// directly for the given name and dates.
    /// </summary>
    public async Task InitializeForMultiYearLedgerAsync(string name, DateTime from, DateTime to)
    {
        multiYearLedgerName = name;
        FromDate = from;
        ToDate = to;
        await RunAsync();
    }

    /// <summary>
    /// Also skips InitializeAsync. It fills Accounts, selects the account by Id and runs; an Id not
    /// in the list leaves a status message and no run.
    /// </summary>
    public async Task InitializeForAccountAsync(long accountId, DateTime from, DateTime to)
    {
        FromDate = from;
        ToDate = to;
        foreach (var a in await AppServices.Masters.GetAccountsAsync()) Accounts.Add(a);
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == accountId);
        if (SelectedAccount == null)
        {
            mainVm.StatusText = "That account has no live ledger to open.";
            return;
        }
        await RunAsync();
    }

    /// <summary>
    /// Every filter handler, date change and side action ends here.
    /// </summary>
    [RelayCommand]
    public async Task RunAsync()
    {
        // One run at a time; a run asked for while busy is made once the running work ends, so the
        // screen never keeps an older filter's result.
        if (IsBusy) { rerunPending = true; return; }
        // A ledger or stock detail without a chosen account or item returns quietly and does not
        // count as a run.
        if (NeedsAccount && SelectedAccount == null) return;
        if (NeedsItem && SelectedItem == null) return;
        IsBusy = true;
        try
        {
            // As-on reports use only the To date; the From date is ignored for them.
            var from = DateOnly.FromDateTime(FromDate);
            var to = DateOnly.FromDateTime(ToDate);
            // Each key maps to exactly one service call. An unknown key throws, and the catch
            // below shows that error like any other.
            ReportResult report = ReportKey switch
            {
                "daybook" => await Reports.DayBookAsync(from, to),
                "cashbook" => await Reports.CashBookAsync(from, to),
                "ledger" => await Reports.LedgerAsync(SelectedAccount!.Id, from, to, Detailed),
                "trial" => await Reports.TrialBalanceAsync(to, GroupFilterId),
                "partybal" => await Reports.PartyBalancesAsync(from, to, GroupFilterId, groupNameFilter),
                "partybalmulti" => await MultiYearBalance.BuildAsync(from, to),
                "ledgermulti" => await MultiYearLedger.BuildAsync(multiYearLedgerName ?? "", from, to),
                "duebal" => await Reports.DueBalanceAsync(to),
                "stockbal" => await Reports.StockBalanceAsync(to),
                "batchexp" => await Reports.BatchExpiryAsync(from, to),
                "stockdet" => await Reports.StockDetailAsync(SelectedItem!.Id, from, to),
                "salereg" => await Reports.SaleRegisterAsync(from, to),
                "purreg" => await Reports.PurchaseRegisterAsync(from, to),
                "gst" => await Reports.GstSummaryAsync(from, to),
                "hsn" => await Reports.HsnSummaryAsync(from, to),
                "formm" => await Reports.MarketFeeIFormAsync(from, to, PartyFilterId, CommodityFilterId, IncludeFormJSelf),
                "forma" => await Reports.HrdfIFormAsync(from, to, PartyFilterId, CommodityFilterId, IncludeFormJSelf),
                "formmj" => await Reports.MarketFeeFormJAsync(from, to, PartyFilterId, CommodityFilterId),
                "formaj" => await Reports.HrdfFormJAsync(from, to, PartyFilterId, CommodityFilterId),
                "forml1" => await Reports.FormL1Async(from, to, PartyFilterId),
                "forme" => await Reports.FormEAsync(from, to, PartyFilterId),
                "dheri" => await Reports.DheriWiseStockAsync(from, to),
                "oilstock" => await Reports.OilStockAsync(to),
                "freight" => await Reports.FreightRegisterAsync(from, to, PartyFilterId, VehicleFilter, GrNoFilter),
                "dispatch" => await Reports.DispatchRegisterAsync(from, to, PartyFilterId, VehicleFilter, GrNoFilter, DriverFilter, VehicleOnly),
                "drcrnote" => await Reports.DrCrNoteRegisterAsync(from, to, NoteSideMode, Detailed),
                "inout" => await Reports.InwardOutwardRegisterAsync(from, to, InOutSideMode, Detailed),
                "challanreg" => await Reports.DeliveryChallanRegisterAsync(from, to, Detailed),
                "pending" => await (DheriMode switch
                {
                    1 => Reports.PendingDheriFormIAsync(to),
                    2 => Reports.MarkedDheriAsync(to),
                    _ => Reports.PendingDheriAsync(to)
                }),
                "avgrate" => await Reports.AverageRateAsync(from, to),
                "bardanabal" => await Reports.ConsigneePackingBalanceAsync(to, PartyFilterId, CommodityFilterId, BardanaByPacking ?? false),
                "depreciation" => await Reports.DepreciationChartAsync(to),
                "interest" => await Reports.InterestAsync(from, to, InterestRate, false),
                "interestdr" => await Reports.InterestAsync(from, to, InterestRate, true),
                "tds" => await Reports.TdsStatementAsync(from, to),
                "tdssale" => await Reports.TdsOnSaleStatementAsync(from, to),
                "tcs" => await Reports.TcsStatementAsync(from, to),
                "gstr1" => await Reports.Gstr1Async(from, to, BillByBill, SelectedDocTypes),
                "gstr1tally" => await Reports.Gstr1SummaryAsync(from, to,
                    await AppServices.Masters.GetSettingAsync("company.gstin"),
                    await AppServices.Masters.GetSettingAsync("company.state_code")),
                "gstr2tally" => await Reports.Gstr2SummaryAsync(from, to,
                    await AppServices.Masters.GetSettingAsync("company.gstin"),
                    await AppServices.Masters.GetSettingAsync("company.state_code")),
                "gstr2brecon" => await Reports.Gstr2bReconAsync(from, to, gstr2bInvoices),
                "gstr2" => await Reports.Gstr2Async(from, to, BillByBill, SelectedDocTypes),
                "grouptrial" => await Reports.GroupTrialBalanceAsync(to, Detailed),
                "closingstock" => await Reports.ClosingStockValuationAsync(to, SelectedValuationMethod),
                "trading" => await Reports.TradingProfitLossAsync(from, to, Detailed),
                _ => throw new InvalidOperationException("Unknown report '" + ReportKey + "'.")
            };
            // Result is set before the receipt lines are loaded, because LoadReceiptDetailsAsync
            // writes into Result and returns early while it is null.
            Result = report;
            if (IsStatutoryFeeForm) await LoadReceiptDetailsAsync();
            mainVm.StatusText = $"{ReportName}: {Result.Rows.Count} row(s)";
        }
        catch (Exception ex)
        {
            // On failure Result keeps the previous output.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
        // This check comes after finally has cleared IsBusy, so the queued run is not queued
        // again. The recursion handles requests made during that run too.
        if (rerunPending) { rerunPending = false; await RunAsync(); }
    }

    /// <summary>
    /// Needs the period's net profit (or loss) to be non-zero and the user's confirmation before
    /// anything is posted.
    /// </summary>
    [RelayCommand]
    private async Task TransferProfitToCapitalAsync()
    {
        // Unlike RunAsync, a request made while busy is dropped, not queued.
        if (IsBusy) return;
        var from = DateOnly.FromDateTime(FromDate);
        var to = DateOnly.FromDateTime(ToDate);
        string? doneMsg = null;
        IsBusy = true;
        try
        {
            var profit = await Reports.NetProfitAsync(from, to);
            // The return inside try still passes through finally, so IsBusy is cleared.
            if (profit == 0m)
            {
                MessageBox.Show("There is no profit or loss to transfer.", "Transfer Profit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The sign chooses the wording and the message shows the absolute value. For example,
            // -1500 reads as a loss of 1,500.00, while the signed amount is what gets posted for
            // the To date.
            var word = profit >= 0m ? "profit" : "loss";
            if (MessageBox.Show($"Transfer the {word} of {Math.Abs(profit):N2} to the Capital account(s), split by each partner's Share %?\n\n" +
                        "This posts into the Journal Book for the selected date (Profit & Loss A/c ↔ Capital) and replaces any earlier transfer for that date - so the amount is posted only once.",
                        "Transfer Profit to Capital", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var postedOn = await AppServices.Documents.TransferProfitToCapitalAsync(profit, to);
            // Capitalises the word for the message, for example "loss" becomes "Loss".
            doneMsg = $"{char.ToUpper(word[0])}{word.Substring(1)} of {Math.Abs(profit):N2} transferred to Capital.\nPosted to the Journal Book for {postedOn}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Transfer Profit", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
        // The message and refresh come after finally. Calling RunAsync while IsBusy was still true
        // would only queue the run.
        if (doneMsg != null)
        {
            MessageBox.Show(doneMsg, "Transfer Profit to Capital", MessageBoxButton.OK, MessageBoxImage.Information);
            await RunAsync();
        }
    }

    /// <summary>
    /// The "tdssale" key posts the TDS-on-Sale voucher up to the To date; "tds" recalculates every
    /// document. Both ask first.
    /// </summary>
    [RelayCommand]
    private async Task RecalculateTdsAsync()
    {
        if (IsBusy) return;
        var onSale = ReportKey == "tdssale";
        if (MessageBox.Show(onSale
                    ? "Post / refresh the TDS-on-Sale voucher for parties whose total sale value crosses the limit?\n\nThis raises a separate entry (Dr party / Cr TDS on Sale A/c) and replaces any earlier one. The existing TDS system is not affected."
                    : "Re-calculate TDS on ALL documents using the current configuration, then refresh?\n\nEach affected document is re-posted (party net + TDS ledger). Goods, GST and stock are unchanged.",
                    "Recalculate TDS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            if (onSale)
            {
                var n = await AppServices.Documents.RegenerateTdsOnSaleAsync(DateOnly.FromDateTime(ToDate), false);
                mainVm.StatusText = $"TDS on Sale posted for {n} entr(y/ies).";
            }
            else
            {
                var n = await AppServices.Documents.RecalculateAllAsync();
                mainVm.StatusText = $"TDS re-calculated - {n} document(s) updated.";
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Recalculate failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
        // The report is refreshed whether or not the work succeeded.
        await RunAsync();
    }

    // Mark / un-mark the highlighted row as a delivered dheri (or tick rows with Space and do them all
    // at once). The mark moves the lot out of this pending list, so the report re-runs.
    public async Task MarkDherisAsync(IReadOnlyList<Dictionary<string, string>> rows)
    {
        // Ignored while a run or another action is in progress.
        if (IsBusy) return;
        // The view on screen decides the action: in the marked view the button un-marks, elsewhere
        // it marks.
        var unmark = DheriMarked;
        // Row IDs come from the hidden "__lineid" column. Missing, non-numeric or zero values are
        // dropped and duplicates removed; with none left, only a hint is shown.
        var ids = rows.Select(r => r.TryGetValue("__lineid", out var v) && long.TryParse(v, out var id) ? id : 0L)
                      .Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) { mainVm.StatusText = unmark ? "Put the cursor on a marked dheri (or tick rows with Space), then press Un-mark." : "Put the cursor on a dheri (or tick rows with Space), then press Mark."; return; }

        // The date and remark are filled only on the mark path; un-marking needs just the IDs.
        DateOnly markedOn = default; string? remark = null;
        if (unmark)
        {
            if (MessageBox.Show(ids.Count == 1
                        ? "Un-mark this dheri? It goes back into the pending list."
                        : $"Un-mark {ids.Count} dheris? They go back into the pending list.",
                        "Un-mark Dheri", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }
        else
        {
            // The dialog gets the row count and the entry date as its default. Cancelling it ends
            // the action with nothing changed.
            var dlg = new DheriMarkDialog(ids.Count, AppServices.EntryDate) { Owner = System.Windows.Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return;
            markedOn = DateOnly.FromDateTime(dlg.MarkedOn!.Value);
            // A blank remark is stored as null; any other remark is trimmed.
            remark = string.IsNullOrWhiteSpace(dlg.Remark) ? null : dlg.Remark.Trim();
        }

        IsBusy = true;
        try
        {
            var n = unmark ? await AppServices.Documents.UnmarkDherisAsync(ids) : await AppServices.Documents.MarkDherisAsync(ids, markedOn, remark);
            mainVm.StatusText = unmark ? $"{n} dheri(s) un-marked - back in the pending list." : $"{n} dheri(s) marked - out of the pending list (see \"Marked (by hand)\").";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, unmark ? "Un-mark Dheri" : "Mark Dheri", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
        // Re-runs even after an error, so the list matches the data whichever way the call went.
        await RunAsync();
    }

    /// <summary>
    /// Prints what Output builds (ticked, visible or full rows). An empty result is skipped
    /// silently.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        var result = Output();
        if (result == null || result.Rows.Count == 0) return;
        try
        {
            var model = await PdfExporter.BuildReportModelAsync(result);
            // The job title carries the report name and date range, for example "Day Book
            // (01-Apr-… to 30-Apr-…)". The status is set only when the printer call returns true.
            if (ReportPrinter.Print(model, $"{ReportName} ({FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy})"))
                mainVm.StatusText = "Sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlike print and Excel, this exports a result even when it has no rows.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var result = Output();
        if (result == null) return;
        try
        {
            var path = await PdfExporter.ExportReportAsync(result, true);
            mainVm.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Passes Output() as it is, with the same name-and-range title used for print.
    /// </summary>
    [RelayCommand]
    private void EmailReport()
    {
        ReportEmail.Compose($"{ReportName} ({FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy})", Output());
    }

    /// <summary>
    /// Same title and output as the email command.
    /// </summary>
    [RelayCommand]
    private async Task WhatsAppReport()
    {
        await ReportWhatsApp.SendAsync($"{ReportName} ({FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy})", Output());
    }

    /// <summary>
    /// Range reports ask for both dates, and as-on reports ask for one date that becomes ToDate. A
    /// cancelled prompt changes nothing and does not run.
    /// </summary>
    [RelayCommand]
    private async Task ChangeDate()
    {
        if (NeedsRange)
        {
            if (ReportDatePrompt.AskRange(false) is { } range)
            {
                FromDate = range.From;
                ToDate = range.To;
                await RunAsync();
            }
        }
        else if (ReportDatePrompt.Ask() is { } date)
        {
            ToDate = date;
            await RunAsync();
        }
    }

    // XLSX of the report as it stands.
    [RelayCommand]
    private async Task ExportExcel()
    {
        // Empty results are skipped, as with print.
        var result = Output();
        if (result == null || result.Rows.Count == 0) return;
        try
        {
            var path = await PdfExporter.ExportReportExcelAsync(result, true);
            mainVm.StatusText = "Exported: " + path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the dates on screen and the inward flag, not the current result, so the file is built
    /// from the data directly. Explorer then opens with the file selected.
    /// </summary>
    [RelayCommand]
    private async Task ExportGstr1Json()
    {
        try
        {
            var path = await Gstr1Exporter.ExportJsonAsync(DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), GstrInward);
            mainVm.StatusText = "JSON saved: " + path;
            OpenContainingFolder(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "GSTR-1", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExportGstr1Excel()
    {
        try
        {
            // The saved workbook is opened with its default program through the shell.
            var path = await Gstr1Exporter.ExportExcelAsync(DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), GstrInward);
            mainVm.StatusText = "Excel saved: " + path;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "GSTR-1", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Any read or parse failure is shown as a message, and the invoices loaded before stay in
    /// place.
    /// </summary>
    [RelayCommand]
    private async Task LoadGstr2b()
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Filter = "GSTR-2B JSON|*.json",
                Title = "Select the downloaded GSTR-2B JSON",
                InitialDirectory = ImportPaths.Dir(null)
            };
            if (dlg.ShowDialog() != true) return;
            var (gstin, period, invoices) = Gstr2bJson.Parse(await File.ReadAllTextAsync(dlg.FileName));
            // Replaces the stored invoices even when the file held none. The warning below points
            // this out, and the recon then runs against an empty list.
            gstr2bInvoices = invoices;
            mainVm.StatusText = $"Loaded 2B: {invoices.Count} invoice(s)  GSTIN {gstin}  Period {period}";
            if (invoices.Count == 0)
                MessageBox.Show("No B2B/CDNR invoices found in that JSON. Is it a GSTR-2B download?", "GSTR-2B", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RunAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not read the 2B JSON:\n" + ex.Message, "GSTR-2B", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opening the folder is extra to the export, so any failure here is ignored.
    /// </summary>
    private static void OpenContainingFolder(string filePath)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true }); }
        catch { }
    }

    public void OpenDocument(long documentId, string docTypeCode) => mainVm.DrillToDocument(documentId, docTypeCode);

    public void CopyDocument(long documentId, string docTypeCode) => mainVm.DrillToCopy(documentId, docTypeCode);

    /// <summary>
    /// A bill with no bilty only sets the status text. Otherwise the PDF is written to the export
    /// folder and opened.
    /// </summary>
    public async Task PrintBiltyAsync(long documentId)
    {
        try
        {
            var bilty = await AppServices.Documents.GetBiltyAsync(documentId);
            if (bilty == null)
            {
                mainVm.StatusText = "No bilty has been made against that bill.";
                return;
            }
            var model = BiltyMapper.ToModel(bilty);
            // The GR number is cleaned for use in a file name, and a timestamp keeps repeated
            // prints of one bilty from sharing a file name.
            var path = ExportPaths.File($"Bilty-{SafeFileName(model.GrNo)}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf", null);
            BrineZo.Reports.BiltyPdf.Generate(model, path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            mainVm.StatusText = "Bilty " + model.GrNo + " printed.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bilty", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Splits on characters not allowed in file names, joins with underscores, and trims
    /// underscores at the ends. For example, "12/A" gives "12_A", and null gives an empty name.
    /// </summary>
    private static string SafeFileName(string? s) =>
        string.Join("_", (s ?? "").Split(Path.GetInvalidFileNameChars())).Trim('_');

    public void StatusMessage(string text) => mainVm.StatusText = text;

    /// <summary>
    /// As-on reports have no meaningful From date, so the ledger opens from the financial year
    /// start up to the To date.
    /// </summary>
    public void OpenLedger(long accountId) =>
        mainVm.OpenLedgerForAccount(accountId, NeedsAsOn ? AppServices.FyStartDt : FromDate, ToDate);

    /// <summary>
    /// The stock detail always starts at the financial year start so its opening balance builds
    /// from there.
    /// </summary>
    public void OpenStockDetail(long itemId) =>
        mainVm.ShowStockDetail(itemId, AppServices.FyStartDt, ToDate);

    public void OpenMultiYearLedger(string name) => mainVm.OpenMultiYearLedger(name, FromDate, ToDate);

    /// <summary>
    /// Fetches one GSTR section's lines for the current dates and side. An empty section only sets
    /// the status; otherwise a modal detail window opens.
    /// </summary>
    public async Task OpenGstrSectionDetailAsync(string section)
    {
        try
        {
            var from = DateOnly.FromDateTime(FromDate);
            var to = DateOnly.FromDateTime(ToDate);
            var gstin = await AppServices.Masters.GetSettingAsync("company.gstin");
            var stateCode = await AppServices.Masters.GetSettingAsync("company.state_code");
            var detail = await Reports.GstrSectionDetailAsync(from, to, gstin, stateCode, GstrInward, section);
            if (detail.Rows.Count == 0)
            {
                mainVm.StatusText = detail.Title + ": no entries.";
                return;
            }
            new ReportDetailDialog(detail) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void Close() => mainVm.GoBack();

    /// <summary>
    /// Ignored while LoadSeriesFilterAsync rebuilds the list. Otherwise the series codes are
    /// fetched and the report runs, without waiting.
    /// </summary>
    partial void OnSelectedSeriesSetChanged(string? value)
    {
        if (loadingSeries) return;
        _ = ApplySeriesAsync();
    }

    /// <summary>
    /// The party, commodity and group handlers run the report only after InitializeAsync has set
    /// their defaults.
    /// </summary>
    partial void OnSelectedPartyFilterChanged(Party? value)
    {
        if (filtersReady) _ = RunAsync();
    }

    partial void OnSelectedCommodityFilterChanged(Item? value)
    {
        if (filtersReady) _ = RunAsync();
    }

    partial void OnSelectedGroupFilterChanged(AccountGroup? value)
    {
        if (filtersReady) _ = RunAsync();
    }

    /// <summary>
    /// EditableRate is always re-notified. After initialisation, a chosen method is also saved as
    /// the default setting before the report runs.
    /// </summary>
    partial void OnSelectedValuationMethodChanged(string? value)
    {
        OnPropertyChanged(nameof(EditableRate));
        if (!filtersReady) return;
        if (!string.IsNullOrEmpty(value)) _ = AppServices.Masters.SaveSettingAsync("stock.valuation_method", value);
        _ = RunAsync();
    }

    /// <summary>
    /// Runs on every change, with no readiness check.
    /// </summary>
    partial void OnBillByBillChanged(bool value)
    {
        _ = RunAsync();
    }

    /// <summary>
    /// Only reports that use the detailed option re-run when it changes.
    /// </summary>
    partial void OnDetailedChanged(bool value)
    {
        if (NeedsDetailed) _ = RunAsync();
    }

    /// <summary>
    /// The three radio properties and the button text all derive from DheriMode, so each is
    /// re-notified before the report runs.
    /// </summary>
    partial void OnDheriModeChanged(int value)
    {
        OnPropertyChanged(nameof(DheriFormJ));
        OnPropertyChanged(nameof(DheriFormI));
        OnPropertyChanged(nameof(DheriMarked));
        OnPropertyChanged(nameof(DheriActionText));
        _ = RunAsync();
    }

    partial void OnIncludeFormJSelfChanged(bool value)
    {
        _ = RunAsync();
    }

    /// <summary>
    /// Both radio properties derive from the nullable flag, so both are re-notified before the
    /// report runs.
    /// </summary>
    partial void OnBardanaByPackingChanged(bool? value)
    {
        OnPropertyChanged(nameof(PartyWiseChecked));
        OnPropertyChanged(nameof(PackingWiseChecked));
        _ = RunAsync();
    }

    /// <summary>
    /// The four vehicle register filters go through RerunFromFilter, so the view keeps the cursor
    /// row and nothing runs before initialisation.
    /// </summary>
    partial void OnVehicleFilterChanged(string? value) => RerunFromFilter();

    partial void OnGrNoFilterChanged(string? value) => RerunFromFilter();

    partial void OnDriverFilterChanged(string? value) => RerunFromFilter();

    partial void OnVehicleOnlyChanged(bool value) => RerunFromFilter();

    /// <summary>
    /// The radio properties derive from the mode, so all three are re-notified before the report
    /// runs.
    /// </summary>
    partial void OnNoteSideModeChanged(int value)
    {
        OnPropertyChanged(nameof(NoteAll));
        OnPropertyChanged(nameof(NoteDebit));
        OnPropertyChanged(nameof(NoteCredit));
        _ = RunAsync();
    }

    /// <summary>
    /// Same pattern for the inward/outward register's three views.
    /// </summary>
    partial void OnInOutSideModeChanged(int value)
    {
        OnPropertyChanged(nameof(InOutAll));
        OnPropertyChanged(nameof(InOutInward));
        OnPropertyChanged(nameof(InOutOutward));
        _ = RunAsync();
    }
}
