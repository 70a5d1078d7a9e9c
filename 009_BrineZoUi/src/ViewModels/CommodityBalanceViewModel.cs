/*
 * Loads the commodity list, fiscal-year dates and group setting, then Show fetches balance rows
 * from the reports service and turns them into display rows with preformatted strings. Rows are
 * laid out either flat or grouped by item group with header and subtotal rows, and a grand Total
 * row comes last. The overall totals are kept as bound string properties and reused by
 * BuildReport, which feeds the email, WhatsApp, print, PDF and Excel commands. The page passes
 * Ctrl-ticked rows through SetTicked, and while any are ticked, exports cover only those rows with
 * a summed total. Grouped layout needs InitializeAsync to have run, since only it sets
 * GroupEnabled and itemGroupMap.
 */
using System.Collections.ObjectModel;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class CommodityBalanceViewModel : ObservableObject
{
    /// <summary>
    /// Host view model, used here for status text, going back and opening the stock detail view.
    /// </summary>
    private readonly MainViewModel main;

    /// <summary>
    /// The first entry is a placeholder with Id 0 meaning all commodities; Show turns it into a
    /// null filter.
    /// </summary>
    public ObservableCollection<Item> Commodities { get; } = new();
    public ObservableCollection<CommodityBalRowVm> Rows { get; } = new();

    [ObservableProperty] private Item? selectedCommodity;
    [ObservableProperty] private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty] private DateTime toDate = AppServices.FyEndDt;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool groupEnabled;
    [ObservableProperty] private bool groupWise;
    /// <summary>
    /// Built in InitializeAsync from items with Id above 0 only, with blank groups stored as "(No
    /// Group)".
    /// </summary>
    private Dictionary<long, string> itemGroupMap = new(); // itemId → ItemGroup

    /// <summary>
    /// Totals are stored already formatted, so a zero total shows as an empty string.
    /// </summary>
    [ObservableProperty] private string totalOpBags = "", totalOpQty = "";
    [ObservableProperty] private string totalPurBags = "", totalPurQty = "";
    [ObservableProperty] private string totalSaleBags = "", totalSaleQty = "";
    [ObservableProperty] private string totalBalBags = "", totalBalQty = "";
    /// <summary>
    /// Read only to decide whether the grand Total row is added.
    /// </summary>
    private List<CommodityBalanceRow> lastFlat = new(); // raw rows of the last Show

    // ── tick total: rows the user ticked (Ctrl+click) — a derived, sum-only total, VM-side.
    //    Total hidden when none ticked. ──
    [ObservableProperty] private bool hasTicks;
    [ObservableProperty] private string tickNote = "";
    /// <summary>
    /// Holds a copy of the page's ticked rows; the sums are taken over these rows' formatted
    /// strings.
    /// </summary>
    private List<CommodityBalRowVm> ticked = new();

    public CommodityBalanceViewModel(MainViewModel main) => this.main = main;

    /// <summary>
    /// Toggling group-wise rebuilds the grid right away, unless a load is already running.
    /// </summary>
    partial void OnGroupWiseChanged(bool value)
    {
        if (!IsBusy) _ = Show();
    }

    /// <summary>Open an entity's Edit screen from this report's right-click (Commodity).</summary>
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        // A null result means nothing was saved, so the list is left alone.
        var saved = await ItemEditor.EditAsync(param);
        if (saved is null) return;
        var v = await ItemEditor.RefreshOneAsync(Commodities, saved.Id);
        // Reselects the refreshed instance only when the edited item was the selected one, so the
        // dropdown shows the updated object.
        if (v is not null && SelectedCommodity?.Id == v.Id) SelectedCommodity = v;
    }

    /// <summary>Host fires this so the page clears its row Ctrl-highlight on report refresh (pure UI).</summary>
    public event Action? ClearTicksRequested;

    /// <summary>Page (code-behind, a view concern) holds the actual ctrl-ticked rows and calls this
    ///  after each Ctrl+click; the VM only sums + asks the toolbar Clear button to enable.</summary>
    public void SetTicked(IReadOnlyList<CommodityBalRowVm> rows)
    {
        // ToList copies the rows, so later changes to the page's list do not alter these sums
        // until the next call.
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        // Only quantity columns go into the note, formatted through Qty3, which prints zero as
        // "0.000" instead of blanking it.
        TickNote = HasTicks ? TickMath.Note(ticked.Count,
            ("Pur Qty", Qty3(TickMath.Sum(ticked, r => r.PurQty))),
            ("Sale Qty", Qty3(TickMath.Sum(ticked, r => r.SaleQty))),
            ("Bal Qty", Qty3(TickMath.Sum(ticked, r => r.BalQty)))) : "";
    }

    [RelayCommand] private void ClearTicks() => ClearTicksRequested?.Invoke();

    /// <summary>
    /// Unlike Qty, this never blanks a zero, so tick sums and export totals always show a number.
    /// </summary>
    private static string Qty3(decimal v) => v.ToString("N3");

    /// <summary>Populate the commodity dropdown and the active fiscal year; optionally auto-show.</summary>
    public async Task InitializeAsync(bool autoShow = false)
    {
        // Any load failure is swallowed so the page still opens, and autoShow still runs
        // afterwards.
        try
        {
            Commodities.Add(new Item { Id = 0, Name = "-- All Commodities --" });
            foreach (var i in await AppServices.Masters.GetItemsAsync()) Commodities.Add(i);
            // Selects the placeholder, so the first Show covers all commodities.
            SelectedCommodity = Commodities.FirstOrDefault();
            (DateOnly from, DateOnly to) = await AppServices.Masters.GetActiveFiscalYearAsync();
            // DateOnly values become midnight DateTimes; Show converts them back with
            // DateOnly.FromDateTime.
            FromDate = from.ToDateTime(TimeOnly.MinValue); ToDate = to.ToDateTime(TimeOnly.MinValue);
            // Commodity Group setting off ⇒ hide group UI
            GroupEnabled = await AppServices.Masters.GetSettingAsync("opt.commodity_group_system") == "1";
            // ToDictionary throws on a duplicate Id; the catch then swallows it and the previous
            // map stays in place.
            itemGroupMap = Commodities.Where(i => i.Id > 0)
                .ToDictionary(i => i.Id, i => string.IsNullOrWhiteSpace(i.ItemGroup) ? "(No Group)" : i.ItemGroup.Trim());
        }
        catch { }
        if (autoShow) await Show();
    }

    [RelayCommand]
    private async Task Show()
    {
        // Re-entry guard: a second Show while one is loading returns at once.
        if (IsBusy) return;
        ClearTicksRequested?.Invoke(); // refresh wipes the Ctrl-highlight (pure UI)
        IsBusy = true;
        try
        {
            // Null selection or the Id 0 placeholder gives a null filter (all commodities); a
            // positive Id filters to that item.
            long? commodityId = SelectedCommodity is { Id: > 0 } c ? c.Id : null;
            var flat = await AppServices.Reports.CommodityBalanceAsync(DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), commodityId);
            lastFlat = flat; Rows.Clear();
            decimal opBags=0,opQty=0,purBags=0,purQty=0,saleBags=0,saleQty=0,balBags=0,balQty=0;

            // Both flags are required, so GroupWise alone has no effect when the group setting is
            // off.
            if (GroupWise && GroupEnabled)
            {
                // Group-wise: section header + details + group Total, then a grand Total.
                foreach (var grp in flat.GroupBy(r => itemGroupMap.GetValueOrDefault(r.ItemId, "(No Group)")).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // The header row carries only the group name; its numeric cells stay unset.
                    Rows.Add(new CommodityBalRowVm { RowKind = "Group", Commodity = grp.Key });
                    decimal groupOpBags=0,groupOpQty=0,groupPurBags=0,groupPurQty=0,groupSaleBags=0,groupSaleQty=0,groupBalBags=0,groupBalQty=0;
                    foreach (var r in grp.OrderBy(x => x.Commodity, StringComparer.OrdinalIgnoreCase))
                    { Rows.Add(ToVm(r)); groupOpBags+=r.OpBags; groupOpQty+=r.OpQty; groupPurBags+=r.PurBags; groupPurQty+=r.PurQty; groupSaleBags+=r.SaleBags; groupSaleQty+=r.SaleQty; groupBalBags+=r.BalBags; groupBalQty+=r.BalQty; }
                    // Subtotals are summed from the raw decimals, not by reparsing the formatted
                    // strings.
                    Rows.Add(new CommodityBalRowVm { RowKind="Subtotal", Commodity="Total – "+grp.Key, OpBags=Bags(groupOpBags), OpQty=Qty(groupOpQty), PurBags=Bags(groupPurBags), PurQty=Qty(groupPurQty), SaleBags=Bags(groupSaleBags), SaleQty=Qty(groupSaleQty), BalBags=Bags(groupBalBags), BalQty=Qty(groupBalQty) });
                    // Grand totals add up the group sums, so they equal the flat-mode sums for the
                    // same data.
                    opBags+=groupOpBags;opQty+=groupOpQty;purBags+=groupPurBags;purQty+=groupPurQty;saleBags+=groupSaleBags;saleQty+=groupSaleQty;balBags+=groupBalBags;balQty+=groupBalQty;
                }
            }
            else
            {
                foreach (var r in flat) { Rows.Add(ToVm(r)); opBags+=r.OpBags;opQty+=r.OpQty;purBags+=r.PurBags;purQty+=r.PurQty;saleBags+=r.SaleBags;saleQty+=r.SaleQty;balBags+=r.BalBags;balQty+=r.BalQty; }
            }
            TotalOpBags=Bags(opBags);TotalOpQty=Qty(opQty);TotalPurBags=Bags(purBags);TotalPurQty=Qty(purQty);
            // The Total row below is added only when the query returned rows. An empty result
            // leaves Rows empty, which makes Print run Show again.
            TotalSaleBags=Bags(saleBags);TotalSaleQty=Qty(saleQty);TotalBalBags=Bags(balBags);TotalBalQty=Qty(balQty);
            // Grand "Total" footer row = bound overall totals (present in grouped and flat mode)
            if (lastFlat.Count > 0) Rows.Add(new CommodityBalRowVm
            { RowKind="Total", Commodity="Total",
              OpBags=TotalOpBags, OpQty=TotalOpQty, PurBags=TotalPurBags, PurQty=TotalPurQty,
              SaleBags=TotalSaleBags, SaleQty=TotalSaleQty, BalBags=TotalBalBags, BalQty=TotalBalQty });
            // The count is of commodities returned, not of grid rows including headers and
            // subtotals.
            main.StatusText = $"Stock Balance: {flat.Count} commodity(ies).";
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Opens the detail view for the same date range that is currently shown.
    /// </summary>
    public void OpenStockDetail(long itemId) => main.ShowStockDetail(itemId, FromDate, ToDate);

    /// <summary>Drill into a row, remembering it as the drilled row.</summary>
    public CommodityBalRowVm? DrilledRow { get; private set; }
    /// <summary>
    /// DrilledRow is set before navigating, so it is already recorded when the detail view opens.
    /// </summary>
    public void OpenStockDetail(CommodityBalRowVm row)
    { DrilledRow = row; OpenStockDetail(row.ItemId); }

    /// <summary>
    /// Movement detail for one item, using the same date range as the balance.
    /// </summary>
    public Task<List<CommodityMoveRow>> GetDetailAsync(long itemId)
        => AppServices.Reports.CommodityBalanceDetailAsync(itemId, DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));

    /// <summary>Unit (bag) columns: up to 2 decimals; qty columns: 3 decimals. Zero → blank.</summary>
    private static string Bags(decimal v)  => v == 0 ? "" : v.ToString("0.##");
    /// <summary>
    /// Same format as Bags, so one unit column is 1.5 and a zero is blank.
    /// </summary>
    private static string Extra(decimal v) => v == 0 ? "" : v.ToString("0.##");
    /// <summary>
    /// "N3" adds thousands separators from the current culture, so 1234.5 shows as 1,234.500 in an
    /// en-US culture.
    /// </summary>
    private static string Qty(decimal v)   => v == 0 ? "" : v.ToString("N3");

    [RelayCommand]
    private void EmailReport()
    {
        var rpt = BuildReport();
        ReportEmail.Compose(rpt.Title, rpt);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var rpt = BuildReport();
        await ReportWhatsApp.SendAsync(rpt.Title, rpt);
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // A null result means the prompt was cancelled, so the dates stay as they are.
        var r = ReportDatePrompt.AskRange();
        if (r is null) return;
        FromDate = r.Value.From; ToDate = r.Value.To;
        await Show();
    }

    /// <summary>Print the commodity report to the system print queue via the PDF report model.</summary>
    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Printing an empty grid does nothing, with no message.
            if (Rows.Count == 0) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            // The status text changes only when Print reports success.
            if (ReportPrinter.Print(model, model.Title)) main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }
    [RelayCommand]
    private async Task Print()
    {
        try
        {
            // Unlike printing or Excel export, an empty grid triggers one Show first, and the
            // command stops if that still yields no rows.
            if (Rows.Count == 0) { await Show(); if (Rows.Count == 0) return; }
            var path = await PdfExporter.ExportReportAsync(BuildReport(), open: true);
            main.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            if (Rows.Count == 0) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    // ── ONE definition: identical columns to the grid AND bound grand totals for export/PDF/Excel;
    //    ticked = a derived sub-total over the same columns (sum-only). ──
    private ReportResult BuildReport()
    {
        // Column keys must match the keys of the row and totals dictionaries below; commodity is
        // the only column given a width (1.6).
        var cols = new List<ReportColumn>
        {
            new("commodity", "Commodity", false, false, 1.6),
            new("obB","Op.Unit", false,true), new("obQ","Op.Qty", false,true),
            new("pB","Pur.Unit",false,true), new("pQ","Pur.Qty",false,true),
            new("sB","Sale Unit",false,true), new("sQ","Sale Qty",false,true),
            new("bB","B/l Unit",false,true), new("bQ","Balance Qty",false,true),
        };
        // Ticked rows replace the grid when any exist. Otherwise every displayed row except the
        // grand Total goes in, including group headers and subtotals.
        var src = HasTicks ? ticked : Rows.Where(r => r.RowKind != "Total").ToList();
        var rows = src.Select(r => new Dictionary<string, string>
        {
            ["commodity"] = r.Commodity, ["obB"] = r.OpBags, ["obQ"] = r.OpQty,
            ["pB"] = r.PurBags, ["pQ"] = r.PurQty, ["sB"] = r.SaleBags, ["sQ"] = r.SaleQty,
            ["bB"] = r.BalBags, ["bQ"] = r.BalQty
        }).ToList();
        // Bag uses "0.##" without a zero check, so a ticked sum of 0 shows as "0" rather than
        // blank.
        string Bag(Func<CommodityBalRowVm, string> f) => TickMath.Sum(src, f).ToString("0.##");
        string Q(Func<CommodityBalRowVm, string> f) => Qty3(TickMath.Sum(src, f));
        // With 2 ticked rows of 10 and 5 purchase units, the footer shows "Ticked (2)" and
        // Pur.Unit 15. Untotalled, it reuses the bound grand totals.
        var totals = HasTicks
            ? new Dictionary<string, string> { ["commodity"] = $"Ticked ({ticked.Count})",
                ["obB"]=Bag(r=>r.OpBags), ["obQ"]=Q(r=>r.OpQty), ["pB"]=Bag(r=>r.PurBags), ["pQ"]=Q(r=>r.PurQty),
                ["sB"]=Bag(r=>r.SaleBags), ["sQ"]=Q(r=>r.SaleQty), ["bB"]=Bag(r=>r.BalBags), ["bQ"]=Q(r=>r.BalQty) }
            : new Dictionary<string, string> { ["commodity"] = "Total",
                ["obB"]=TotalOpBags, ["obQ"]=TotalOpQty, ["pB"]=TotalPurBags, ["pQ"]=TotalPurQty,
                ["sB"]=TotalSaleBags, ["sQ"]=TotalSaleQty, ["bB"]=TotalBalBags, ["bQ"]=TotalBalQty };
        return new ReportResult
        {
            Title = "Stock Balance",
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}" + (HasTicks ? "   ·   " + TickNote : ""),
            Columns = cols, Rows = rows, Totals = totals
        };
    }
    /// <summary>
    /// Wraps the value in double quotes when it contains a comma; null becomes an empty string.
    /// </summary>
    private static string Csv(string? s) => s?.Contains(',') == true ? "\"" + s + "\"" : s ?? "";
    [RelayCommand] private void Close() => main.GoBack();

    /// <summary>
    /// BalExtra is always "0". Summary uses the raw decimals, so zero amounts print as 0 even
    /// though the grid cells are blank.
    /// </summary>
    internal static CommodityBalRowVm ToVm(CommodityBalanceRow r) => new()
    {
        ItemId   = r.ItemId,
        Commodity= r.Commodity,
        OpBags   = Bags(r.OpBags),  OpExtra  = Extra(r.OpExtra),  OpQty  = Qty(r.OpQty),
        PurBags  = Bags(r.PurBags), PurExtra = Extra(r.PurExtra), PurQty = Qty(r.PurQty),
        SaleBags = Bags(r.SaleBags),            SaleExtra = Extra(r.SaleExtra), SaleQty = Qty(r.SaleQty),
        BalBags  = Bags(r.BalBags), BalExtra = "0", BalQty = Qty(r.BalQty),
        Summary  = $"Opening {r.OpBags:0.##} units / {r.OpQty:0.###} qty  ·  " +
                   $"Purchase {r.PurBags:0.##} / {r.PurQty:0.###}  ·  Sale {r.SaleBags:0.##} / {r.SaleQty:0.###}  ·  " +
                   $"Balance {r.BalBags:0.##} units / {r.BalQty:0.###} qty"
    };
}
