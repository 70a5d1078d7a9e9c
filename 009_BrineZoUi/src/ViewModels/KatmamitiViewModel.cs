/*
 * Drives an interest report screen for one party. The user picks a party, dates, rates and up to
 * three conditions, and Show sends them to the report service. Show caches the result and the
 * party in _last and _lastParty, then turns the rows into display strings and totals. Printing,
 * PDF, Excel, email and WhatsApp all go through BuildReport, which uses the rows the view ticked
 * through SetTicked, or every row when none are ticked. InitializeAsync loads the parties and the
 * default rate; until it runs, the default rate is 0.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Reports;

namespace BrineZo.Ui.ViewModels;

public partial class KatmamitiViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    public KatmamitiViewModel(MainViewModel main)
    {
        _main = main;
        // All three dates start at the financial-year bounds, and OnDate also becomes the date of
        // any interest journal posted later.
        FromDate = AppServices.FyStartDt; ToDate = AppServices.FyEndDt; OnDate = AppServices.FyEndDt;
    }
    public ObservableCollection<LedgerPick> Parties { get; } = new();
    public ObservableCollection<KatmaRowVm> Rows { get; } = new();
    [ObservableProperty] private LedgerPick? selectedParty;
    [ObservableProperty] private DateTime fromDate, toDate, onDate;
    [ObservableProperty] private string rate = "0", openingRate = "0";
    [ObservableProperty] private bool basis365 = true;
    [ObservableProperty] private bool dueDaysNotForBalance = true;
    /// <summary>
    /// Basis360 has no backing field and is the inverse of Basis365. Setting it true clears
    /// Basis365, and setting it false does nothing. OnBasis365Changed raises its change notice.
    /// </summary>
    public bool Basis360 { get => !Basis365; set { if (value) Basis365 = false; } }

    /// <summary>
    /// Each condition is a less/upto/rate triple kept as text. BuildConditions drops any triple
    /// whose upto is not a positive integer, so the blank second and third sets are ignored by
    /// default.
    /// </summary>
    [ObservableProperty] private string cond1Less = "15", cond1Upto = "365", cond1Rate = "18";
    [ObservableProperty] private string cond2Less = "", cond2Upto = "", cond2Rate = "";
    [ObservableProperty] private string cond3Less = "", cond3Upto = "", cond3Rate = "";

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string totalCredit = "", totalDebit = "", totalInterestCr = "", totalInterestDr = "";
    [ObservableProperty] private KatmaRowVm? totalRow;
    [ObservableProperty] private string principal = "", interestAmount = "", balance = "";

    /// <summary>
    /// Loaded from settings in InitializeAsync. ApplyDefaultRate uses it when the selected party
    /// has no positive rate of its own.
    /// </summary>
    private decimal _defaultRate;
    private int _interestDays = 365;
    /// <summary>
    /// The last result and the party it was built for. TransferInterest compares their account with
    /// SelectedParty, so the cached interest is posted only while the same party is selected.
    /// </summary>
    private KatmaResult? _last;
    private LedgerPick? _lastParty;
    /// <summary>
    /// When this list is non-empty, BuildReport prints only these rows and sums their totals
    /// instead of using the stored ones.
    /// </summary>
    private List<KatmaRowVm> _ticked = new();

    [ObservableProperty] private bool hasTicks;
    [ObservableProperty] private string tickNote = "";

    /// <summary>Asks the view to clear its row ticks when a fresh report is built.</summary>
    public event Action? ClearTicksRequested;

    /// <summary>
    /// Changing the party rewrites Rate, OpeningRate and Cond1Rate, replacing any rate the user
    /// typed.
    /// </summary>
    partial void OnSelectedPartyChanged(LedgerPick? value) => ApplyDefaultRate();

    partial void OnBasis365Changed(bool value) => OnPropertyChanged(nameof(Basis360));

    /// <summary>Ticked rows drive what gets printed; empty selection means all.</summary>
    public void SetTicked(IReadOnlyList<KatmaRowVm> rows)
    {
        // Kept as a separate list, so later changes to the view's list do not change the printed
        // set.
        _ticked = rows.ToList();
        HasTicks = _ticked.Count > 0;
        // The note is also appended to the printed subtitle, and the footer is left out while
        // ticks exist.
        TickNote = !HasTicks ? ""
            : TickMath.Note(_ticked.Count,
                ("Amt Cr", TickMath.Sum(_ticked, r => r.CrAmount).ToString("N2")),
                ("Amt Dr", TickMath.Sum(_ticked, r => r.DrAmount).ToString("N2")),
                ("Int Cr", TickMath.Sum(_ticked, r => r.InterestCr).ToString("N2")),
                ("Int Dr", TickMath.Sum(_ticked, r => r.InterestDr).ToString("N2")));
    }

    [RelayCommand]
    private void ClearTicks() => ClearTicksRequested?.Invoke();

    /// <summary>
    /// Null and zero both show as blank. For example, 1234.5 becomes "1234.50", with no thousands
    /// separators, unlike the N2 totals.
    /// </summary>
    private static string Num(decimal? v) => v is null or 0 ? "" : v.Value.ToString("0.00");

    private static string Date(DateOnly? d) => d?.ToString("dd-MM-yyyy") ?? "";

    /// <summary>
    /// A value is quoted only when it contains a comma, and null becomes an empty string.
    /// </summary>
    private static string Csv(string? s) => s is null ? "" : s.Contains(',') ? "\"" + s + "\"" : s;

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var p in await AppServices.Reports.GetInterestLedgersAsync()) Parties.Add(p);
            var settings = await AppServices.Masters.GetSettingsAsync();
            // If parsing fails, TryParse leaves the rate at 0.
            decimal.TryParse(settings.GetValueOrDefault("interest.default_rate", "0"), out _defaultRate);
            // A failed parse sets the value to 0, which the next line replaces with 365.
            int.TryParse(settings.GetValueOrDefault("opt.interest_days", "365"), out _interestDays);
            if (_interestDays <= 0) _interestDays = 365;
            // The basis follows the global month-30 option: when that option is on, the 360-day
            // basis is selected.
            Basis365 = !AppServices.DueMonth30;
            // With no party selected yet, this fills the rate fields from the default just loaded.
            ApplyDefaultRate();
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    private void ApplyDefaultRate()
    {
        // For example, a party rate of 0 with a default of 12 sets all three fields to "12", and
        // 12.50 shows as "12.5" because of the 0.## format.
        var r = SelectedParty is { InterestRate: > 0 } ? SelectedParty.InterestRate : _defaultRate;
        Rate = OpeningRate = Cond1Rate = r.ToString("0.##");
    }

    private List<KatmaCondition> BuildConditions()
    {
        var list = new List<KatmaCondition>();
        void Add(string less, string upto, string rate)
        {
            // A condition counts only when upto parses to a positive integer. A less or rate value
            // that fails to parse becomes 0.
            if (!int.TryParse(upto, out var u) || u <= 0) return;
            int.TryParse(less, out var l);
            decimal.TryParse(rate, out var r);
            list.Add(new KatmaCondition(l, u, r));
        }
        // Conditions keep their screen order, so condition 1 comes first in the list.
        Add(Cond1Less, Cond1Upto, Cond1Rate); Add(Cond2Less, Cond2Upto, Cond2Rate); Add(Cond3Less, Cond3Upto, Cond3Rate);
        return list;
    }

    // ---- commands ----------------------------------------------------------

    [RelayCommand]
    private async Task Show()
    {
        // This stops a second request from starting while one is running, for example when Print
        // or ChangeDate calls Show.
        if (IsBusy) return;
        if (SelectedParty is null) { System.Windows.MessageBox.Show("Select a party first.", "Interest", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        // Ticked rows belong to the previous result, so the view is asked to drop them before the
        // rows are replaced.
        ClearTicksRequested?.Invoke();
        IsBusy = true;
        try
        {
            // Rate text that will not parse is sent as 0 instead of raising an error.
            _ = decimal.TryParse(Rate, out var r); _ = decimal.TryParse(OpeningRate, out var open);
            // The party is captured before the await, so _lastParty records the party the request
            // was made for.
            var party = SelectedParty;
            var res = await AppServices.Reports.KatmamitiAsync(SelectedParty.AccountId,
                DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), DateOnly.FromDateTime(OnDate),
                r, open, BuildConditions(), Basis360, _interestDays, DueDaysNotForBalance);
            _last = res; _lastParty = party;

            Rows.Clear();
            // Rows with a non-empty Number are flagged as headers, and zero amounts and missing
            // dates show blank.
            foreach (var x in res.Rows)
                Rows.Add(new KatmaRowVm
                {
                    Number = x.Number, CrAmount = Num(x.CrAmount), CrDate = Date(x.CrDate), CrIntOn = Num(x.CrIntOn),
                    CrIntDate = Date(x.CrIntDate), DrAmount = Num(x.DrAmount), DrDate = Date(x.DrDate),
                    DrIntOn = Num(x.DrIntOn), DrIntDate = Date(x.DrIntDate), Days = x.Days?.ToString() ?? "",
                    InterestCr = Num(x.InterestCr), InterestDr = Num(x.InterestDr), IsHeader = x.Number.Length > 0,
                });
            TotalCredit = res.TotalCredit.ToString("N2"); TotalDebit = res.TotalDebit.ToString("N2");
            TotalInterestCr = res.TotalInterestCr.ToString("N2"); TotalInterestDr = res.TotalInterestDr.ToString("N2");
            // The total row reuses the N2 strings, so it has thousands separators while the body
            // rows do not.
            TotalRow = new KatmaRowVm { CrAmount = TotalCredit, DrAmount = TotalDebit, InterestCr = TotalInterestCr, InterestDr = TotalInterestDr };
            Principal = $"{res.Principal:N2} {res.PrincipalSide}";
            InterestAmount = $"{res.InterestAmount:N2} {res.InterestSide}";
            Balance = $"{res.Balance:N2} {res.BalanceSide}";
            _main.StatusText = $"Katmamiti for {SelectedParty.Name}: {res.Rows.Count} row(s).";
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task TransferInterest()
    {
        // With no report built yet, no party, or a report built for another party, this builds the
        // report instead of posting; the user must run the command again to transfer.
        if (_last is null || SelectedParty is null || _lastParty is null || _lastParty.AccountId != SelectedParty.AccountId) { await Show(); return; }
        // Only a positive amount is posted. The direction comes from InterestSide, not from the
        // sign.
        if (_last.InterestAmount <= 0) { System.Windows.MessageBox.Show("There is no interest to transfer.", "Interest", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        // Any side other than exactly "Dr." is posted with debitParty false.
        var debitParty = _last.InterestSide == "Dr.";
        var ok = System.Windows.MessageBox.Show(
            $"Post interest of {_last.InterestAmount:N2} ({_last.InterestSide}) for {SelectedParty.Name} " +
            $"as a Journal dated {OnDate:dd/MM/yyyy}?", "Transfer Interest to A/C",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (ok != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            // The amount is the one cached by the last Show. The date is OnDate as it stands now,
            // which may have been edited since the report was built.
            var number = await AppServices.Documents.TransferInterestAsync(
                SelectedParty.AccountId, _last.InterestAmount, debitParty, DateOnly.FromDateTime(OnDate));
            _main.StatusText = $"Interest posted as Journal {number}.";
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    [RelayCommand]
    private void EmailReport()
    {
        // With no report built, the rows are empty and the title falls back to the selected
        // party's name.
        var m = BuildReport();
        ReportEmail.Compose(m.Title, m);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        var m = BuildReport();
        await ReportWhatsApp.SendAsync(m.Title, m);
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // A cancelled prompt gives null and leaves the dates as they were. A chosen range rebuilds
        // the report at once.
        if (ReportDatePrompt.AskRange(false) is { } r) { FromDate = r.From; ToDate = r.To; await Show(); }
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Unlike Print, this does not build a report first, so it does nothing until Show has
            // run.
            if (_last is null) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            // The status changes only when Print reports that the job was sent.
            if (ReportPrinter.Print(model, model.Title)) _main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task Print()
    {
        // Builds the report if none exists. The second check stops here when Show failed or no
        // party was selected.
        if (_last is null) await Show();
        if (_last is null) return;
        try
        {
            var path = await PdfExporter.ExportReportAsync(BuildReport(), open: true);
            _main.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            if (_last is null) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            _main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// The title uses the party of the cached report, but the dates and rates in the header come
    /// from the current fields.
    /// </summary>
    private ReportResult BuildReport()
    {
        var report = new ReportResult
        {
            Title = (_last is null ? SelectedParty : _lastParty)?.Name ?? "",
            TitleAlignLeft = true,
            HeaderCenter = "Interest (Katmamiti)",
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}" + (HasTicks ? "   ·   " + TickNote : ""),
            HeaderRight = $"Interest on Date : {OnDate:dd-MM-yyyy}\nOpening Rate : {OpeningRate}%\nRate of Interest : {Rate}%",
            Landscape = false,
            FooterLines = HasTicks ? new List<(string Label, string Value)>() : new()
            {
                ("Principal Amount", Principal),
                ("Interest Amount", InterestAmount),
                ("Net Balance", Balance),
            },
            Columns = new List<ReportColumn>
            {
                new("no", "Number", IsAmount: false, Width: 0.9), new("cr", "Amt (Cr.)", true), new("crd", "Date", IsAmount: false, Width: 0.9), new("crint", "Int. on", true),
                new("dr", "Amt (Dr.)", true), new("drd", "Date", IsAmount: false, Width: 0.9), new("drint", "Int. on", true), new("days", "Days", IsQty: true, Width: 0.5), new("icr", "Int (Cr.)", true), new("idr", "Int (Dr.)", true),
            },
        };
        // Ticked rows replace the full list. Their cell strings are copied straight into the
        // report under the column keys above.
        var source = HasTicks ? _ticked : Rows.ToList();
        foreach (var r in source)
            report.Rows.Add(new()
            {
                ["no"] = r.Number, ["cr"] = r.CrAmount, ["crd"] = r.CrDate, ["crint"] = r.CrIntOn,
                ["dr"] = r.DrAmount, ["drd"] = r.DrDate, ["drint"] = r.DrIntOn, ["days"] = r.Days,
                ["icr"] = r.InterestCr, ["idr"] = r.InterestDr,
            });
        // With ticks, each total is recomputed from the ticked rows' strings. Otherwise the totals
        // stored by Show are reused.
        report.Totals["no"] = HasTicks ? $"Ticked ({source.Count})" : "TOTAL";
        report.Totals["cr"] = HasTicks ? TickMath.Sum(source, r => r.CrAmount).ToString("N2") : TotalCredit;
        report.Totals["dr"] = HasTicks ? TickMath.Sum(source, r => r.DrAmount).ToString("N2") : TotalDebit;
        report.Totals["icr"] = HasTicks ? TickMath.Sum(source, r => r.InterestCr).ToString("N2") : TotalInterestCr;
        report.Totals["idr"] = HasTicks ? TickMath.Sum(source, r => r.InterestDr).ToString("N2") : TotalInterestDr;
        return report;
    }

    /// <summary>
    /// Returns to the previous screen through the main view model.
    /// </summary>
    [RelayCommand]
    private void Close() => _main.GoBack();
}
