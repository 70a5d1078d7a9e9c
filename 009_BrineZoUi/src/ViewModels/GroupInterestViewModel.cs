/*
 * Builds a group-wise simple-interest report with one line per party and turns it into journal
 * postings or exported documents. InitializeAsync fills the group picker and sets the day basis,
 * the default rates and the interest-day count from settings. ShowAsync parses the rate text,
 * fetches per-party figures from the reports service and wraps each in a GroupInterestRowVm. Each
 * row's Changed callback points to Retotal, so editing a row rebuilds TotalRow.
 * TransferToAccountAsync posts the net interest columns as journals, and BuildReport flattens the
 * same rows for Excel, PDF, email and WhatsApp.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Engines;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Interest (simple) group-wise: one line per party under a chosen group.
/// Drilling into a row opens the interest detail for that party.
/// </summary>
public partial class GroupInterestViewModel : ObservableObject
{
    /// <summary>
    /// Owning shell, used for navigation (drill-in and GoBack) and for writing status text.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Number of days in the interest year, passed to the report as daysBasis365. It starts at 365
    /// and InitializeAsync replaces it from settings.
    /// </summary>
    private int _interestDays = 365;

    /// <summary>
    /// Condition is fixed here for the life of the view model. Dates default to the financial year
    /// and every rate box to "0". The group list stays empty until InitializeAsync runs.
    /// </summary>
    public GroupInterestViewModel(MainViewModel main, bool condition = false)
    {
        _main = main;
        Condition = condition;
        Groups = new ObservableCollection<string>();
        Rows = new ObservableCollection<GroupInterestRowVm>();
        _fromDate = AppServices.FyStartDt;
        _toDate = AppServices.FyEndDt;
        _onDate = AppServices.FyEndDt;
        _rate = "0";
        _rateCr = "0";
        _rateDr = "0";
        _openingRate = "0";
        // The condition screen starts with the last day added and the plain screen starts without
        // it.
        _addLastDay = condition;
        // Basis365 starts true and Basis360 false. InitializeAsync then overrides both from the
        // DueMonth30 setting.
        _basis365 = true;
        _tdsNote = "";
        _roundOff = true;
    }

    /// <summary>False = "Interest Simple": one rate for every party.
    /// True = "Interest Simple with Condition": separate Cr. and Dr. rates.</summary>
    public bool Condition { get; }

    /// <summary>
    /// Also used as the first part of the exported report title in BuildReport.
    /// </summary>
    public string ScreenTitle => Condition
        ? "Interest Simple with Condition (Group wise)"
        : "Interest Simple (Group wise)";

    /// <summary>Condition version: separate Cr. and Dr. rates.</summary>
    public bool ShowCrDrRates => Condition;
    /// <summary>Plain version: one Int. Rate for every party.</summary>
    public bool ShowSingleRate => !Condition;

    /// <summary>
    /// Null until InitializeAsync selects the first entry. While it is null, ShowAsync does
    /// nothing.
    /// </summary>
    [ObservableProperty] private string _selectedGroup;
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private DateTime _onDate;
    /// <summary>
    /// Rates are kept as text and parsed with decimal.TryParse when used, so a blank or non-numeric
    /// box counts as 0.
    /// </summary>
    [ObservableProperty] private string _rate;
    [ObservableProperty] private string _rateCr;
    [ObservableProperty] private string _rateDr;
    [ObservableProperty] private string _openingRate;
    [ObservableProperty] private bool _addLastDay;
    /// <summary>
    /// Basis360 and Basis365 are separate flags. The calculation, the drill-in and the subtitle
    /// read only Basis360.
    /// </summary>
    [ObservableProperty] private bool _basis360;
    [ObservableProperty] private bool _basis365;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Null when there are no rows, so the exported report then has no TOTAL line.
    /// </summary>
    [ObservableProperty] private GroupInterestRowVm? _totalRow;
    [ObservableProperty] private string _tdsNote;
    /// <summary>Round-off setting, pushed to every row; changing it
    /// re-totals the report.</summary>
    [ObservableProperty] private bool _roundOff;
    /// <summary>
    /// Called by the toolkit after RoundOff changes. Rows already loaded get the new value here,
    /// and rows built later in ShowAsync copy RoundOff when they are created.
    /// </summary>
    partial void OnRoundOffChanged(bool value)
    {
        foreach (var r in Rows) r.RoundOff = value;
        Retotal();
    }

    public ObservableCollection<string> Groups { get; }
    public ObservableCollection<GroupInterestRowVm> Rows { get; }

    public async Task InitializeAsync()
    {
        try
        {
            // Added before the service's group names, so the combined creditors/debtors choice is
            // always the first entry.
            Groups.Add(CreditorsDebtors);
            foreach (var g in await AppServices.Reports.GetAccountGroupNamesAsync())
                Groups.Add(g);
            SelectedGroup = CreditorsDebtors;
            // DueMonth30 true means a 360-day basis, and the two flags are set as opposites.
            Basis360 = AppServices.DueMonth30;
            Basis365 = !AppServices.DueMonth30;
            // Default interest rate from settings pre-fills the rate boxes.
            var defaultRate = await AppServices.Masters.GetSettingsAsync();
            // For example, a setting of "12.50" parses to 12.50 and formats with "0.##" as "12.5",
            // which fills all four boxes. A value of zero or non-numeric text leaves them at "0".
            if (decimal.TryParse(defaultRate.GetValueOrDefault("interest.default_rate", "0"), out var setRate) && setRate > 0)
            {
                var s = setRate.ToString("0.##");
                Rate = s; RateCr = s; RateDr = s; OpeningRate = s;
            }
            // The same year of days as the party's interest detail, so a drilled-in row agrees.
            int.TryParse(defaultRate.GetValueOrDefault("opt.interest_days", "365"), out _interestDays);
            if (_interestDays <= 0) _interestDays = 365;
        }
        catch (Exception ex)
        {
            // Any failure is shown as a warning, and groups already added stay in the picker.
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>The group chosen for the report — or the creditor and debtor
    /// groups when the "Creditors/Debtors" entry is picked.</summary>
    private IReadOnlyCollection<string> ChosenGroups()
        => SelectedGroup == CreditorsDebtors
            ? new[] { "Sundry Creditors", "Sundry Debtors" }
            : new[] { SelectedGroup ?? "" };

    /// <summary>The row whose detail is being shown — for Esc-back return.</summary>
    public GroupInterestRowVm? DrilledRow { get; private set; }

    /// <summary>Open interest detail for a party row.</summary>
    public void OpenLedgerDetail(GroupInterestRowVm row)
    {
        // Stored before navigating, so the row can be found again when the user returns with Esc.
        DrilledRow = row;
        // The plain screen worked every side at its one rate (see ShowAsync), so the detail does too.
        _main.ShowInterestForLedger(Condition, row.AccountId,
            FromDate, ToDate, OnDate, Rate, Condition ? RateCr : Rate, Condition ? RateDr : Rate,
            OpeningRate, /*use365:*/ !Basis360, AddLastDay);
    }

    [RelayCommand]
    private async Task ShowAsync()
    {
        // Blocks a second run while one is in progress and any run before a group is chosen.
        if (IsBusy || SelectedGroup == null) return;
        IsBusy = true;
        try
        {
            decimal.TryParse(Rate, out var rate);
            decimal.TryParse(RateCr, out var rateCr);
            decimal.TryParse(RateDr, out var rateDr);
            decimal.TryParse(OpeningRate, out var opening);
            // The plain screen ignores the Cr./Dr. boxes. For example, Rate "10" with RateCr "0"
            // gives 10 on both sides.
            if (!Condition) { rateCr = rate; rateDr = rate; }
            var data = await AppServices.Reports.GroupInterestAsync(
                ChosenGroups(), DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate),
                DateOnly.FromDateTime(OnDate),
                rateCr, rateDr, opening,
                basis360: Basis360, daysBasis365: _interestDays,
                addLastDay: AddLastDay, applyCondition: Condition);
            // TDS on interest (194A) applies to every row when 194A is on.
            var tds = TdsConfig.FromSettings(await AppServices.Masters.GetSettingsAsync());
            // Both switches must be on. Otherwise the note explains which setting is off, and rows
            // get no TDS config.
            bool tdsOnInterest = tds.Enabled && tds.InterestEnabled;
            TdsNote = tdsOnInterest
                ? $"TDS 194A: {tds.InterestRate:0.##}% on interest of {tds.InterestThreshold:N0} and above"
                : TdsOffReason(tds);
            // Old rows are dropped before the rebuild. TotalRow is recomputed once after the loop.
            Rows.Clear();
            foreach (var r in data)
            {
                // For example, a 500 debit balance is stored as SignedBalance -500.
                var vm = new GroupInterestRowVm
                {
                    AccountId = r.AccountId,
                    Name = r.Name,
                    CreditRaw = r.Credit,
                    DebitRaw = r.Debit,
                    // Signed closing balance: + = credit, - = debit.
                    SignedBalance = (r.BalanceIsCredit ? r.Balance : -r.Balance),
                    InterestCrRaw = r.InterestCr,
                    InterestDrRaw = r.InterestDr,
                    HasOpening = r.HasOpening,
                    Tds194A = tdsOnInterest ? tds : null,
                    RoundOff = RoundOff,
                };
                // Changed is assigned only after this call, so the automatic TDS step does not
                // reach Retotal row by row.
                vm.ApplyAutoTds();
                // Later edits to a row, such as Adjust or Tds, re-total the report through this
                // callback.
                vm.Changed = Retotal;
                Rows.Add(vm);
            }
            Retotal();
            _main.StatusText = $"Group interest: {Rows.Count} ledger(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Sum the rows into the TOTAL line — including the
    /// Adjust (±) and Tds edits.</summary>
    private void Retotal()
    {
        // With no rows, TotalRow is cleared instead of left as a row of zeros.
        if (Rows.Count == 0) { TotalRow = null; return; }
        // A fresh total row is built each time. The net columns are set through overrides as sums
        // of each row's own net values, so adjustments, TDS and rounding made per row carry into
        // the TOTAL.
        TotalRow = new GroupInterestRowVm
        {
            CreditRaw = Rows.Sum(r => r.CreditRaw),
            DebitRaw = Rows.Sum(r => r.DebitRaw),
            SignedBalance = Rows.Sum(r => r.SignedBalance),
            InterestCrRaw = Rows.Sum(r => r.InterestCrRaw),
            InterestDrRaw = Rows.Sum(r => r.InterestDrRaw),
            NetCrOverride = Rows.Sum(r => r.NetInterestCrRaw),
            NetDrOverride = Rows.Sum(r => r.NetInterestDrRaw),
            NetBalanceOverride = Rows.Sum(r => r.NetBalanceRaw),
            Adjust = Rows.Sum(r => r.Adjust),
            Tds = Rows.Sum(r => r.Tds),
        };
    }

    /// <summary>Why 194A TDS is off — for the note shown with the report.</summary>
    public static string TdsOffReason(TdsConfig tds)
        => !tds.Enabled ? "TDS is switched off in Configuration → TDS / TCS (\"Required TDS Deduction\")."
         : !tds.InterestEnabled ? "Interest (194A) is not ticked in Configuration → TDS / TCS."
         : "Interest (194A) has no rate in Configuration → TDS / TCS.";

    /// <summary>Post the Net Interest Cr./Dr. columns as journal vouchers
    /// dated On Date, optionally with a separate TDS voucher.</summary>
    [RelayCommand]
    private async Task TransferToAccountAsync()
    {
        // Nothing is posted until ShowAsync has filled Rows.
        if (Rows.Count == 0)
        {
            MessageBox.Show("Run the report first.",
                "Transfer to A/c", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The counts include only positive net amounts. These counts and sums feed only the dialog
        // text.
        var crCount = Rows.Count(r => r.NetInterestCrRaw > 0);
        var drCount = Rows.Count(r => r.NetInterestDrRaw > 0);
        var crAmt = Rows.Sum(r => r.NetInterestCrRaw);
        var drAmt = Rows.Sum(r => r.NetInterestDrRaw);
        var totalTds = Rows.Sum(r => r.Tds);
        // Pick which side(s) to post and whether the TDS goes in a
        // separate voucher.
        var dialog = new Views.TransferInterestDialog(
            $"Credit Interest:  {crCount} party(s),  {crAmt:N2}\n" +
            $"Debit Interest:  {drCount} party(s),  {drAmt:N2}\n" +
            $"TDS Cr.:  {totalTds:N2}\n\n" +
            $"Journal date:  {OnDate:dd-MM-yyyy}")
            { Owner = System.Windows.Application.Current.MainWindow };
        // A cancelled or closed dialog posts nothing.
        if (dialog.ShowDialog() != true) return;

        // Percentages are parsed again from the current boxes, while the amounts come from the
        // rows as last shown.
        decimal.TryParse(Rate, out var commonRate);
        decimal.TryParse(RateCr, out var crRate);
        decimal.TryParse(RateDr, out var drRate);
        decimal.TryParse(OpeningRate, out var opening);
        var crPct = Condition ? crRate : commonRate;
        var drPct = Condition ? drRate : commonRate;

        var lines = new List<DocumentService.InterestTransferLine>();
        foreach (var r in Rows)
        {
            // Credit lines carry the row's TDS and TDS rate. Debit lines are flagged true and
            // carry zero TDS.
            if (dialog.IncludeCredit && r.NetInterestCrRaw > 0)
                lines.Add(new(r.AccountId, r.Name, r.NetInterestCrRaw, false,
                    r.Tds, crPct, r.TdsRate, opening, r.HasOpening));
            if (dialog.IncludeDebit && r.NetInterestDrRaw > 0)
                lines.Add(new(r.AccountId, r.Name, r.NetInterestDrRaw, true,
                    0m, drPct, 0m, opening, r.HasOpening));
        }
        // For example, if only Debit is ticked and no row has a positive Dr. net amount, the list
        // is empty.
        if (lines.Count == 0)
        {
            MessageBox.Show("Nothing to post for the selected side(s).",
                "Transfer to A/c", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var date = DateOnly.FromDateTime(OnDate);

        // Interest already posted on this date? Offer to replace it or to
        // post a new extra journal.
        var existing = await AppServices.Documents.FindInterestJournalsAsync(date);
        // Null ids mean new vouchers are created. Yes below fills them with the ids of the
        // existing vouchers.
        long? replaceCrId = null, replaceDrId = null;
        if (existing.Interest != null || existing.InterestTds != null)
        {
            // Only document numbers that exist are joined, so a lone TDS voucher shows just its
            // own number.
            var refs = string.Join(", ",
                new[] { existing.Interest?.DocNo, existing.InterestTds?.DocNo }.Where(n => n != null));
            var choice = MessageBox.Show(
                $"Interest is already posted for {OnDate:dd-MM-yyyy} as Journal {refs}.\n\n" +
                "Yes - replace it in the SAME voucher number(s)\n" +
                "No  - post this as a NEW extra Journal\n" +
                "Cancel - do nothing",
                "Interest already transferred",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel stops here. No leaves both ids null, so a new extra journal is posted.
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.Yes)
            { replaceCrId = existing.Interest?.Id; replaceDrId = existing.InterestTds?.Id; }
        }
        else if (MessageBox.Show(
            $"Post interest for {lines.Count} ledger line(s) dated {OnDate:dd-MM-yyyy}" +
            $"{(dialog.WithTds ? ", with a separate TDS voucher" : "")}?",
            "Transfer to A/c", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            // tdsNo comes back null when no separate TDS voucher was made, which selects the
            // shorter message below.
            var (crNo, tdsNo) = await AppServices.Documents.TransferGroupInterestAsync(
                lines, date, dialog.WithTds,
                replaceCrId, replaceDrId);
            // Name what was made: the second voucher is TDS, not interest.
            var posted = tdsNo is null
                ? $"Journal {crNo}"
                : $"Journal {crNo} (interest) and {tdsNo} (TDS)";
            _main.StatusText = $"Interest posted as {posted}.";
            MessageBox.Show($"Posted as {posted}.",
                "Transfer to A/c", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure the status text keeps its previous value.
            MessageBox.Show(ex.Message, "Transfer to A/c",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        try
        {
            // With no rows, the export quietly does nothing.
            if (Rows.Count == 0) return;
            // The exporter's returned text is appended to the status line.
            _main.StatusText = "Exported: " + await PdfExporter.ExportReportExcelAsync(BuildReport());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            if (Rows.Count == 0) return;
            _main.StatusText = "PDF saved: " + await PdfExporter.ExportReportAsync(BuildReport());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void EmailReport()
    {
        // Email and WhatsApp run without a row check, so they build the report from whatever rows
        // exist.
        var report = BuildReport();
        ReportEmail.Compose(report.Title, report);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var report = BuildReport();
        await ReportWhatsApp.SendAsync(report.Title, report);
    }

    private ReportResult BuildReport()
    {
        // Each column key must match a key in the row dictionaries below.
        var columns = new List<ReportColumn>
        {
            new("party", "Party Name", IsAmount: false, Width: 2.4),
            new("cr", "Amount (Cr.)", true),
            new("dr", "Amount (Dr.)", true),
            new("bal", "Balance", true),
            new("balside", "Cr./Dr.", IsAmount: false, Width: 0.5),
            new("icr", "Int. (Cr.)", true),
            new("idr", "Int. (Dr.)", true),
            new("adj", "Adjust", true, Width: 0.8),
            new("nicr", "Net Int. (Cr.)", true),
            new("nidr", "Net Int. (Dr.)", true),
            new("tds", "TDS Cr.", true, Width: 0.8),
            new("net", "Net Balance", true),
            new("netside", "Cr./Dr.", IsAmount: false, Width: 0.5),
        };
        // Adjust and Tds print blank when zero and are formatted here with N2. The other cells use
        // the row's own text properties.
        var rows = Rows.Select(r => new Dictionary<string, string>
        {
            ["party"] = r.Name,
            ["cr"] = r.Credit,
            ["dr"] = r.Debit,
            ["bal"] = r.Balance,
            ["balside"] = r.BalanceSide,
            ["icr"] = r.InterestCr,
            ["idr"] = r.InterestDr,
            ["adj"] = r.Adjust == 0 ? "" : r.Adjust.ToString("N2"),
            ["nicr"] = r.NetInterestCr,
            ["nidr"] = r.NetInterestDr,
            ["tds"] = r.Tds == 0 ? "" : r.Tds.ToString("N2"),
            ["net"] = r.NetBalance,
            ["netside"] = r.NetBalanceSide,
        }).ToList();
        // The TOTAL line fills only the party, amount, net interest and net balance cells, and the
        // others stay blank. It is empty when TotalRow is null.
        var totals = new Dictionary<string, string>();
        if (TotalRow is { } t)
        {
            totals["party"] = "TOTAL";
            totals["cr"] = t.Credit;
            totals["dr"] = t.Debit;
            totals["nicr"] = t.NetInterestCr;
            totals["nidr"] = t.NetInterestDr;
            totals["net"] = t.NetBalance;
            totals["netside"] = t.NetBalanceSide;
        }
        return new ReportResult
        {
            Title = $"{ScreenTitle} - {SelectedGroup}",
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}   ·   " +
                $"Interest on {OnDate:dd-MM-yyyy}   ·   " +
                $"{(Condition ? $"Cr. {RateCr}% / Dr. {RateDr}%" : $"{Rate}%")}   ·   " +
                $"{(Basis360 ? "360" : "365")} days",
            Landscape = true,
            Columns = columns,
            Rows = rows,
            Totals = totals,
        };
    }

    /// <summary>First entry of the group picker: the Sundry Creditors and
    /// Sundry Debtors groups together.</summary>
    public const string CreditorsDebtors = "CREDITORS / DEBTORS";

    /// <summary>
    /// Returns to the previous screen through the shell.
    /// </summary>
    [RelayCommand]
    private void Close() => _main.GoBack();
}
