using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Behaviors;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// A 7.10.1 Register as a screen. Flat one-row-per-line data is assembled the same
/// way for whatever shows it — the only differences here are which grouping and
/// filters make the report's columns, totals and subtotals come out right.
/// </summary>
public partial class SaleRegisterViewModel : ObservableObject, IColumnFilterSource
{
    private readonly MainViewModel main;
    private readonly bool purchase;       // report side
    private readonly bool commission;     // Kaccha Adhati register

    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<SaleRegRowVm> Rows { get; } = new();

    [ObservableProperty] private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty] private DateTime toDate = AppServices.FyEndDt;
    [ObservableProperty] private bool partyWise, dheriWise, monthWise;
    [ObservableProperty] private Account? selectedAccount;
    [ObservableProperty] private SaleRegRowVm? selectedRow;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// The document last opened from the register. Preserved through a refresh so
    /// returning reselects the same row.
    /// </summary>
    private long lastOpenedDocId;
    private bool returning;

    // Which document types and parties to show; all on by default.
    [ObservableProperty] private bool showSelfFormI = true, showRegistered = true, showUnregistered = true;

    // One series set maps to several series codes; "All series" means no filtering.
    public const string AllSeries = "All series";
    public ObservableCollection<string> SeriesSets { get; } = new();
    private List<string> seriesCodesInSet = new(); // empty = no filtering

    /// <summary>
    /// Without this flag, setting SelectedSeriesSet during initialisation would start a lookup and
    /// a rebuild before any rows are fetched.
    /// </summary>
    private bool loadingFilters;   // keeps the series handler quiet while the
                                   // filters are being loaded

    [ObservableProperty] private bool showSeriesFilter;   // only worth showing with
                                                          // >1 series to choose from

    [ObservableProperty] private string? selectedSeriesSet;

    async Task ApplySeriesFilterAsync()
    {
        // A null or "All series" choice leaves the list empty, which BaseFiltered reads as no
        // series filtering at all.
        seriesCodesInSet = SelectedSeriesSet is null or AllSeries
            ? new List<string>()
            : await AppServices.Documents.GetSeriesCodesOfSetAsync(SelectedSeriesSet);
        BuildDisplay();
    }

    // Ordinary purchase register only: include or exclude the Form-J documents.
    [ObservableProperty] private bool includeFormJ;
    public bool ShowFormJFilter => purchase && !commission;

    // Kaccha Adhati only: which side of the bargain to show. Both are on by default.
    [ObservableProperty] private bool showSelfBought = true, showBoughtForPurchaser = true;

    [ObservableProperty] private string totalBags = "", totalQty = "", totalGoods = "", totalOtherExp = "", totalTax = "", totalNet = "";

    List<SaleRegisterRow> lastFlat = new();
    public string Title => commission ? purchase ? "Kaccha Adhati Purchase Register" : "Kaccha Adhati Sale Register"
                         : purchase ? "Purchase - Register" : "Sale - Register";
    public string AccountLabel => purchase ? "Purchase A/c" : "Sale A/c";

    /// <summary>True only for the ordinary sale register — not the purchase one
    /// and not the commission one.</summary>
    public bool IsSale => !purchase && !commission;

    /// <summary>Header of the party column, which depends on the register.</summary>
    public string PartyColumnHeader => !commission ? "Party Name" : purchase ? "Farmer Name" : "Purchaser Name";
    /// <summary>True only on the sale side, Kaccha Adhati — the extra farmer column.
    /// Never the main register; never the other commission report.</summary>
    public bool ShowFarmerColumn => commission && !purchase;
    /// <summary>True only on the purchase side, Kaccha Adhati — the extra purchaser
    /// column, the party being the farmer. Never the main register; never the
    /// other commission report.</summary>
    public bool ShowPurchaserColumn => commission && purchase;
    /// <summary>Bags are shown only on the two commission registers.</summary>
    public bool ShowBagsColumn => commission;
    public bool ShowSelfFilter => commission;
    [ObservableProperty] private SaleRegRowVm? totalRow;

    public event Action? Refreshed;

    public SaleRegisterViewModel(MainViewModel main, bool purchase = false, bool commission = false)
    {
        this.main = main;
        this.purchase = purchase;
        this.commission = commission;
    }

    static Account AllAccount(string label) => new() { Id = 0, Name = label };

    public async Task InitializeAsync(bool monthWise = false, DateTime? from = null, DateTime? to = null)
    {
        try
        {
            Accounts.Add(AllAccount("-- All " + AccountLabel + " --"));
            var list = purchase ? await AppServices.Masters.GetPurchaseAccountsAsync() : await AppServices.Masters.GetSalesAccountsAsync();
            foreach (var a in list) Accounts.Add(a);
            SelectedAccount = Accounts.FirstOrDefault();

            // The series sets load with the series handler kept quiet: "All series"
            // needs no code lookup.
            loadingFilters = true;
            var sets = await AppServices.Documents.GetSeriesSetsAsync();
            SeriesSets.Add(AllSeries);
            foreach (var s in sets) SeriesSets.Add(s);
            SelectedSeriesSet = AllSeries;
            ShowSeriesFilter = sets.Count > 1;
            // Also reset in the finally block, so a failed load cannot leave the series handler
            // switched off for good.
            loadingFilters = false;

            var fy = await AppServices.Masters.GetActiveFiscalYearAsync();
            FromDate = from ?? fy.start.ToDateTime(TimeOnly.MinValue);
            ToDate = to ?? fy.end.ToDateTime(TimeOnly.MinValue);
            MonthWise = monthWise;
        }
        catch { }
        finally { loadingFilters = false; }
        // Only a drill-down, which always passes month-wise or a range, shows data straight away;
        // a plain open waits for the user to press Show.
        if (monthWise || from is not null) await Show();
    }

    // Month-wise grouping switches party and dheri grouping off.
    partial void OnMonthWiseChanged(bool value) { if (value) { PartyWise = false; DheriWise = false; } }

    // The type toggles just re-render; no re-query, everything needed is already here.
    partial void OnShowSelfFormIChanged(bool value) => BuildDisplay();
    partial void OnShowRegisteredChanged(bool value) => BuildDisplay();
    partial void OnShowUnregisteredChanged(bool value) => BuildDisplay();
    partial void OnShowSelfBoughtChanged(bool value) => BuildDisplay();
    partial void OnShowBoughtForPurchaserChanged(bool value) => BuildDisplay();

    // IncludeFormJ only filters the already-fetched rows; so does the series set,
    // except resolving which codes it covers is itself a query.
    partial void OnSelectedSeriesSetChanged(string? value) { if (!loadingFilters) _ = ApplySeriesFilterAsync(); }

    partial void OnIncludeFormJChanged(bool value) => BuildDisplay();

    /// <summary>Drill to the month drawer for the clicked month.</summary>
    public void DrillMonth(SaleRegRowVm row)
    {
        if (!row.IsMonth) return;
        // The drill covers the whole calendar month, e.g. March 2024 gives 1 March to 31 March;
        // AddMonths then AddDays(-1) also gets February right in leap years.
        var start = new DateTime(row.MonthYear, row.MonthNum, 1);
        var end = start.AddMonths(1).AddDays(-1);
        main.OpenSaleRegisterForRange(purchase, start, end);
    }

    /// <summary>Right-click "Go to": opens the row's document.</summary>
    public void OpenDocument(SaleRegRowVm row)
    {
        if (!row.IsDrillable) return;
        lastOpenedDocId = row.DocId;
        main.DrillToDocument(row.DocId, row.DocTypeCode);
    }

    public async Task RefreshAsync() { returning = true; await Show(); }

    [RelayCommand] private void Regroup() => BuildDisplay();

    [RelayCommand]
    private async Task Show()
    {
        // A second Show while one is running is dropped rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Id 0 is the "All" entry, which becomes a null account meaning no account filter.
            var acc = SelectedAccount?.Id > 0 ? SelectedAccount.Id : (long?)null;
            lastFlat = await AppServices.Reports.SaleRegisterDetailAsync(purchase, DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), acc, commission);
            BuildDisplay();
            main.StatusText = $"{(purchase ? "Purchase" : "Sale")} Register: {lastFlat.Count} line(s).";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, AppBrand.Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }

    // Base = the seller-side filters both the display and the ticked PDF should apply — the
    // commission register's own Self/Registered toggles among them, since the ticked PDF is
    // reached right there, underneath them.
    IEnumerable<SaleRegisterRow> BaseFiltered()
    {
        var selfType = purchase ? "FORM_I_CR" : "FORM_I_DR";
        // The self-billed Form-I type depends on the side: the credit type on purchase, the debit
        // type on sale.
        IEnumerable<SaleRegisterRow> rows = !ShowSelfFormI ? lastFlat.Where(r => r.DocTypeCode != selfType) : lastFlat;
        // Registered means a GSTIN that is not blank or whitespace; turning both registered and
        // unregistered off leaves no rows.
        if (!ShowRegistered) rows = rows.Where(r => string.IsNullOrWhiteSpace(r.Gstin));
        if (!ShowUnregistered) rows = rows.Where(r => !string.IsNullOrWhiteSpace(r.Gstin));

        // A set's codes differ year to year, so the filter is "one of them",
        // skipped outright when "All series" is picked.
        if (seriesCodesInSet.Count > 0) rows = rows.Where(r => seriesCodesInSet.Contains(r.SeriesCode));
        // Form-J lines are dropped on the ordinary purchase register unless included; on the other
        // registers they always stay.
        if (ShowFormJFilter && !IncludeFormJ) rows = rows.Where(r => r.DocTypeCode != "FORM_J");

        // Meaningful only on the two commission registers.
        if (ShowSelfFilter)
        {
            if (!ShowSelfBought) rows = rows.Where(r => !r.IsSelfPurchase);
            // With both self toggles off the two filters exclude each other and nothing is shown.
            if (!ShowBoughtForPurchaser) rows = rows.Where(r => r.IsSelfPurchase);
        }
        return rows;
    }

    void BuildDisplay()
    {
        Rows.Clear();
        var grand = new Acc();
        var baseRows = BaseFiltered().ToList();
        // Column filters run after the base filters, so the note compares the shown count against
        // the base-filtered count, not against every fetched line.
        var shown = Filters.Order(Filters.Apply(baseRows, null).ToList());
        HasColumnFilters = Filters.Any;
        FilterNote = Filters.Note(shown.Count, baseRows.Count);

        if (MonthWise)
        {
            // Month rows hold only sums, no data rows, and the month grouping skips party and
            // dheri grouping even if those flags are still set.
            foreach (var g in shown.GroupBy(r => new { r.Date.Year, r.Date.Month }).OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month))
            {
                var month = new Acc();
                foreach (var r in g) { month.Add(r); grand.Add(r); }
                Rows.Add(MonthRow(g.Key.Year, g.Key.Month, month));
            }
            SetTotals(grand);
            SelectAndSignal();
            return;
        }

        // Party outer, commodity inner: each commodity gets a subtotal inside its party, then the
        // party gets its own total.
        if (PartyWise && DheriWise)
        {
            foreach (var party in shown.GroupBy(r => r.Party).OrderBy(g => g.Key))
            {
                var partyAcc = new Acc();
                foreach (var item in party.GroupBy(r => r.Commodity).OrderBy(g => g.Key))
                {
                    var itemAcc = new Acc();
                    foreach (var r in InOrder(item)) { Rows.Add(DataRow(r)); itemAcc.Add(r); partyAcc.Add(r); grand.Add(r); }
                    Rows.Add(SummaryRow("Subtotal", "", item.Key, itemAcc));
                }
                Rows.Add(SummaryRow("Subtotal", party.Key + " - Total", "", partyAcc));
            }
        }
        else if (PartyWise || DheriWise)
        {
            Func<SaleRegisterRow, string> key = PartyWise ? r => r.Party : r => r.Commodity;
            foreach (var g in shown.GroupBy(key).OrderBy(g => g.Key))
            {
                var sub = new Acc();
                foreach (var r in InOrder(g)) { Rows.Add(DataRow(r)); sub.Add(r); grand.Add(r); }
                // The label goes in the column the grouping is by, so a party total sits under
                // Party and a commodity total under Commodity.
                Rows.Add(SummaryRow("Subtotal", PartyWise ? g.Key + " - Total" : "", DheriWise ? g.Key + " - Total" : "", sub));
            }
        }
        else
        {
            foreach (var r in InOrder(shown)) { Rows.Add(DataRow(r)); grand.Add(r); }
        }
        SetTotals(grand);
        SelectAndSignal();
    }

    void SelectAndSignal()
    {
        // The remembered document survives only a refresh started by RefreshAsync; any other
        // rebuild, such as a toggle or a regroup, forgets it so the first data row is selected
        // instead.
        if (!returning) lastOpenedDocId = 0;
        returning = false;
        // Falls back to the first data row when the remembered document is gone or filtered out;
        // with no data rows the selection becomes null.
        SelectedRow = Rows.FirstOrDefault(r => r.IsDrillable && r.DocId == lastOpenedDocId)
                      ?? Rows.FirstOrDefault(r => r.RowKind == "Data");
        Refreshed?.Invoke();
    }

    void SetTotals(Acc grand)
    {
        TotalBags = Bag(grand.Bags);
        TotalQty = Qty(grand.Qty);
        TotalGoods = Money(grand.Goods);
        TotalOtherExp = Money(grand.OtherExp);
        TotalTax = Money(grand.Tax);
        TotalNet = Money(grand.Net);
        // The total row is kept apart from Rows and only its text fields feed the report totals.
        TotalRow = SummaryRow("Total", "", "", grand);
    }

    static SaleRegRowVm MonthRow(int year, int month, Acc a) => new()
    {
        RowKind = "Month", MonthYear = year, MonthNum = month, Party = new DateTime(year, month, 1).ToString("MMMM yyyy"),
        Bags = Bag(a.Bags), Qty = Qty(a.Qty), Goods = Money(a.Goods),
        OtherExp = a.OtherExp == 0 ? "" : Money(a.OtherExp), Tax = a.Tax == 0 ? "" : Money(a.Tax), Net = Money(a.Net)
    };

    static SaleRegRowVm DataRow(SaleRegisterRow r) => new()
    {
        RowKind = "Data", DocId = r.DocId, DocTypeCode = r.DocTypeCode, Date = r.Date.ToString("dd-MM-yyyy"), No = r.DocNo,
        Party = r.Party, Farmer = r.Farmer, Purchaser = r.Purchaser, Gstin = r.Gstin, Commodity = r.Commodity,
        Bags = Bag(r.Bags), Qty = Qty(r.Qty), Goods = Money(r.Goods), OtherExp = r.OtherExp == 0 ? "" : Money(r.OtherExp),
        TaxPercent = r.TaxPercent == 0 ? "" : r.TaxPercent.ToString("0.##"), Tax = r.Tax == 0 ? "" : Money(r.Tax), Net = Money(r.Net)
    };

    static SaleRegRowVm SummaryRow(string kind, string party, string commodity, Acc a) => new()
    {
        RowKind = kind == "Total" ? "Total" : "Subtotal", Party = party, Commodity = commodity,
        Bags = Bag(a.Bags), Qty = Qty(a.Qty), Goods = Money(a.Goods),
        OtherExp = a.OtherExp == 0 ? "" : Money(a.OtherExp), Tax = a.Tax == 0 ? "" : Money(a.Tax), Net = Money(a.Net)
    };

    static string Money(decimal v) => v.ToString("N2");
    /// <summary>
    /// Qty keeps three decimals, e.g. 1234.5 shows as 1,234.500, and zero shows blank.
    /// </summary>
    static string Qty(decimal v) => v == 0 ? "" : v.ToString("N3");
    /// <summary>
    /// Bags show up to two decimals with no trailing zeros, e.g. 12.50 shows as 12.5.
    /// </summary>
    static string Bag(decimal v) => v == 0 ? "" : v.ToString("#,##0.##");

    // One fixed set of filterable columns, so neither this vm nor the ticked PDF can
    // ask for a column that isn't there.
    ColumnFilterSet<SaleRegisterRow> BuildFilterColumns() => new(new Dictionary<string, ColumnFilterSet<SaleRegisterRow>.Column>
    {
        ["Date"] = new("Date", r => r.Date.ToString("dd-MM-yyyy"), r => r.Date),
        ["No"] = new("No.", r => r.DocNo, r => r.DocNo),
        ["Farmer"] = new("Farmer Name", r => r.Farmer, r => r.Farmer),
        ["Party"] = new(PartyColumnHeader, r => r.Party, r => r.Party),
        ["Purchaser"] = new("Purchaser Name", r => r.Purchaser, r => r.Purchaser),
        ["Gstin"] = new("GST/TIN No", r => r.Gstin, r => r.Gstin),
        ["Commodity"] = new("Commodity", r => r.Commodity, r => r.Commodity),
        ["TaxPercent"] = new("GST%", r => r.TaxPercent == 0 ? "" : r.TaxPercent.ToString("0.##"), r => r.TaxPercent),
    });

    ColumnFilterSet<SaleRegisterRow>? filters;   // lazy: built above, and the
                                                 // getter is how it's reached
    [ObservableProperty] private bool hasColumnFilters;

    /// <summary>
    /// Built on first use; PartyColumnHeader is fixed from the constructor flags, so a header read
    /// then does not go stale.
    /// </summary>
    ColumnFilterSet<SaleRegisterRow> Filters => filters ??= BuildFilterColumns();

    /// <summary>Date order within a group, unless a column sort is set — then the
    /// rows keep the order that sort gave them.</summary>
    IEnumerable<SaleRegisterRow> InOrder(IEnumerable<SaleRegisterRow> rows)
        => Filters.SortKey is not null ? rows : rows.OrderBy(r => r.Date);   // ⇅ sort wins

    // Each column's value list is drawn from the base-filtered rows.
    public bool KnowsColumn(string key) => Filters.Knows(key);
    public bool IsColumnFiltered(string key) => Filters.IsOn(key);

    public IReadOnlyCollection<string> ChosenValues(string key) => Filters.Chosen(key);

    /// <summary>
    /// Value lists come from the base-filtered rows, so a value hidden by a type or series toggle
    /// is not offered.
    /// </summary>
    public IReadOnlyList<string> ValuesFor(string key) => Filters.Values(BaseFiltered(), key);

    public void SetColumnFilter(string key, IReadOnlyList<string> values)
    {
        // The rebuild runs only when the filter set reports a change.
        if (Filters.Set(key, values)) BuildDisplay();
    }

    public bool CanSortFromFunnel => true;

    public void SortColumn(string key, bool ascending)
    {
        if (Filters.Sort(key, ascending)) BuildDisplay();
    }

    [RelayCommand]
    private void ClearColumnFilters()
    {
        if (Filters.Clear()) BuildDisplay();
    }

    [ObservableProperty] private string filterNote = "";

    // The rows ticked in the grid, as the grid hands them down.
    List<SaleRegRowVm> ticked = new();
    [ObservableProperty] private bool hasTicks;
    [ObservableProperty] private string tickNote = "";

    /// <summary>The grid hands down its own ticked rows; their sums make the tick note.</summary>
    public void SetTicked(IReadOnlyList<SaleRegRowVm> rows)
    {
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        // The note sums units, qty, goods and net only; the ticked report totals also add other
        // expenses and tax.
        TickNote = !HasTicks ? "" : TickMath.Note(ticked.Count, ("Units", Bag(TickMath.Sum(ticked, r => r.Bags))),
            ("Qty", Qty(TickMath.Sum(ticked, r => r.Qty))), ("Goods", Money(TickMath.Sum(ticked, r => r.Goods))), ("Net", Money(TickMath.Sum(ticked, r => r.Net))));
    }

    public event Action? ClearTicksRequested;

    [RelayCommand] private void ClearTicks() => ClearTicksRequested?.Invoke();

    [RelayCommand]
    private void EmailReport()
    {
        var report = BuildReport();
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
        var range = ReportDatePrompt.AskRange(false);
        if (range is not null) { FromDate = range.Value.From; ToDate = range.Value.To; await Show(); }
    }

    [RelayCommand]
    private async Task PrintReport()
    { try { if (Rows.Count == 0) return; var doc = await PdfExporter.BuildReportModelAsync(BuildReport()); if (ReportPrinter.Print(doc, doc.Title)) main.StatusText = "Sent to printer."; } catch (Exception ex) { MessageBox.Show(ex.Message, AppBrand.Title, MessageBoxButton.OK, MessageBoxImage.Error); } }

    /// <summary>
    /// An empty grid first triggers a Show, so saving a PDF can fetch data; the printer and Excel
    /// paths just return instead.
    /// </summary>
    [RelayCommand]
    private async Task Print()
    { try { if (Rows.Count == 0) await Show(); if (Rows.Count == 0) return; var path = await PdfExporter.ExportReportAsync(BuildReport(), true); main.StatusText = "PDF saved: " + path; } catch (Exception ex) { MessageBox.Show(ex.Message, AppBrand.Title, MessageBoxButton.OK, MessageBoxImage.Error); } }

    [RelayCommand]
    private async Task ExportExcel()
    { try { if (Rows.Count == 0) return; var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), true); main.StatusText = "Exported: " + path; } catch (Exception ex) { MessageBox.Show(ex.Message, AppBrand.Title, MessageBoxButton.OK, MessageBoxImage.Error); } }

    ReportResult BuildReport()
    {
        var cols = new List<ReportColumn>
        {
            new("date", "Date", false, false, 0.8, 0, 0, false, false),
            new("no", "No.", false, false, 1, 0, 0, false, false),
        };
        if (ShowFarmerColumn) cols.Add(new("farmer", "Farmer Name", false, false, 1.7, 0, 2, false, false));
        cols.Add(new("party", PartyColumnHeader, false, false, 1.7, 0, 2, false, false));
        if (ShowPurchaserColumn) cols.Add(new("purchaser", "Purchaser Name", false, false, 1.7, 0, 2, false, false));
        cols.Add(new("gstin", "GSTIN", false, false, 1.4, 0, 2, false, false));
        cols.Add(new("item", "Commodity", false, false, 1.3, 0, 2, false, false));
        if (ShowBagsColumn) cols.Add(new("bags", "Units", false, true, 0.7, 0, 2, false, false));
        cols.AddRange(new List<ReportColumn>
        {
            new("qty", "Qty", false, true, 0.8, 0, 2, false, false),
            new("goods", "Goods Total", true, false, 1, 0, 2, false, false),
            new("exp", "Other Exp", true, false, 1, 0, 2, false, false),
            new("pct", "GST%", false, true, 0.55, 0, 0, false, false),
            new("tax", "Tax Amount", true, false, 1, 0, 0, false, false),
            new("net", "Net Amount", true, false, 1, 0, 0, false, false),
        });

        // With no ticks the report takes every shown row, month and subtotal rows included, but
        // not the grand total row, which the totals line replaces; with ticks it takes exactly the
        // ticked rows in the order the grid handed them down.
        IEnumerable<SaleRegRowVm> source = !HasTicks ? Rows.Where(r => r.RowKind != "Total") : ticked;
        var rows = source.Select(r =>
        {
            var d = new Dictionary<string, string>
            {
                ["date"] = r.Date, ["no"] = r.No, ["party"] = r.Party, ["gstin"] = r.Gstin, ["item"] = r.Commodity,
                ["farmer"] = r.Farmer, ["purchaser"] = r.Purchaser, ["bags"] = r.Bags, ["qty"] = r.Qty, ["goods"] = r.Goods,
                ["exp"] = r.OtherExp, ["pct"] = r.TaxPercent, ["tax"] = r.Tax, ["net"] = r.Net,
            };
            // Any row that is not a data row, whether month or subtotal, is printed bold.
            if (r.RowKind != "Data") d["__bold"] = "1";
            return d;
        }).ToList();

        var totals = !HasTicks
            ? new Dictionary<string, string>
            {
                ["item"] = "Total", ["bags"] = TotalBags, ["qty"] = TotalQty, ["goods"] = TotalGoods,
                ["exp"] = TotalOtherExp, ["tax"] = TotalTax, ["net"] = TotalNet,
            }
            : new Dictionary<string, string>
            {
                ["item"] = $"Ticked ({ticked.Count})",
                ["bags"] = Bag(TickMath.Sum(ticked, r => r.Bags)),
                ["qty"] = Qty(TickMath.Sum(ticked, r => r.Qty)),
                ["goods"] = Money(TickMath.Sum(ticked, r => r.Goods)),
                ["exp"] = Money(TickMath.Sum(ticked, r => r.OtherExp)),
                ["tax"] = Money(TickMath.Sum(ticked, r => r.Tax)),
                ["net"] = Money(TickMath.Sum(ticked, r => r.Net)),
            };

        var sub = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}";
        if (SelectedAccount?.Id > 0) sub += "   ·   " + AccountLabel + ": " + SelectedAccount.Name;
        if (ShowFormJFilter && IncludeFormJ) sub += "   ·   incl. Form-J";
        // The note appears only when exactly one side is shown; both on is the default, and both
        // off shows nothing.
        if (ShowSelfFilter && ShowSelfBought != ShowBoughtForPurchaser)
            sub += "   ·   " + (ShowSelfBought ? "Self (own account) only" : "For purchasers only");
        if (FilterNote.Length > 0) sub += "   ·   " + FilterNote;
        if (HasTicks) sub += "   ·   " + TickNote;

        return new ReportResult { Title = Title, SubTitle = sub, Columns = cols, Rows = rows, Totals = totals };
    }

    [RelayCommand]
    private void Close() => main.GoBack();

    /// <summary>
    /// Running sums for one group; each data row is added once to every level it belongs to, so
    /// subtotals and grand totals agree.
    /// </summary>
    sealed class Acc
    {
        public decimal Bags, Qty, Goods, OtherExp, Tax, Net;

        public void Add(SaleRegisterRow r)
        {
            Bags += r.Bags;
            Qty += r.Qty;
            Goods += r.Goods;
            OtherExp += r.OtherExp;
            Tax += r.Tax;
            Net += r.Net;
        }
    }
}
