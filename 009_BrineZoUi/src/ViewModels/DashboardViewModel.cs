using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty]
    private string companyName = "";

    [ObservableProperty]
    private string period = "";
    [ObservableProperty]
    private bool showCharts;

    /// <summary>
    /// The Optionals → Dashboard charts setting has not been read yet.
    /// Shown blank until the setting arrives, so the charts never flash on
    /// during the launch splash when the user has turned them off.
    /// </summary>
    public DashboardViewModel(MainViewModel main) { _main = main; }

    /// <summary>Any value but "0" keeps the charts on (the default).</summary>
    internal static bool ChartsFrom(string? saved) => saved != "0";

    public ObservableCollection<LedgerLine> SalesMonthly { get; } = [];
    public ObservableCollection<LedgerLine> PurchaseMonthly { get; } = [];
    [ObservableProperty] private string salesTotal = "";
    [ObservableProperty] private string purchaseTotal = "";
    [ObservableProperty] private string salesPeak = "";
    [ObservableProperty] private string purchasePeak = "";

    [ObservableProperty] private string nettFlow = "";
    [ObservableProperty] private string inflow = "";
    [ObservableProperty] private string outflow = "";
    public ObservableCollection<LedgerLine> CashFlowBars { get; } = [];

    [ObservableProperty] private string grossProfit = "";
    [ObservableProperty] private string netProfit = "";
    [ObservableProperty] private string salesAccounts = "";
    [ObservableProperty] private string purchaseAccounts = "";

    [ObservableProperty] private string currentAssets = "";
    [ObservableProperty] private string currentLiabilities = "";
    [ObservableProperty] private string receivables = "";
    [ObservableProperty] private string overdueReceivables = "";
    [ObservableProperty] private string payables = "";
    [ObservableProperty] private string overduePayables = "";
    [ObservableProperty] private string cashInHand = "";
    [ObservableProperty] private string bankAccounts = "";
    public ObservableCollection<LedgerLine> BankLedgers { get; } = [];

    public ObservableCollection<Controls.PieSlice> CashFlowSlices { get; } = [];
    [ObservableProperty] private string nettFlowShort = "";

    public ObservableCollection<Controls.PieSlice> AssetSlices { get; } = [];
    [ObservableProperty] private string nettAssetsShort = "";
    public ObservableCollection<Controls.PieSlice> DuesSlices { get; } = [];
    [ObservableProperty] private string nettDuesShort = "";
    public ObservableCollection<LedgerLine> TopDebtors { get; } = [];
    public ObservableCollection<LedgerLine> TopCreditors { get; } = [];

    public ObservableCollection<LedgerLine> TopSaleQty { get; } = [];
    public ObservableCollection<LedgerLine> TopPurchaseQty { get; } = [];

    [ObservableProperty] private string closingStock = "";
    [ObservableProperty] private string outwards = "";
    [ObservableProperty] private string inwards = "";

    [ObservableProperty] private string inventoryTurnover = "";
    [ObservableProperty] private string debtEquity = "";
    [ObservableProperty] private string receivableDays = "";
    [ObservableProperty] private string returnOnInvestment = "";

    [ObservableProperty] private DocumentListItem? selectedRecent;

    /// <summary>
    /// The dashboard period, handed to party-list drill-outs so their qty columns
    /// agree with the figures above (Top qty) or are gated correctly (Cash Bank).
    /// Set in InitializeAsync to the range the numbers show.
    /// </summary>
    private DateTime? periodFrom, periodTo;
    public ObservableCollection<DocumentListItem> Recent { get; } = [];

    /// <summary>
    /// The licence notice already resolved for this session (explicit → wind-down
    /// → expiry → status). Available to anything with the model; the dashboard
    /// shows it as a banner while there is one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLicenseNotice))]
    private string licenseNotice = "";
    [ObservableProperty] private bool licenseNoticeUrgent;
    /// <summary>
    /// The banner is visible only while the notice text is non-empty. LicenseNotice raises this
    /// property's change notification.
    /// </summary>
    public bool HasLicenseNotice => !string.IsNullOrEmpty(LicenseNotice);

    /// <summary>
    /// One-line backup status for the footer strip: when the last archive of
    /// this company's database was created, with the same backup-is-stale rule
    /// the Preferences Backup tab uses.
    /// Empty until loaded / if it cannot be read.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBackupLine))]
    private string backupLine = "";
    [ObservableProperty] private bool backupStale;
    /// <summary>
    /// The footer strip shows only when BackupLine has text.
    /// </summary>
    public bool HasBackupLine => !string.IsNullOrEmpty(BackupLine);

    /// <summary>
    /// Three percent is the smallest width fraction a non-zero bar is drawn with.
    /// </summary>
    private const double MinBarShare = 0.03;

    private void ReadBackupState()
    {
        // The line is cleared before the try, so any failure below leaves the footer hidden rather
        // than showing a previous company's status.
        BackupLine = "";
        BackupStale = false;
        try
        {
            var cfg = BackupConfig.Load();
            string? companyId = CompanyCatalog.LocateByDbPath(AppServices.DbPath)?.number;
            // If no catalog entry matches this database, the line stays empty and HasBackupLine is
            // false.
            if (companyId is null) return;            // no catalog line for this database
            var state = cfg.LastBackupLine(companyId);
            // When no backup has been recorded at all, that counts as stale.
            if (state is { } s) { BackupLine = s.Text; BackupStale = s.Stale; }
            else { BackupLine = "No backup yet"; BackupStale = true; }
        }
        catch { /* decoration only — never block the dashboard */ }
    }

    /// <summary>Load everything in one pass — no waiting per widget.</summary>
    public async Task InitializeAsync()
    {
        // A failure at any later step shows its message. Widgets filled before that step keep
        // their values and the rest stay blank.
        try
        {
            // The licence notice resolves the same way the startup check (App.xaml.cs
            // CheckLicenceAsync) and LicenseViewModel do — explicit notice, then the
            // wind-down message, then expiry warning, then the status message — and is
            // held in memory only (never persisted): the DB is locked per computer with
            // no stored expiry, so this resolves the same from any shared database.
            // Computed from the embedded public key — works without a desktop
            // connection or the live licence server, and never goes stale.
            try
            {
                // This has its own try so that a licence check failure only blanks the banner and
                // the rest of the dashboard still loads.
                var check = new Licensing.LicenseService().Check();
                var notice = Licensing.LicenceNotice.For(
                    check.Expiry, DateOnly.FromDateTime(DateTime.Today), 45, check.GraceUntil, check.Trial);
                // The status notice is used only when the resolved notice has nothing to say.
                LicenseNotice = notice.Any ? notice.Text : check.StatusNotice;
                LicenseNoticeUrgent = notice.Urgent;
            }
            catch { LicenseNotice = ""; LicenseNoticeUrgent = false; }

            ReadBackupState();

            CompanyName = await AppServices.Masters.GetSettingAsync("company.name");
            // A missing setting (null) does not equal "0", so the charts default to on.
            ShowCharts = ChartsFrom(await AppServices.Masters.GetSettingAsync("opt.dashboard_charts"));
            // Default to the year CONTAINING today: starting data entry sets the
            // fiscal year to the create date's financial year, so a fixed default here
            // pointed at a year the user was never in — and "no data" read like data
            // loss. Clamp back into the range when today falls outside it.
            var (fyFrom, fyTo) = await AppServices.Masters.GetActiveFiscalYearAsync();
            var asOn = DateOnly.FromDateTime(DateTime.Today);
            // If today falls outside the active year in either direction, the figures are built up
            // to the year's last day instead.
            if (asOn < fyFrom || asOn > fyTo) asOn = fyTo;
            // Remember the same range the numbers below are built for, so a
            // Top-qty or Cash Bank list opens with the same period (and the same
            // qty gating) instead of a default one that contradicts the page.
            periodFrom = fyFrom.ToDateTime(TimeOnly.MinValue);
            periodTo = asOn.ToDateTime(TimeOnly.MinValue);
            var d = await AppServices.Reports.DashboardAsync(fyFrom, asOn);

            Period = d.Period;

            Fill(SalesMonthly, d.SalesTrend.Select(m => (m.Label, m.Value, m.Value.ToString("N2"))));
            Fill(PurchaseMonthly, d.PurchaseTrend.Select(m => (m.Label, m.Value, m.Value.ToString("N2"))));
            SalesTotal = d.SalesTrend.Sum(m => m.Value).ToString("N2");
            PurchaseTotal = d.PurchaseTrend.Sum(m => m.Value).ToString("N2");
            SalesPeak = Peak(d.SalesTrend.Select(m => m.Value));
            PurchasePeak = Peak(d.PurchaseTrend.Select(m => m.Value));

            NettFlow = Side(d.CashNetFlow, true);
            Inflow = Side(d.CashInflow, true);
            Outflow = Side(d.CashOutflow, false);
            // Outflow is stored negative so the two bars keep opposite signs in LedgerLine. The
            // bar width still comes from the magnitude, so both scale against the larger of the
            // two.
            Fill(CashFlowBars, new[] { ("Inflow", Math.Abs(d.CashInflow), Inflow), ("Outflow", -Math.Abs(d.CashOutflow), Outflow) });
            CashFlowSlices.Clear();
            CashFlowSlices.Add(new Controls.PieSlice("Inflow", Inflow, Math.Abs(d.CashInflow), Controls.PieTone.Strong));
            CashFlowSlices.Add(new Controls.PieSlice("Outflow", Outflow, Math.Abs(d.CashOutflow), Controls.PieTone.Soft));
            // The sign is dropped here; Dr or Cr shows only in NettFlow.
            NettFlowShort = Math.Abs(d.CashNetFlow).ToString("N0");

            GrossProfit = Side(d.GrossProfit, false);
            NetProfit = Side(d.NetProfit, false);
            SalesAccounts = Side(d.SalesAccounts, false);
            PurchaseAccounts = Side(d.PurchaseAccounts, true);

            CurrentAssets = Side(d.CurrentAssets, true);
            CurrentLiabilities = Side(d.CurrentLiabilities, false);
            AssetSlices.Clear();
            AssetSlices.Add(new Controls.PieSlice("Current Assets", CurrentAssets, Math.Abs(d.CurrentAssets), Controls.PieTone.Strong));
            AssetSlices.Add(new Controls.PieSlice("Current Liabilities", CurrentLiabilities, Math.Abs(d.CurrentLiabilities), Controls.PieTone.Soft));
            // Both sides are taken as magnitudes before the difference, so the centre label
            // ignores how each balance was signed. Assets of 800 and liabilities of -1200 give
            // 400.
            NettAssetsShort = Math.Abs(Math.Abs(d.CurrentAssets) - Math.Abs(d.CurrentLiabilities)).ToString("N0");

            Receivables = Side(d.Receivables, true);
            OverdueReceivables = Side(d.OverdueReceivables, true);
            Payables = Side(d.Payables, false);
            OverduePayables = Side(d.OverduePayables, false);
            DuesSlices.Clear();
            DuesSlices.Add(new Controls.PieSlice("Receivables", Receivables, Math.Abs(d.Receivables), Controls.PieTone.Strong));
            DuesSlices.Add(new Controls.PieSlice("Payables", Payables, Math.Abs(d.Payables), Controls.PieTone.Soft));
            // This follows the same rule as the assets centre label. Receivables of 300 and
            // payables of 500 give 200, with no sign shown.
            NettDuesShort = Math.Abs(Math.Abs(d.Receivables) - Math.Abs(d.Payables)).ToString("N0");
            CashInHand = Side(d.CashInHand, true);
            BankAccounts = Side(d.BankAccounts, true);
            Fill(BankLedgers, d.BankLedgers.Select(b => (b.Name, b.Amount, $"{b.Amount:N2} {(b.Debit ? "Dr" : "Cr")}")));
            Fill(TopDebtors, d.TopDebtors.Select(b => (b.Name, b.Amount, $"{b.Amount:N2} Dr")));
            Fill(TopCreditors, d.TopCreditors.Select(b => (b.Name, b.Amount, $"{b.Amount:N2} Cr")));

            // Quantities show up to three decimals with trailing zeros and no group separators, so
            // 12.500 shows as "12.5".
            Fill(TopSaleQty, d.TopSaleQty.Select(b => (b.Name, b.Amount, b.Amount.ToString("0.###"))));
            Fill(TopPurchaseQty, d.TopPurchaseQty.Select(b => (b.Name, b.Amount, b.Amount.ToString("0.###"))));

            ClosingStock = d.ClosingStockValue.ToString("N2");
            Outwards = d.OutwardsValue.ToString("N2");
            Inwards = d.InwardsValue.ToString("N2");

            InventoryTurnover = d.InventoryTurnover.ToString("0.00");
            DebtEquity = $"{d.DebtEquityRatio:0.00} : 1";
            ReceivableDays = $"{d.ReceivableDays:0.00} days";
            ReturnOnInvestment = $"{d.ReturnOnInvestment:0.00} %";

            // This fetches at most 12 recent documents.
            var recent = await AppServices.Documents.GetListAsync(null, null, 12, false, null);
            Recent.Clear();
            foreach (var doc in recent) Recent.Add(doc);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string Side(decimal v, bool drPos)
    {
        // With drPos, zero and positive values read Dr. Without it, only negative values read Dr,
        // so zero reads Cr. For example, Side(-500, true) gives "500.00 Cr" and Side(-500, false)
        // gives "500.00 Dr".
        bool dr = drPos ? v >= 0 : v < 0;
        return $"{Math.Abs(v):N2} {(dr ? "Dr" : "Cr")}";
    }

    // Bar widths scale to the largest value; a non-zero bar keeps a little
    // width so a small month is still visible rather than vanishing.
    private static void Fill(ObservableCollection<LedgerLine> target, IEnumerable<(string label, decimal value, string text)> rows)
    {
        target.Clear();
        var list = rows.ToList();
        // An empty list gives a max of 0, so the loop adds nothing and the target is left cleared.
        decimal max = list.Count == 0 ? 0 : list.Max(r => Math.Abs(r.value));
        foreach (var r in list)
        {
            // A non-zero value keeps its share in proportion to the largest magnitude. With a max
            // of 1000, a row of 250 gets 0.25. A zero max, which happens when the list is empty or
            // all zero, gives every row a share of 0, so there is no division by zero.
            double share = max == 0 ? 0 : (double)(Math.Abs(r.value) / max);
            // Tiny bars are lifted to the floor: 10 against a max of 1000 would be 0.01, so it is
            // raised to 0.03. A zero row stays at 0 and is not lifted.
            if (share > 0 && share < MinBarShare) share = MinBarShare;
            target.Add(new LedgerLine(r.label, r.text, r.value, share));
        }
    }

    private static string Peak(IEnumerable<decimal> values)
    {
        decimal max = 0;
        // The peak is compared by magnitude, so a negative month can set it.
        foreach (var v in values) if (Math.Abs(v) > max) max = Math.Abs(v);
        // An empty or all-zero series gives an empty string rather than "Peak 0".
        return max == 0 ? "" : $"Peak {max:N0}";
    }

    [RelayCommand]
    private async Task ToggleChartsAsync()
    {
        // The flag flips before the save, so the view changes at once. If the save fails, the new
        // state holds for this session only and the stored value stays as it was.
        ShowCharts = !ShowCharts;
        try { await AppServices.Masters.SaveSettingAsync("opt.dashboard_charts", ShowCharts ? "1" : "0"); }
        catch { /* default holds */ }
    }

    [RelayCommand]
    private void OpenRecent()
    {
        // Nothing opens when no row is selected or the row is cancelled.
        if (SelectedRecent is not null && SelectedRecent.Status != "Cancelled")
            _main.EditDocument(SelectedRecent.Id, SelectedRecent.DocTypeCode);
    }

    /// <summary>Button 1 — show every entry (Sales + Purchase registers).</summary>
    [RelayCommand]
    private void ShowAll() => _main.ShowDocuments();

    /// <summary>Button 2 — Sales register: document-wise by month (day-wise collapsed).</summary>
    [RelayCommand]
    private void OpenSalesMonthWise() => _main.ShowSaleRegisterMonthWise(false);

    /// <summary>Button 3 — Purchase register: document-wise by month (day-wise collapsed).</summary>
    [RelayCommand]
    private void OpenPurchaseMonthWise() => _main.ShowSaleRegisterMonthWise(true);

    /// <summary>Button 4 — Sundry Creditors balances for the dashboard's period.</summary>
    [RelayCommand]
    private void OpenTopCreditors() => _main.ShowPartyBalancesForGroup("Sundry Creditors", periodFrom, periodTo);
    /// <summary>
    /// The debtors list is opened with the same period as the figures on the page.
    /// </summary>
    [RelayCommand]
    private void OpenTopDebtors() => _main.ShowPartyBalancesForGroup("Sundry Debtors", periodFrom, periodTo);
    /// <summary>Button 5 — Commodities in Balance.</summary>
    [RelayCommand]
    private void OpenTopCommodities() => _main.ShowCommodityBalanceFromDashboard();

    /// <summary>Button 6 — dated group balances for the Cash Bank card's period.</summary>
    [RelayCommand]
    private void OpenCashBank() => _main.ShowPartyBalancesForCashBank(periodFrom, periodTo);
}
