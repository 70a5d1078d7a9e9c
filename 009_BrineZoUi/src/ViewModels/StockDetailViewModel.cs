using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>Stock Detail (item ledger) — screens/07. readFIFO (pur = opening+Jama, sale = Bikri+Natta).</summary>
public partial class StockDetailViewModel : ObservableObject
{
    private readonly MainViewModel main;
    public ObservableCollection<Item> Commodities { get; } = new();
    public ObservableCollection<StockDetailRowVm> Rows { get; } = new();

    [ObservableProperty] private Item? selectedCommodity;
    // Optional date-range restriction. Default to the active FY — the report clips
    // to CD_From / CD_To so an unbounded read would over-count, and the query
    // scans the whole FY of bilty lines. Marketing FY = Apr–Mar.
    [ObservableProperty] private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty] private DateTime toDate = AppServices.FyEndDt;
    [ObservableProperty] private bool dateWise;                // F3 Date wise — one bag+qty column
    [ObservableProperty] private bool partyWise;               // F2 Party wise — group by party+dheri
    [ObservableProperty] private bool dheriWise;               // F7 — THE "Stock Detail" key (dheri = storage place)
    [ObservableProperty] private bool isBusy;

    private StockDetailResult? last;
    [ObservableProperty] private bool hasTicks;
    [ObservableProperty] private string tickNote = "";

    [ObservableProperty] private string openingBags = ""; [ObservableProperty] private string openingQty = "";
    [ObservableProperty] private string totalPurBags = ""; [ObservableProperty] private string totalPurQty = "";
    [ObservableProperty] private string totalSaleBags = ""; [ObservableProperty] private string totalSaleQty = "";
    [ObservableProperty] private string totalBalBags = ""; [ObservableProperty] private string totalBalQty = "";

    public StockDetailViewModel(MainViewModel main) => this.main = main;

    /// <summary>FoxPro-style F6 on the item field: expand to the Stock Group Master
    /// (CItem is an inlined CCommodity, so the code ± session toggle resolves).</summary>
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        var saved = await ItemEditor.EditAsync(param);
        if (saved == null) return;
        // The item editor is a modal — the commodity combo must show the renamed
        // row when the user comes back.
        var fresh = await ItemEditor.RefreshOneAsync(Commodities, saved.Id);
        if (fresh != null && SelectedCommodity?.Id == fresh.Id) SelectedCommodity = fresh;
    }

    // Detail mode for the data read: party + dheri together, party wise, dheri
    // wise (THE "Stock Detail" key, storage place), date wise; with no toggle
    // on, one row per document.
    private string Mode =>
        PartyWise && DheriWise ? "partydheri" :
        PartyWise ? "party" : DheriWise ? "dheri" : DateWise ? "date" : "doc";

    /// <summary>Ticked rows drive every action (print/PDF/Excel/mail — the VB6
    /// ticket lines); empty → the whole sheet. One selection model per form
    /// (see Reports).</summary>
    private List<StockDetailRowVm> ticked = new();
    public void SetTicked(IReadOnlyList<StockDetailRowVm> rows)
    {
        // A copy is taken so later changes to the caller's list do not alter the ticked set.
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        TickNote = HasTicks ? TickMath.Note(ticked.Count,
            ("Pur Units", TickMath.Sum(ticked, r => r.PurBags).ToString("0.##")),
            ("Pur Qty", TickMath.Sum(ticked, r => r.PurQty).ToString("N3")),
            ("Sale Units", TickMath.Sum(ticked, r => r.SaleBags).ToString("0.##")),
            ("Sale Qty", TickMath.Sum(ticked, r => r.SaleQty).ToString("N3"))) : "";
    }
    /// <summary>Clear ticks happens while the busy flag is on (a Show re-read
    /// sets it) — raise an event so the View can clear on the UI side.</summary>
    public event Action? ClearTicksRequested;
    [RelayCommand]
    private void ClearTicks() => ClearTicksRequested?.Invoke();
    /// <summary>Entry from the UI — optionally pre-selects an item and a date range.
    /// The range restricts the movement ledger to a FY's FromDate/ToDate (CD_From/CD_To);
    /// an omitted item/range keeps the VM's own defaults (the active FY).
    ///
    /// Zero commodities is a legitimate state — a fresh company with an empty
    /// master shows a friendly empty Stock Detail, never a crash.</summary>
    public async Task InitializeAsync(long? itemId = null, DateTime? from = null, DateTime? to = null)
    {
        try
        {
            foreach (var c in await AppServices.Masters.GetItemsAsync())
                Commodities.Add(c);
            // FoxPro defaults the F10 report window to the session Current Financial
            // Year regardless of the invoking form — so pre-set the window to it even
            // when launched from a Voucher (erasing a voucher's stale FromDate/ToDate);
            // then an explicit range (e.g. odd voucher edit filter) overrides below.
            var fy = await AppServices.Masters.GetActiveFiscalYearAsync();
            // These assignments erase any range left from a previous open; an explicit from/to
            // passed by the caller overrides them below.
            FromDate = fy.start.ToDateTime(TimeOnly.MinValue);
            ToDate = fy.end.ToDateTime(TimeOnly.MinValue);
            // An unknown item id falls back to the first commodity; with an empty master this
            // stays null and Show later asks the user to pick one.
            SelectedCommodity = itemId is { } id
                ? Commodities.FirstOrDefault(c => c.Id == id) ?? Commodities.FirstOrDefault()
                : Commodities.FirstOrDefault();
            if (from is { } f) FromDate = f;
            if (to is { } t) ToDate = t;
        }
        catch
        {
            // Load failed: leave the form as it is for the user to pick a commodity.
        }
        // A direct open (EndPoint drilldown) lands on the detail rows with the
        // one-step "Go to Bilty" row ready; a menu open shows the plain ledger.
        // The ledger leads with its own FY-start OPENING row (carry-forward),
        // so no extra chain step is needed.
        if (itemId != null)
        {
            LandOnRows = true;
            await Show();
        }
    }

    /// <summary>Drill from a ledger row to its source voucher (FY-scoped fetch).
    /// Post-drill (7.28) always lands on the source ROW — the single generic
    /// voucher, date-dominant on the document's own FY.</summary>
    public void OpenDocument(StockDetailRowVm? row)
    {
        // Rows that are not drillable, such as sub-total, total and opening rows, do nothing.
        if (row is not { IsDrillable: true } r) return;
        // LandOnRows and DrilledRow are set before navigating so the voucher screen can read them
        // when it opens.
        LandOnRows = true;
        DrilledRow = r;
        main.DrillToDocument(r.DocId, r.DocTypeCode);
    }
    /// <summary>Landing rule for a Stock-Detail → Bilty drilldown (set by the
    /// caller before navigating): true = open the voucher on its Detail Entry
    /// rows (stock-detail came from a row, or a one-step step chain); false = a
    /// normal header-level open.</summary>
    public bool LandOnRows { get; set; }
    public StockDetailRowVm? DrilledRow { get; private set; }

    // The three mode switches — one column group per mode (screens/07):
    // date wise (one bag+qty pair), party wise (party rows), dheri wise
    // (F7 — THE "Stock Detail"). Date wise excludes the other two; party
    // and dheri wise may be combined.
    partial void OnDateWiseChanged(bool value) { if (value) { PartyWise = false; DheriWise = false; } }
    partial void OnPartyWiseChanged(bool value) { if (value) DateWise = false; }
    partial void OnDheriWiseChanged(bool value) { if (value) DateWise = false; }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleDateWise() { DateWise = !DateWise; await Show(); }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Regroup() => await Show();

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Show()
    {
        // Async command: a re-entrant F5/click (or a re-read while the previous
        // read is still awaited) must not run two overlapping reads that race on
        // Rows/Totals — the command itself has to guard against double-invocation.
        if (IsBusy) return;
        var commodity = SelectedCommodity;
        if (commodity == null) { MessageBox.Show("Select a commodity.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Ticks are cleared before the re-read because the ticked list still points at the old row
        // objects; left alone, BuildReport would print rows no longer in the grid.
        ClearTicksRequested?.Invoke();
        IsBusy = true;
        try
        {
            var r = await AppServices.Reports.StockDetailAsync(commodity.Id,
                DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), Mode);
            // Kept as the raw result even though only the formatted fields below are read
            // afterwards.
            last = r;
            Rows.Clear();
            foreach (var row in r.Rows)
                Rows.Add(new StockDetailRowVm
                {
                    RowKind = row.Kind == "Sub" ? "Sub" : "Data",
                    Date = row.Kind == "Sub" ? "" : row.Date.ToString("dd-MM-yyyy"),
                    Party = row.Party,
                    Number = row.Number,
                    PurBags = Bags(row.PurBags), PurExtra = "", PurQty = Qty(row.PurQty),
                    SaleBags = Bags(row.SaleBags), SaleExtra = "", SaleQty = Qty(row.SaleQty),
                    BalBags = row.HasBalance ? Bags(row.BalBags) : "", BalExtra = row.HasBalance ? "0" : "", BalQty = row.HasBalance ? Qty(row.BalQty) : "",
                    DocId = row.DocId, DocTypeCode = row.DocTypeCode
                });
            // The Total row is appended only when data came back, so an empty ledger shows no rows
            // at all; BuildReport filters this row out again by RowKind.
            if (r.Rows.Count > 0)
                Rows.Add(new StockDetailRowVm
                {
                    RowKind = "Total", Party = "Total",
                    PurBags = Bags(r.TotPurBags), PurExtra = "", PurQty = Qty(r.TotPurQty),
                    SaleBags = Bags(r.TotSaleBags), SaleExtra = "", SaleQty = Qty(r.TotSaleQty),
                    BalBags = Bags(r.BalBags), BalExtra = "", BalQty = Qty(r.BalQty)
                });
            // These strings, not the grid rows, supply the untitcked totals in BuildReport, so
            // they must be assigned on every successful read.
            OpeningBags = Bags(r.OpeningBags); OpeningQty = Qty(r.OpeningQty);
            TotalPurBags = Bags(r.TotPurBags); TotalPurQty = Qty(r.TotPurQty);
            TotalSaleBags = Bags(r.TotSaleBags); TotalSaleQty = Qty(r.TotSaleQty);
            TotalBalBags = Bags(r.BalBags); TotalBalQty = Qty(r.BalQty);
            main.StatusText = $"Stock Detail: {Rows.Count} movement(s).";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Zero renders as an empty cell, not "0"; for example 12.5 bags shows "12.5" and 0 shows "".
    /// TickMath.Sum reads these strings back, so a blank cell must count as zero there.
    /// </summary>
    private static string Bags(decimal v) => v == 0 ? "" : v.ToString("0.##");
    /// <summary>
    /// N3 keeps three decimals with group separators, so 1234.5 shows "1,234.500".
    /// </summary>
    private static string Qty(decimal v) => v == 0 ? "" : v.ToString("N3");

    /// <summary>The report as one universal ReportResult — one build shared by
    /// Print/Export/Send (7.17 F12-parity: settings FirmDetail in the header,
    /// company block in the footer; totals mirror the visible grid).</summary>
    private ReportResult BuildReport()
    {
        // Non-data rows (sub-totals) are printed bold — shared with the PDF and
        // the HTML mail.
        // Ticked rows (VB6 ticket lines) drive the output; none → everything.
        var src = HasTicks ? ticked : Rows.Where(r => r.RowKind != "Total").ToList();
        var cols = new List<ReportColumn>
        {
            new("date", "Date"), new("party", "Party Name", Width: 2), new("number", "Number"),
            new("pB", "Pur. Units", IsQty: true), new("pQ", "Pur. Qty", IsQty: true),
            new("sB", "Sale Units", IsQty: true), new("sQ", "Sale Qty", IsQty: true),
            new("bB", "Balance Units", IsQty: true), new("bQ", "Balance Qty", IsQty: true)
        };
        var rows = src.Select(r =>
        {
            var d = new Dictionary<string, string> { ["date"] = r.Date, ["party"] = r.Party, ["number"] = r.Number,
                ["pB"] = r.PurBags, ["pQ"] = r.PurQty, ["sB"] = r.SaleBags, ["sQ"] = r.SaleQty,
                ["bB"] = r.BalBags, ["bQ"] = r.BalQty };
            // Sub-total rows are printed bold, which matches the grid and the mail body.
            if (r.RowKind != "Data") d["__bold"] = "1";
            return d;
        }).ToList();
        string Bag(Func<StockDetailRowVm, string> f) => TickMath.Sum(src, f).ToString("0.##");
        string Q(Func<StockDetailRowVm, string> f) => TickMath.Sum(src, f).ToString("N3");
        // Ticked sums are recomputed from the ticked rows, but the balance pair always stays the
        // full-ledger closing balance, because a running balance cannot be added across rows.
        var totals = new Dictionary<string, string>
        {
            ["party"] = HasTicks ? $"Ticked ({ticked.Count})" : "Total",
            ["pB"] = HasTicks ? Bag(r => r.PurBags) : TotalPurBags,
            ["pQ"] = HasTicks ? Q(r => r.PurQty) : TotalPurQty,
            ["sB"] = HasTicks ? Bag(r => r.SaleBags) : TotalSaleBags,
            ["sQ"] = HasTicks ? Q(r => r.SaleQty) : TotalSaleQty,
            ["bB"] = TotalBalBags, ["bQ"] = TotalBalQty
        };
        return new ReportResult
        {
            Title = "Stock Detail - " + SelectedCommodity?.Name,
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}\nOpening {OpeningBags} units / {OpeningQty} qty" + (HasTicks ? "\n" + TickNote : ""),
            Landscape = false,
            Columns = cols, Rows = rows, Totals = totals
        };
    }

    [RelayCommand]
    private void EmailReport()
    {
        // Mail and WhatsApp do not check the grid, so an empty ledger still sends a report with a
        // header and no rows.
        var rep = BuildReport();
        ReportEmail.Compose(rep.Title, rep);
    }

    /// <summary>Send-To → group/number, PDF attached first (Chat Property
    /// Group 1) — 7.17 item 4; shared service, consistent across reports.</summary>
    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var rep = BuildReport();
        await ReportWhatsApp.SendAsync(rep.Title, rep);
    }

    /// <summary>Change Date → FromDate/ToDate → re-read the report — 7.17 item 5.</summary>
    [RelayCommand]
    private async Task ChangeDate()
    {
        var r = ReportDatePrompt.AskRange();
        if (r == null) return;
        FromDate = r.Value.From; ToDate = r.Value.To;
        await Show();
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Printing needs rows already read; Print, below, runs a read first when the grid is
            // empty and stops if it is still empty.
            if (Rows.Count == 0) return;
            var doc = await PdfExporter.BuildReportModelAsync(BuildReport());
            if (ReportPrinter.Print(doc, doc.Title)) main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    [RelayCommand]
    private async Task Print()
    {
        try
        {
            // This action runs Show when nothing is loaded yet, then exports the PDF and opens it;
            // it does not send to the printer.
            if (Rows.Count == 0) { await Show(); if (Rows.Count == 0) return; }
            var path = await PdfExporter.ExportReportAsync(BuildReport(), open: true);
            main.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            // Export does nothing on an empty grid and does not read first.
            if (Rows.Count == 0) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private void Close() => main.GoBack();
}
