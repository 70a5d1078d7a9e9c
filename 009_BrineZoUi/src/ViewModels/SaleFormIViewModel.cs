/*
 * Builds a sale or purchase report over a date range, picked at construction. The constructor
 * chooses the matching document types, Show loads the flat rows for the ticked types into
 * lastFlat, and BuildDisplay turns that list into grid rows. The grid can be grouped by party, by
 * commodity or both, with subtotals and a grand total. Column filters and sorts only re-run
 * BuildDisplay over lastFlat, without reloading. BuildReport feeds print, PDF, Excel, email and
 * WhatsApp alike, and uses the ticked grid rows instead of the whole grid whenever any are ticked.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Ui.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Form-I «Sale Report» / «Purchase Report» — commodity sale/purchase
/// voucher lines for a date range, optionally grouped by party and/or commodity.
/// </summary>
public partial class SaleFormIViewModel : ObservableObject, IColumnFilterSource
{
    /// <summary>
    /// Host view model, used for the status bar text, drilling into a voucher and going back.
    /// </summary>
    private readonly MainViewModel main;
    /// <summary>
    /// Fixed at construction; it decides which document types are offered and the report title.
    /// </summary>
    private readonly bool purchase;

    /// <summary>
    /// BuildDisplay reads this with DheriWise: both on nests party then commodity, one on groups by
    /// that key alone, neither gives a plain list.
    /// </summary>
    [ObservableProperty] private bool partyWise;
    [ObservableProperty] private bool dheriWise;
    /// <summary>
    /// Guards Show against a second load starting while one is still awaited.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// The grand total as a grid row, held apart from Rows rather than added to it.
    /// </summary>
    [ObservableProperty] private SaleRowVm? totalRow;
    [ObservableProperty] private bool hasColumnFilters;
    [ObservableProperty] private bool hasTicks;

    /// <summary>Document types offered — exactly those that use this form.</summary>
    public ObservableCollection<DocTypePick> DocTypeOptions { get; } = new();
    /// <summary>
    /// Data rows plus their subtotal rows, rebuilt from scratch by each BuildDisplay.
    /// </summary>
    public ObservableCollection<SaleRowVm> Rows { get; } = new();

    /// <summary>
    /// Starts at the application's fiscal-year bounds until InitializeAsync or ChangeDate replaces
    /// it.
    /// </summary>
    [ObservableProperty]
    private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty]
    private DateTime toDate = AppServices.FyEndDt;
    /// <summary>
    /// Grand totals pre-formatted at the end of BuildDisplay; BuildReport reuses them for the
    /// totals line when nothing is ticked.
    /// </summary>
    [ObservableProperty] private string totalBags = "";
    [ObservableProperty] private string totalQty = "";
    [ObservableProperty] private string totalAmount = "";
    [ObservableProperty] private string totalDami = "";
    [ObservableProperty] private string totalLabour = "";
    [ObservableProperty] private string totalAuction = "";
    [ObservableProperty] private string totalDalali = "";
    [ObservableProperty] private string totalOthers = "";
    [ObservableProperty] private string totalTax = "";
    [ObservableProperty] private string totalNet = "";

    /// <summary>Full result of the last load — the filter narrows this, it never goes back to disk.</summary>
    private List<SaleFormIRow> lastFlat = new();

    /// <summary>Column filters on date, doc no, party and commodity.</summary>
    private readonly ColumnFilterSet<SaleFormIRow> filters = new(new Dictionary<string, ColumnFilterSet<SaleFormIRow>.Column>
    {
        ["Date"] = new("Date", r => r.Date.ToString("dd-MM-yyyy"), r => r.Date),
        ["DocNo"] = new("Doc No", r => r.DocNo, r => r.DocNo),
        ["Party"] = new("Party Name", r => r.Party, r => r.Party),
        ["Commodity"] = new("Commodity", r => r.Commodity, r => r.Commodity),
    });
    /// <summary>The column filters in force, in words — blank when there are none.</summary>
    [ObservableProperty] private string filterNote = "";

    public SaleFormIViewModel(MainViewModel main, bool purchase = false)
    {
        this.main = main;
        this.purchase = purchase;
        // Sale mode takes debit-side types tagged SALES with outward stock; purchase mode takes
        // credit-side types tagged PURCHASES with inward stock; types with no stock direction
        // qualify in either mode.
        var side = purchase ? PartySide.Credit : PartySide.Debit;
        var goodsTag = purchase ? "PURCHASES" : "SALES";
        var direction = purchase ? StockDirection.In : StockDirection.Out;
        foreach (var d in DocTypes.All.Values
                     .Where(c => c.Kind == DocKind.Goods && c.PartySide == side
                              && c.GoodsTag == goodsTag
                              && (c.Stock == direction || c.Stock is null)
                              && c.Code != "FORM_J")                   // J gets its own form
                     .OrderBy(c => c.ShortName))
        {
            // Every option starts selected, so the first Show covers all matching types.
            DocTypeOptions.Add(new DocTypePick
            {
                Code = d.Code, Name = d.ShortName, IsSelected = true
            });
        }
    }

    public string Title => purchase ? "Purchase Report" : "Sale Report";

    /// <summary>Sets the date range to the active fiscal year; keeps the defaults if that fails.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            // On any failure the catch below leaves the fiscal-year defaults from the field
            // initialisers in place.
            var fy = await AppServices.Masters.GetActiveFiscalYearAsync();
            // The DateOnly bounds become midnight DateTimes, which is all the date pickers and the
            // later DateOnly conversion need.
            FromDate = fy.start.ToDateTime(TimeOnly.MinValue);
            ToDate = fy.end.ToDateTime(TimeOnly.MinValue);
        }
        catch
        {
        }
    }

    // ---------------- ticking ----------------
    /// <summary>Rows ticked in the grid — empty means nothing ticked.</summary>
    private List<SaleRowVm> ticked = new();
    /// <summary>The ✓ total while rows are ticked, also carried onto the print.</summary>
    [ObservableProperty] private string tickNote = "";

    /// <summary>Takes the rows ticked in the grid and refreshes the ✓ note.</summary>
    public void SetTicked(IReadOnlyList<SaleRowVm> rows)
    {
        // Copies the list, so the tick set stays as it was passed even if the caller's list is
        // later changed.
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        // Empty when nothing is ticked; otherwise a note built from the ticked count and sums of
        // units, quantity, amount and net, formatted like the grid.
        TickNote = !HasTicks
            ? ""
            : TickMath.Note(ticked.Count,
                ("Units", Cnt(TickMath.Sum(ticked, r => r.Bags))),
                ("Qty", Qty(TickMath.Sum(ticked, r => r.Qty))),
                ("Amount", Money(TickMath.Sum(ticked, r => r.Amount))),
                ("Net", Money(TickMath.Sum(ticked, r => r.Net))));
    }
    /// <summary>Asks the host screen to clear its tick boxes — the toolbar owns them.</summary>
    [RelayCommand]
    private void ClearTicks() => ClearTicksRequested?.Invoke();
    /// <summary>Host screen's hook for «Clear ticks».</summary>
    public event Action? ClearTicksRequested;

    [RelayCommand]
    private void EmailReport()
    {
        // Built from the current grid, ticks and filters, so the email matches what the screen
        // shows.
        var model = BuildReport();
        ReportEmail.Compose(model.Title, model);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var model = BuildReport();
        await ReportWhatsApp.SendAsync(model.Title, model);
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // A null range means the prompt was cancelled, and the dates stay as they were.
        var range = ReportDatePrompt.AskRange(false);
        if (range is null) return;
        FromDate = range.Value.From;
        ToDate = range.Value.To;
        // Reloads at once so the grid matches the new range.
        await Show();
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Unlike Print, this does not load first; an empty grid prints nothing.
            if (Rows.Count == 0) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            // The status line changes only when the printer call reports success.
            if (ReportPrinter.Print(model, model.Title))
                main.StatusText = "Sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task Print()
    {
        try
        {
            // An empty grid triggers one load; if that still gives no rows, no PDF is made.
            if (Rows.Count == 0) { await Show(); if (Rows.Count == 0) return; }
            var path = await PdfExporter.ExportReportAsync(BuildReport(), true);
            main.StatusText = $"PDF saved: {path}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task Show()
    {
        // A click during a load returns here; the early return inside try further down still
        // reaches finally, so IsBusy is always reset.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var picked = DocTypeOptions.Where(o => o.IsSelected).Select(o => o.Code).ToList();
            if (picked.Count == 0)
            {
                MessageBox.Show("Select at least one document type.", "Manditally",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // lastFlat is replaced only when the load succeeds; on an exception the previous data
            // and grid stay as they were.
            lastFlat = await AppServices.Reports.SaleFormIAsync(
                picked, DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));
            // The column filters and sort already in force are applied to the new data.
            BuildDisplay();
            // The count is of the full loaded result, not the filtered lines.
            main.StatusText = $"{Title}: {lastFlat.Count} line(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Rebuild the grid from <see cref="lastFlat"/> — grouping, subtotals and grand total.</summary>
    private void BuildDisplay()
    {
        Rows.Clear();
        var grand = new Acc();
        // Filters narrow lastFlat and then set its order; the view and full counts feed the filter
        // note, for example shown 12 of 40.
        var view = Filters.Order(Filters.Apply(lastFlat).ToList());
        HasColumnFilters = Filters.Any;
        FilterNote = Filters.Note(view.Count, lastFlat.Count);

        // With parties A and B, where A has commodities X and Y, the grid reads: A/X lines, X
        // subtotal, A/Y lines, Y subtotal, A total, then B's groups likewise.
        if (PartyWise && DheriWise)
        {
            // Party → Commodity, a commodity subtotal under each commodity,
            // and a party subtotal under each party.
            foreach (var party in view.GroupBy(r => r.Party).OrderBy(g => g.Key))
            {
                var partyAcc = new Acc();
                foreach (var item in party.GroupBy(r => r.Commodity).OrderBy(g => g.Key))
                {
                    var itemAcc = new Acc();
                    // Each data row is added to all three accumulators, so commodity subtotals,
                    // party totals and the grand total are built from the same rows.
                    foreach (var r in InOrder(item)) { Rows.Add(DataRow(r));
                        itemAcc.Add(r); partyAcc.Add(r); grand.Add(r); }
                    Rows.Add(SummaryRow("Subtotal", "", item.Key, itemAcc, strong: false));
                }
                Rows.Add(SummaryRow("Subtotal", $"{party.Key} — Total", "", partyAcc, strong: true));
            }
        }
        else if (PartyWise || DheriWise)
        {
            // One-level grouping uses party when PartyWise is on, otherwise commodity.
            Func<SaleFormIRow, string> key = PartyWise ? r => r.Party : r => r.Commodity;
            foreach (var g in view.GroupBy(key).OrderBy(g => g.Key))
            {
                var acc = new Acc();
                foreach (var r in InOrder(g))
                {
                    Rows.Add(DataRow(r));
                    acc.Add(r);
                    grand.Add(r);
                }
                // The label goes in the column that was grouped on; the other column stays blank.
                Rows.Add(SummaryRow("Subtotal",
                    PartyWise ? $"{g.Key} — Total" : "",
                    DheriWise ? $"{g.Key} — Total" : "",
                    acc, strong: true));
            }
        }
        else
        {
            // Without grouping, rows follow date order unless a column sort is set.
            foreach (var r in InOrder(view))
            {
                Rows.Add(DataRow(r));
                grand.Add(r);
            }
        }

        // The grand total covers only the filtered view, so it follows the column filters.
        TotalRow = SummaryRow("Total", "", "", grand, strong: true);
        TotalBags = Cnt(grand.Bags);
        TotalQty = Qty(grand.Qty);
        TotalAmount = Money(grand.Amount);
        TotalDami = Money(grand.Dami);
        TotalLabour = Money(grand.Labour);
        TotalAuction = Money(grand.Auction);
        TotalDalali = Money(grand.Dalali);
        TotalOthers = Money(grand.Others);
        TotalTax = Money(grand.Tax);
        TotalNet = Money(grand.Net);
    }

    // ---------------- open the voucher behind a row ----------------
    /// <summary>
    /// Double-click (or Enter) on a row jumps to the voucher it came
    /// from — only a drillable row has one, so subtotals and the total
    /// do nothing.
    /// </summary>
    public void OpenDocument(SaleRowVm? row)
    {
        // Subtotal and total rows fail the IsDrillable pattern, as does a null row, and nothing
        // happens.
        if (row is not { IsDrillable: true } r) return;
        // So the report is still there when the user comes back.
        LandOnRows = true;
        DrilledRow = r;
        // The drill uses the voucher id and type code copied onto the row by DataRow.
        main.DrillToDocument(r.DocId, r.DocTypeCode);
    }

    /// <summary>
    /// The drill left this report open behind it — the next screen's
    /// Back button lands on its rows, not the filter boxes.
    /// </summary>
    public bool LandOnRows { get; set; }

    /// <summary>The voucher the drill was opened for — its row gets focus.</summary>
    public SaleRowVm? DrilledRow { get; private set; }

    // ---------------- numbers ----------------
    private static SaleRowVm DataRow(SaleFormIRow r) => new()
    {
        RowKind = "Data",
        Date = r.Date.ToString("dd-MM-yyyy"),
        DocNo = r.DocNo,
        DocId = r.DocId, DocTypeCode = r.DocTypeCode,
        Party = r.Party,
        Commodity = r.Commodity,
        Bags = Cnt(r.Bags),
        Extra = Cnt(r.Extra),
        Qty = Qty(r.Qty),
        Amount = Money(r.Amount),
        Dami = Money(r.Dami),
        Labour = Money(r.Labour),
        Auction = Money(r.Auction),
        Dalali = Money(r.Dalali),
        Others = Money(r.Others),
        Tax = Money(r.Tax),
        Net = Money(r.Net),
    };

    /// <summary>
    /// RowKind is Total only when kind is Total and strong is set; every other combination gives
    /// Subtotal. Date and DocNo are left unset.
    /// </summary>
    private static SaleRowVm SummaryRow(string kind, string party, string commodity,
        Acc a, bool strong) => new()
    {
        RowKind = strong ? (kind == "Total" ? "Total" : "Subtotal") : "Subtotal",
        Party = party,
        Commodity = commodity,
        Bags = Cnt(a.Bags),
        Extra = Cnt(a.Extra),
        Qty = Qty(a.Qty),
        Amount = Money(a.Amount),
        Dami = Money(a.Dami),
        Labour = Money(a.Labour),
        Auction = Money(a.Auction),
        Dalali = Money(a.Dalali),
        Others = Money(a.Others),
        Tax = Money(a.Tax),
        Net = Money(a.Net),
    };

    /// <summary>
    /// N2 gives two decimals with group separators in the current culture, so 1234.5 shows as
    /// 1,234.50 in a culture using commas.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2");
    private static string Qty(decimal v) => v.ToString("N2");
    /// <summary>
    /// Counts drop trailing zeros: 12.50 shows as 12.5 and 12 shows as 12.
    /// </summary>
    private static string Cnt(decimal v) => v.ToString("0.##");

    /// <summary>
    /// Running sums of the eleven numeric fields of a report line, one instance for each group
    /// level and one for the grand total.
    /// </summary>
    private sealed class Acc
    {
        public decimal Bags, Extra, Qty, Amount, Dami, Labour, Auction, Dalali,
                       Others, Tax, Net;
        public void Add(SaleFormIRow r)
        {
            Bags += r.Bags; Extra += r.Extra; Qty += r.Qty; Amount += r.Amount;
            Dami += r.Dami; Labour += r.Labour; Auction += r.Auction;
            Dalali += r.Dalali; Others += r.Others; Tax += r.Tax; Net += r.Net;
        }
    }

    // ---------------- column filters ----------------
    private ColumnFilterSet<SaleFormIRow> Filters => filters;
    /// <summary>A filter gives its order; with none, the date keeps its place first.</summary>
    private IEnumerable<SaleFormIRow> InOrder(IEnumerable<SaleFormIRow> rows) =>
        Filters.SortKey is not null ? rows : rows.OrderBy(r => r.Date);
    public bool KnowsColumn(string key) => Filters.Knows(key);
    public bool IsColumnFiltered(string key) => Filters.IsOn(key);
    public IReadOnlyCollection<string> ChosenValues(string key) => Filters.Chosen(key);
    /// <summary>
    /// Offered values come from the full loaded result, not the already narrowed view.
    /// </summary>
    public IReadOnlyList<string> ValuesFor(string key) => Filters.Values(lastFlat, key);
    public bool CanSortFromFunnel => true;

    public void SetColumnFilter(string key, IReadOnlyList<string> values)
    {
        // The grid is rebuilt only when the filter set reports a change.
        if (Filters.Set(key, values)) BuildDisplay();
    }
    public void SortColumn(string key, bool ascending)
    {
        if (Filters.Sort(key, ascending)) BuildDisplay();
    }
    [RelayCommand]
    private void ClearColumnFilters() { if (Filters.Clear()) BuildDisplay(); }

    // ---------------- print / export ----------------
    /// <summary>
    /// The grid as report columns — same values the screen shows; only the
    /// ticked rows when any are ticked.
    /// </summary>
    private ReportResult BuildReport()
    {
        // These keys must match the row dictionary keys below; a key with no column here is left
        // out of the output.
        var columns = new List<ReportColumn>
        {
            new("date", "Date", false, false, 1.0),
            new("docno", "Doc No", false, false, 0.9),
            new("party", "Party Name", false, false, 2.0),
            new("commodity", "Commodity", false, false, 1.4),
            new("bags", "Units", false, true, 0.75),
            new("qty", "Quantity", false, true, 0.9),
            new("amount", "Amount", true, false, 1.4),
            new("dami", "Dami", true, false, 1.0),
            new("labour", "Labour", true, false, 1.0),
            new("auction", "Auction", true, false, 1.0),
            new("dalali", "Dalali", true, false, 1.0),
            new("others", "Others", true, false, 1.0),
            new("tax", "Tax Amount", true, false, 1.0),
            new("net", "Net Amount", true, false, 1.4),
        };

        // Ticked rows stand in for the whole grid; otherwise every grid row goes out, with
        // subtotals included.
        var rows = (HasTicks ? ticked : Rows.Where(r => r.RowKind != "Total"))
            .Select(r =>
            {
                var d = new Dictionary<string, string>
                {
                    ["date"] = r.Date,
                    ["docno"] = r.DocNo,
                    ["party"] = r.Party,
                    ["commodity"] = r.Commodity,
                    ["bags"] = r.Bags,
                    // Carried for the print only; no column on this form takes it.
                    ["extra"] = r.Extra,
                    ["qty"] = r.Qty,
                    ["amount"] = r.Amount,
                    ["dami"] = r.Dami,
                    ["labour"] = r.Labour,
                    ["auction"] = r.Auction,
                    ["dalali"] = r.Dalali,
                    ["others"] = r.Others,
                    ["tax"] = r.Tax,
                    ["net"] = r.Net,
                };
                // Subtotal rows carry a bold flag for the output.
                if (r.RowKind != "Data") d["__bold"] = "1";
                return d;
            })
            .ToList();

        Dictionary<string, string> totals;
        // Unticked output reuses the grand totals from BuildDisplay; ticked output sums only the
        // ticked rows.
        if (!HasTicks)
            totals = new()
            {
                ["party"] = "Total", ["bags"] = TotalBags, ["extra"] = "",
                ["qty"] = TotalQty, ["amount"] = TotalAmount, ["dami"] = TotalDami,
                ["labour"] = TotalLabour, ["auction"] = TotalAuction, ["dalali"] = TotalDalali,
                ["others"] = TotalOthers, ["tax"] = TotalTax, ["net"] = TotalNet
            };
        else totals = new()
        {
            ["party"] = $"Ticked ({ticked.Count})",
            ["bags"] = Cnt(TickMath.Sum(ticked, r => r.Bags)),
            ["extra"] = "",
            ["qty"] = Qty(TickMath.Sum(ticked, r => r.Qty)),
            ["amount"] = Money(TickMath.Sum(ticked, r => r.Amount)),
            ["dami"] = Money(TickMath.Sum(ticked, r => r.Dami)),
            ["labour"] = Money(TickMath.Sum(ticked, r => r.Labour)),
            ["auction"] = Money(TickMath.Sum(ticked, r => r.Auction)),
            ["dalali"] = Money(TickMath.Sum(ticked, r => r.Dalali)),
            ["others"] = Money(TickMath.Sum(ticked, r => r.Others)),
            ["tax"] = Money(TickMath.Sum(ticked, r => r.Tax)),
            ["net"] = Money(TickMath.Sum(ticked, r => r.Net))
        };

        // The subtitle is the date range as dd-MM-yyyy, followed by the filter note and the tick
        // note when each is present.
        return new ReportResult
        {
            Title = Title,
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}"
                     + (FilterNote.Length > 0 ? $"   ·   {FilterNote}" : "")
                     + (HasTicks ? $"   ·   {TickNote}" : ""),
            Columns = columns,
            Rows = rows,
            Totals = totals,
        };
    }

    /// <summary>
    /// Null becomes empty, and a value holding a comma is wrapped in double quotes, so a,b becomes
    /// "a,b".
    /// </summary>
    private static string Csv(string? s) =>
        s is null ? "" : s.Contains(',') ? $"\"{s}\"" : s;

    // ------- Excel -------
    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            // An empty grid exports nothing and does not trigger a load.
            if (Rows.Count == 0) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            main.StatusText = $"Exported: {path}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Leaves the report through the host's back navigation.
    /// </summary>
    [RelayCommand]
    private void Close() => main.GoBack();
}
