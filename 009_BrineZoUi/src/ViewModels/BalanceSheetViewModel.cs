/*
 * Builds a two-column balance sheet screen from the report service and routes clicks and export
 * commands from it. Show loads the liability and asset line lists for the chosen date and detail
 * mode, caches them, and pairs them by index into grid rows. Drill, the print and export commands,
 * and the email and WhatsApp commands all work from that cached state, so they reflect the last
 * completed load. A busy flag plus a pending flag make Show run again once a load ends when it is
 * called mid-load. Each export builds the same ReportResult, keyed by four column ids.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>A grid row: liabilities column + assets column (display strings + indent). Always populated; missing side = blank.</summary>
public class BsGridRowVm
{
    public string LiabLabel { get; init; } = "";
    public string LiabAmount { get; init; } = "";
    public Thickness LiabMargin { get; init; }
    public bool LiabBold { get; init; }
    public bool LiabItalic { get; init; }
    public string AssetLabel { get; init; } = "";
    public string AssetAmount { get; init; } = "";
    public Thickness AssetMargin { get; init; }
    public bool AssetBold { get; init; }
    public bool AssetItalic { get; init; }
    public bool IsTotal { get; init; }
    public string LiabKind { get; init; } = "";
    public long? LiabAccountId { get; init; }
    public string? LiabGroupName { get; init; }
    public string AssetKind { get; init; } = "";
    public long? AssetAccountId { get; init; }
    public string? AssetGroupName { get; init; }
}

public partial class BalanceSheetViewModel : ObservableObject
{
    private readonly MainViewModel main;
    public BalanceSheetViewModel(MainViewModel main) => this.main = main;

    public ObservableCollection<BsGridRowVm> Rows { get; } = new();
    [ObservableProperty] private string companyName = "";
    [ObservableProperty] private string asOnText = "";
    /// <summary>
    /// Starts at the fiscal year end date from AppServices; InitializeAsync then moves it to the
    /// active fiscal year's end when that lookup succeeds.
    /// </summary>
    [ObservableProperty] private DateTime asOnDate = AppServices.FyEndDt;
    [ObservableProperty] private string liabTotal = "";
    [ObservableProperty] private string assetTotal = "";
    [ObservableProperty] private bool detailed;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Cached line lists from the last successful load; BuildReport reads these instead of Rows, so
    /// exported output matches the lines behind the grid.
    /// </summary>
    private IReadOnlyList<BsLine> lastLiab = Array.Empty<BsLine>();
    private IReadOnlyList<BsLine> lastAsset = Array.Empty<BsLine>();
    /// <summary>
    /// Set when Show is called during a load; however many calls arrive, only one extra reload runs
    /// afterwards.
    /// </summary>
    private bool showPending;

    /// <summary>
    /// Fire-and-forget reload, so toggling the detail mode refreshes the grid; if a load is
    /// running, Show only marks a rerun as pending.
    /// </summary>
    partial void OnDetailedChanged(bool value) => _ = Show();

    public async Task InitializeAsync()
    {
        try
        {
            CompanyName = await AppServices.Masters.GetSettingAsync("company.name");
            // Only the end of the active fiscal year is used here; the start date is discarded.
            var (_, to) = await AppServices.Masters.GetActiveFiscalYearAsync();
            AsOnDate = to.ToDateTime(TimeOnly.MinValue);
        }
        catch { }
        await Show();
    }

    [RelayCommand] private void ToggleDetailed() => Detailed = !Detailed;

    [RelayCommand]
    private async Task Show()
    {
        // Re-entrant calls (a toggle while a load is running) are run once the load ends, so a
        // Detailed change made mid-load is reflected.
        if (IsBusy) { showPending = true; return; }
        IsBusy = true;
        try
        {
            var d = DateOnly.FromDateTime(AsOnDate);
            // Renders as "as at" followed by day, abbreviated month and two-digit year, and this
            // text is reused in the status line and as the report subtitle.
            AsOnText = $"as at {AsOnDate:d-MMM-yy}";
            var result = await AppServices.Reports.BalanceSheetTreeAsync(d, Detailed);
            lastLiab = result.Liabilities;
            lastAsset = result.Assets;
            LiabTotal = result.LiabTotal;
            AssetTotal = result.AssetTotal;

            // Rows are pairs by position, not by meaning: with 5 liability lines and 3 asset
            // lines, n is 5, and rows 3 and 4 get blank asset fields.
            Rows.Clear();
            int n = Math.Max(lastLiab.Count, lastAsset.Count);
            for (int i = 0; i < n; i++)
            {
                var l = i < lastLiab.Count ? lastLiab[i] : null;
                var a = i < lastAsset.Count ? lastAsset[i] : null;
                Rows.Add(new BsGridRowVm
                {
                    LiabLabel = l?.Label ?? "",
                    LiabAmount = l?.Amount ?? "",
                    LiabMargin = Margin(l),
                    LiabBold = Bold(l),
                    LiabItalic = Italic(l),
                    LiabKind = l?.Kind ?? "",
                    LiabAccountId = l?.AccountId,
                    LiabGroupName = l?.GroupName,
                    AssetLabel = a?.Label ?? "",
                    AssetAmount = a?.Amount ?? "",
                    AssetMargin = Margin(a),
                    AssetBold = Bold(a),
                    AssetItalic = Italic(a),
                    AssetKind = a?.Kind ?? "",
                    AssetAccountId = a?.AccountId,
                    AssetGroupName = a?.GroupName,
                });
            }
            // Reports the totals from this load, with a suffix only in detailed mode.
            main.StatusText = $"Balance Sheet {AsOnText}{(Detailed ? " (detailed)" : "")}: Liabilities {LiabTotal} · Assets {AssetTotal}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // IsBusy must be cleared before the pending check below, otherwise the recursive Show
            // would see itself as busy and just set the flag again.
            IsBusy = false;
        }
        // Runs the queued reload once, after this one has fully finished, so a Detailed change
        // made mid-load is shown.
        if (showPending) { showPending = false; await Show(); }
    }

    /// <summary>Drill on a BS row: account → ledger; group/section → party balances in that group; P&amp;L → trading-PL.</summary>
    public void Drill(bool assetSide, BsGridRowVm row)
    {
        // Each grid row carries both sides, so the clicked side picks which kind, account id and
        // group name are used.
        var kind = assetSide ? row.AssetKind : row.LiabKind;
        var accId = assetSide ? row.AssetAccountId : row.LiabAccountId;
        var grp = assetSide ? row.AssetGroupName : row.LiabGroupName;
        // Recorded before routing and cleared in the final branch, so DrilledRow is non-null only
        // when a target screen was opened.
        DrilledRow = row;
        // Account rows open the ledger only with a positive id; every target screen gets the
        // fiscal year start through the current as-on date.
        if (kind == "Account" && accId is long id && id > 0)
            main.OpenLedgerForAccount(id, AppServices.FyStartDt, AsOnDate);
        else if (kind == "PL")
            main.OpenTradingProfitLoss(AppServices.FyStartDt, AsOnDate);
        else if ((kind == "Group" || kind == "Section") && !string.IsNullOrWhiteSpace(grp))
            main.ShowPartyBalancesForGroup(grp!, AppServices.FyStartDt, AsOnDate);
        else DrilledRow = null;
    }

    /// <summary>The row that was last drilled.</summary>
    public BsGridRowVm? DrilledRow { get; private set; }

    /// <summary>
    /// Indents 18 units per level after a 6-unit base, e.g. level 2 gives a left margin of 42; a
    /// missing line uses level 0.
    /// </summary>
    private static Thickness Margin(BsLine? l) => new(6 + (l?.Level ?? 0) * 18, 0, 0, 0);
    /// <summary>
    /// Section, group and P&amp;L lines are bold; a null line fails the pattern and yields false.
    /// </summary>
    private static bool Bold(BsLine? l) => l?.Kind is "Section" or "Group" or "PL";
    private static bool Italic(BsLine? l) => l?.Kind is "Account";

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
        // When the prompt returns null, the date and the grid stay as they are.
        var d = ReportDatePrompt.Ask();
        if (d is not null)
        {
            AsOnDate = d.Value;
            await Show();
        }
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // An empty grid prints nothing and does not trigger a load, unlike Print below.
            if (Rows.Count == 0) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            // The status line changes only when the printer call reports success.
            if (ReportPrinter.Print(model, model.Title)) main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task Print()
    {
        try
        {
            // An empty grid is loaded once first; if it is still empty after that, nothing is
            // exported.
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
            if (Rows.Count == 0) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private ReportResult BuildReport()
    {
        // The column ids lp, la, ap and aa tie each row dictionary and the totals row to these
        // columns.
        var columns = new List<ReportColumn>
        {
            new("lp", "Liabilities", IsAmount: false, false, Width: 2.4),
            new("la", "Amount", IsAmount: true, false, Width: 1.3),
            new("ap", "Assets", IsAmount: false, false, Width: 2.4, PadLeft: 15),
            new("aa", "Amount", IsAmount: true, false, Width: 1.3),
        };
        var rows = new List<Dictionary<string, string>>();
        int n = Math.Max(lastLiab.Count, lastAsset.Count);
        for (int i = 0; i < n; i++)
        {
            var l = i < lastLiab.Count ? lastLiab[i] : null;
            var a = i < lastAsset.Count ? lastAsset[i] : null;
            var row = new Dictionary<string, string>
            {
                ["lp"] = l is null ? "" : new string(' ', l.Level * 3) + l.Label,
                ["la"] = l?.Amount ?? "",
                ["ap"] = a is null ? "" : new string(' ', a.Level * 3) + a.Label,
                ["aa"] = a?.Amount ?? "",
            };
            var boldCols = new List<string>();
            if (Bold(l)) { boldCols.Add("lp"); boldCols.Add("la"); }
            if (Bold(a)) { boldCols.Add("ap"); boldCols.Add("aa"); }
            // The bold-column list rides along as a reserved "__boldcols" entry of comma-joined
            // ids, e.g. "lp,la,ap,aa" when both sides are bold, and is added only when at least
            // one side is bold.
            if (boldCols.Count > 0) row["__boldcols"] = string.Join(",", boldCols);
            rows.Add(row);
        }
        return new ReportResult
        {
            Title = "Balance Sheet",
            SubTitle = AsOnText,
            TitleAlignCenter = true,
            Columns = columns,
            Rows = rows,
            Totals = new Dictionary<string, string> { ["lp"] = "Total", ["la"] = LiabTotal, ["ap"] = "Total", ["aa"] = AssetTotal },
        };
    }

    private static string Csv(string? s)
    {
        s ??= "";
        return s.Contains(',') ? "\"" + s + "\"" : s;
    }

    [RelayCommand]
    private void Close() => main.GoBack();
}
