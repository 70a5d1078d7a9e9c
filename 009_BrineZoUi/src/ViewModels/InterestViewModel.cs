/*
 * Loads the ledgers that carry interest and the interest settings, lets the user pick a party,
 * dates and rates, and on Show gets an interest calculation. A span that crosses calendar years is
 * worked through MultiYearInterest; any other span goes through one report call. The result fills
 * Rows, a total row and the principal, interest and balance summary. The result and the account it
 * was run for are kept in _last and _lastAccountId, and the transfer, email, WhatsApp, print and
 * Excel commands build from that stored result. Ticks flow in from the view through SetTicked and
 * narrow the exported report to the ticked rows. InitializeAsync must run before Show so that
 * Parties and the default rate are loaded.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Engines;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Backs the interest screen in both its conditional and its simple form; the simple one is the
/// same screen with <see cref="ShowCrDrRates"/> off. <see cref="MainViewModel"/> passes itself in.
/// </summary>
public partial class InterestViewModel : ObservableObject
{
    /// <summary>
    /// Used to set the status text, drill to a voucher and go back.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Fixed at construction. It picks which rate fields are shown and the header layout of the
    /// report, and it is passed as the last argument to both calculation paths.
    /// </summary>
    private readonly bool _condition;
    /// <summary>
    /// Stays 0 when the setting is missing or does not parse, because TryParse writes 0 on failure.
    /// It is used only when the selected party has no positive rate of its own.
    /// </summary>
    private decimal _defaultRate;
    /// <summary>
    /// Holds 365 until InitializeAsync replaces it from settings.
    /// </summary>
    private int _interestDays = 365;
    /// <summary>
    /// Null until a Show succeeds. A failing Show leaves the previous result in place.
    /// </summary>
    private InterestResult? _last;
    /// <summary>
    /// Records the party that _last belongs to. The user can pick another party after Show, so
    /// TransferInterest compares this value with SelectedParty before posting.
    /// </summary>
    private long? _lastAccountId;
    /// <summary>
    /// Replaced as a whole by SetTicked each time the view reports a change.
    /// </summary>
    private List<InterestRowVm> _ticked = new();

    public InterestViewModel(MainViewModel main, bool condition = true)
    {
        _main = main;
        _condition = condition;
        Parties = new ObservableCollection<LedgerPick>();
        Rows = new ObservableCollection<InterestRowVm>();
        // The range starts at the financial-year bounds, and the interest date starts at year end.
        _fromDate = AppServices.FyStartDt;
        _toDate = AppServices.FyEndDt;
        _onDate = AppServices.FyEndDt;
    }

    public ObservableCollection<LedgerPick> Parties { get; }
    public ObservableCollection<InterestRowVm> Rows { get; }

    public bool Condition => _condition;
    public bool ShowCrDrRates => _condition;
    public bool ShowSingleRate => !_condition;
    public bool ShowConditionExtras => _condition;
    public string ScreenTitle => _condition ? "Interest (Conditional)" : "Interest (Simple)";

    /// <summary>
    /// Basis360 is the inverse of Basis365. Setting it true clears Basis365; setting it false
    /// changes nothing. The calculation receives !Basis365 as its 360 flag.
    /// </summary>
    public bool Basis360 { get => !Basis365; set { if (value) Basis365 = false; } }

    // ---- Inputs ---------------------------------------------------------------------------------

    [ObservableProperty] private string _rate = "0";
    [ObservableProperty] private LedgerPick? _selectedParty;
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private DateTime _onDate;
    [ObservableProperty] private string _rateCr = "0";
    [ObservableProperty] private string _rateDr = "0";
    [ObservableProperty] private string _openingRate = "0";
    [ObservableProperty] private bool _basis365 = true;
    [ObservableProperty] private bool _addLastDay = true;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Typing one rate copies it into both the credit and debit rates. This also happens in
    /// conditional mode, so any code that restores rates must set Rate before RateCr and RateDr.
    /// </summary>
    partial void OnRateChanged(string value) { RateCr = value; RateDr = value; }

    /// <summary>
    /// Picking a party resets all four rate fields, which overwrites any rate the user typed.
    /// </summary>
    partial void OnSelectedPartyChanged(LedgerPick? value) => ApplyDefaultRates();

    /// <summary>
    /// Basis360 is computed, so its change is raised by hand whenever Basis365 changes.
    /// </summary>
    partial void OnBasis365Changed(bool value) => OnPropertyChanged(nameof(Basis360));

    [ObservableProperty] private InterestRowVm? _totalRow;

    [ObservableProperty] private string _principal = "";
    [ObservableProperty] private string _interestAmount = "";
    [ObservableProperty] private string _balance = "";
    [ObservableProperty] private string _yearsNote = "";
    /// <summary>
    /// HasYearsNote is computed from YearsNote, so it is notified here.
    /// </summary>
    partial void OnYearsNoteChanged(string value) => OnPropertyChanged(nameof(HasYearsNote));

    public bool HasYearsNote => !string.IsNullOrEmpty(YearsNote);

    [ObservableProperty] private bool _hasTicks;
    [ObservableProperty] private string _tickNote = "";

    /// <summary>Tells the view to remove the coloured ticks on its own grid.</summary>
    public event Action? ClearTicksRequested;

    /// <summary>
    /// Only raises the event. _ticked changes only when the view reports back through SetTicked.
    /// </summary>
    [RelayCommand]
    private void ClearTicks() => ClearTicksRequested?.Invoke();

    /// <summary>
    /// The view cannot be ticked from the model: the grid belongs to the view. The view reports
    /// every tick change back here.
    /// </summary>
    public void SetTicked(IReadOnlyList<InterestRowVm> rows)
    {
        // ToList copies the list, so later changes to the view's own list do not reach _ticked.
        _ticked = rows.ToList();
        HasTicks = _ticked.Count > 0;
        // The sums use the decimal source rows, not the display strings. For example, ticked
        // credits of 100 and 50.5 give "150.50".
        var t = Ticked();
        TickNote = HasTicks
            ? TickMath.Note(_ticked.Count,
                ("Amt Cr", t.Sum(r => r.Credit).ToString("N2")),
                ("Amt Dr", t.Sum(r => r.Debit).ToString("N2")),
                ("Int Cr", t.Sum(r => r.InterestCr).ToString("N2")),
                ("Int Dr", t.Sum(r => r.InterestDr).ToString("N2")))
            : "";
    }

    /// <summary>
    /// Source holds the InterestRow each grid row was built from in Show. OfType drops rows with no
    /// such Source, such as the total row.
    /// </summary>
    private List<InterestRow> Ticked() => _ticked.Select(t => t.Source).OfType<InterestRow>().ToList();

    // ---- Setup ----------------------------------------------------------------------------------

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var c in await AppServices.Reports.GetInterestLedgersAsync()) Parties.Add(c);
            var settings = await AppServices.Masters.GetSettingsAsync();
            // A missing key falls back to "0", and unparsable text also gives 0.
            decimal.TryParse(settings.GetValueOrDefault("interest.default_rate", "0"), out _defaultRate);
            // TryParse writes 0 when the text does not parse, so the next line also covers that
            // case.
            int.TryParse(settings.GetValueOrDefault("opt.interest_days", "365"), out _interestDays);
            if (_interestDays <= 0) _interestDays = 365;
            // Basis365 is off exactly when DueMonth30 is set.
            Basis365 = !AppServices.DueMonth30;
            // Applied again because _defaultRate has only now been read.
            ApplyDefaultRates();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // Reopens the calculation a drilled-in voucher was made from — the same ledger, dates, rates
    // and switches — rather than making the user pick the ledger and the dates again.
    public async Task InitializeForLedgerAsync(long accountId, DateTime from, DateTime to, DateTime onDate,
        string rate, string rateCr, string rateDr, string openingRate, bool basis365, bool addLastDay)
    {
        // The order matters here. Parties must be loaded before the party lookup. The party must
        // be set before the rates, because changing the party resets them. Rate must come before
        // RateCr and RateDr, because it copies into both. If the account is not in Parties,
        // SelectedParty becomes null and Show only asks for a party.
        LandOnRows = true;
        await InitializeAsync();
        SelectedParty = Parties.FirstOrDefault(p => p.AccountId == accountId);
        FromDate = from;
        ToDate = to;
        OnDate = onDate;
        Basis365 = basis365;
        AddLastDay = addLastDay;
        Rate = rate;
        RateCr = rateCr;
        RateDr = rateDr;
        OpeningRate = openingRate;
        await Show();
    }

    /// <summary>
    /// Drills to the voucher a row came from.
    /// </summary>
    public void OpenDocument(InterestRowVm row)
    {
        // Only rows with a non-empty DocType and a positive DocId are opened. Rows with DocId 0
        // and the total row do nothing.
        if (row is not { DocType: { Length: > 0 }, DocId: > 0 }) return;
        // These properties are set before drilling, so the screen can return to the rows and the
        // row that was opened.
        LandOnRows = true;
        DrilledRow = row;
        _main.DrillToDocument(row.DocId, row.DocType);
    }

    public InterestRowVm? DrilledRow { get; private set; }

    /// <summary>
    /// True when the screen was reopened by drilling to a voucher.
    /// </summary>
    public bool LandOnRows { get; set; }

    private void ApplyDefaultRates()
    {
        // The party's own rate is used only when it is above zero. "0.##" trims the text, so 18
        // shows as "18" and 12.5 as "12.5", while 0.125 rounds to "0.13".
        var rate = SelectedParty is { InterestRate: > 0 } ? SelectedParty.InterestRate : _defaultRate;
        var text = rate.ToString("0.##");
        Rate = text; RateCr = text; RateDr = text; OpeningRate = text;
    }

    // ---- Show -----------------------------------------------------------------------------------

    [RelayCommand]
    private async Task Show()
    {
        // Blocks a second calculation while one is running. IsBusy is reset in finally on every
        // path.
        if (IsBusy) return;
        if (SelectedParty is null) { MessageBox.Show("Select a party first.", "Interest", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The ticks name rows of the grid they were made on, so refilling the grid clears them.
        ClearTicksRequested?.Invoke();
        // The account is captured before any await, so _lastAccountId names the party this run was
        // for even if the selection changes meanwhile.
        var accountId = SelectedParty.AccountId;
        IsBusy = true;
        try
        {
            // Rate text that does not parse is used as 0.
            decimal.TryParse(RateCr, out var rateCreditBal);
            decimal.TryParse(RateDr, out var rateDebitBal);
            decimal.TryParse(OpeningRate, out var openingBal);
            // Only the date part of each picker value is used.
            var from = DateOnly.FromDateTime(FromDate);
            var to = DateOnly.FromDateTime(ToDate);
            var onDate = DateOnly.FromDateTime(OnDate);

            // A span crossing calendar years is worked year by year; the years note is set only then.
            InterestResult result;
            // The multi-year path identifies the party by name, while the single call uses the
            // account id. Both receive the same rates and switches.
            if (MultiYearInterest.Spans(from, to))
            {
                var run = await MultiYearInterest.BuildAsync(SelectedParty.Name, from, to, onDate,
                    rateCreditBal, rateDebitBal, openingBal, !Basis365, _interestDays, AddLastDay, _condition);
                result = run.Result;
                YearsNote = run.Note;
            }
            else
            {
                result = await AppServices.Reports.InterestConditionAsync(SelectedParty.AccountId, from, to, onDate,
                    rateCreditBal, rateDebitBal, openingBal, !Basis365, _interestDays, AddLastDay, _condition);
                YearsNote = "";
            }

            // The result is stored before the grid is filled, so the transfer and export commands
            // see this run.
            _last = result;
            _lastAccountId = accountId;
            Rows.Clear();
            // Grid dates use dashes. Zero amounts show blank through Num, and Source keeps the
            // underlying row for ticking and drilling.
            foreach (var r in result.Rows)
                Rows.Add(new InterestRowVm
                {
                    Date = r.Date.ToString("dd-MM-yyyy"),
                    DueDate = r.DueDate.ToString("dd-MM-yyyy"),
                    Remarks = r.Remarks,
                    Credit = Num(r.Credit),
                    Debit = Num(r.Debit),
                    IntDate = r.IntDate.ToString("dd-MM-yyyy"),
                    Days = r.Days.ToString(),
                    InterestCr = Num(r.InterestCr),
                    InterestDr = Num(r.InterestDr),
                    DocId = r.DocId,
                    DocType = r.DocType,
                    Source = r,
                });
            // The total row is separate from Rows, carries IsTotal, and has no DocId or Source.
            TotalRow = new InterestRowVm
            {
                Credit = result.TotalCredit.ToString("N2"),
                Debit = result.TotalDebit.ToString("N2"),
                InterestCr = result.TotalInterestCr.ToString("N2"),
                InterestDr = result.TotalInterestDr.ToString("N2"),
                IsTotal = true,
            };
            // Each amount is followed by its side text, for example "1,250.00 Dr.".
            Principal = $"{result.Principal:N2} {result.PrincipalSide}";
            InterestAmount = $"{result.InterestAmount:N2} {result.InterestSide}";
            Balance = $"{result.Balance:N2} {result.BalanceSide}";
            _main.StatusText = $"Interest for {SelectedParty.Name}: {result.Rows.Count} row(s).";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }

    // ---- Transfer Interest to A/c ---------------------------------------------------------------

    /// <summary>
    /// Posts the shown interest as a Journal, with its TDS as a second Journal when chosen in the
    /// dialog.
    /// </summary>
    [RelayCommand]
    private async Task TransferInterest()
    {
        // With nothing calculated yet for the chosen party, the press only runs the calculation; the
        // user presses again to post.
        if (_last is null || SelectedParty is null || _lastAccountId != SelectedParty.AccountId) { await Show(); return; }
        // Zero or negative interest is refused before any dialog opens.
        if (_last.InterestAmount <= 0) { MessageBox.Show("There is no interest to transfer.", "Interest", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        // On Dr. the shown interest is interest paid by the party; on Cr. it is interest allowed.
        var partyDebit = _last.InterestSide == "Dr.";
        // The journal is dated on the interest-on date, not on ToDate.
        var date = DateOnly.FromDateTime(OnDate);
        var settings = await AppServices.Masters.GetSettingsAsync();
        var tdsCfg = TdsConfig.FromSettings(settings);
        var dialog = new Views.TransferPartyInterestDialog(SelectedParty.Name, date,
                                                           _last.InterestAmount, _last.InterestSide, tdsCfg)
        { Owner = Application.Current.MainWindow };
        // The amounts posted come from the dialog's Interest and Tds, which are passed on below
        // instead of the calculated amount.
        if (dialog.ShowDialog() != true) return;

        // Interest already posted for this ledger on this date is found before posting; it can be
        // replaced in the same voucher number(s) or posted as a new Journal.
        var already = await AppServices.Documents.InterestAlreadyPostedAsync(date, SelectedParty!.AccountId);
        long? amendInterest = null, amendTds = null;
        if (already.Interest is not null || already.Tds is not null)
        {
            // Only voucher numbers that were found are listed, so interest without TDS shows a
            // single number.
            var numbers = string.Join(", ", new[] { already.Interest?.Item2, already.Tds?.Item2 }.Where(n => n is not null));

            // Replacing in place is offered only when the existing journal holds this ledger
            // alone.
            if (already.OnlyThisLedger)
            {
                var replace = MessageBox.Show($"{SelectedParty.Name}'s interest is already posted for {OnDate:dd-MM-yyyy} " +
                    $"as Journal {numbers}.\n\n" +
                    "Yes - replace it in the SAME voucher number(s)\n" +
                    "No  - post this as a NEW extra Journal\n" +
                    "Cancel - do nothing",
                    "Interest already transferred", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (replace == MessageBoxResult.Cancel) return;
                // Yes fills the ids of the vouchers to amend. No leaves both null, so a new
                // Journal is posted.
                if (replace == MessageBoxResult.Yes)
                {
                    amendInterest = already.Interest?.Item1;
                    amendTds = already.Tds?.Item1;
                }
            }
            else
            {
                // A journal shared with other ledgers is never amended here; the only choice is a
                // new Journal or nothing.
                var overwrite = MessageBox.Show($"{SelectedParty.Name}'s interest is already posted for {OnDate:dd-MM-yyyy} " +
                    $"inside Journal {numbers}, which also carries {already.OtherLedgers} other ledger(s).\n\n" +
                    "That voucher cannot be replaced from this screen without losing their interest - " +
                    "edit it from Group wise Interest, or open the Journal itself.\n\n" +
                    "Post this as a NEW extra Journal?",
                    "Interest already transferred", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (overwrite != MessageBoxResult.Yes) return;
            }
        }

        // The rate recorded with the posting is, in conditional mode, the rate for the party's
        // side, for example RateDr when the side is "Dr.". Simple mode uses Rate.
        decimal.TryParse(Condition ? (partyDebit ? RateDr : RateCr) : Rate, out var rateForCase);
        decimal.TryParse(OpeningRate, out var openingRatePct);
        // True when any calculated row has DocId 0.
        var manual = _last.Rows.Any(r => r.DocId == 0);
        try
        {
            // A single line is sent through the group transfer call, together with the dialog's
            // TDS choice and the ids to amend, if any.
            var (interestNo, tdsNo) = await AppServices.Documents.TransferGroupInterestAsync(
                new[] { new BrineZo.Data.DocumentService.InterestTransferLine(
                    SelectedParty.AccountId, SelectedParty.Name,
                    dialog.Interest, partyDebit, dialog.Tds,
                    rateForCase, tdsCfg.InterestRate, openingRatePct, manual) },
                date, dialog.WithTds, amendInterest, amendTds);
            // A null tdsNo means only the interest journal was posted.
            var msg = tdsNo is null
                ? $"Journal {interestNo}"
                : $"Journal {interestNo} (interest) and {tdsNo} (TDS)";
            _main.StatusText = $"Interest posted as {msg}.";
            MessageBox.Show($"Posted as {msg}.", "Transfer Interest to A/c", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // ---- Email / WhatsApp / Print / Excel -------------------------------------------------------

    [RelayCommand]
    private void EmailReport()
    {
        // Nothing happens before the first calculation.
        if (_last is null) return;
        var report = BuildReport();
        ReportEmail.Compose(report.Title, report);
    }

    [RelayCommand]
    private async Task WhatsAppReport()
    {
        // As with email, nothing happens until a calculation exists.
        if (_last is null) return;
        var report = BuildReport();
        await ReportWhatsApp.SendAsync(report.Title, report);
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // A chosen range replaces both dates and recalculates at once; a cancelled prompt leaves
        // everything unchanged.
        var range = ReportDatePrompt.AskRange(true);
        if (range is not null)
        {
            FromDate = range.Value.From;
            ToDate = range.Value.To;
            await Show();
        }
    }

    // ---- Print / Excel (shared PDF/Excel exporters) -----------------------------------------------

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // The check is inside try, so errors from building or printing the model are shown in
            // a message box.
            if (_last is null) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            if (ReportPrinter.Print(model, model.Title)) _main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// PDF export of the report currently on screen.
    /// </summary>
    [RelayCommand]
    private async Task Print()
    {
        // Print calculates first when nothing is stored. If that fails or no party is chosen,
        // _last stays null and nothing is exported.
        if (_last is null)
        {
            await Show();
            if (_last is null) return;
        }
        try
        {
            var path = await PdfExporter.ExportReportAsync(BuildReport(), open: true);
            _main.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            // Writes the same report that PDF export uses, as an Excel file.
            if (_last is null) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), open: true);
            _main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Zero shows blank. "0.00" has no thousands separator, so 1234.5 gives "1234.50" in rows,
    /// while the totals use N2 and give "1,234.50".
    /// </summary>
    private static string Num(decimal v) => v == 0 ? "" : v.ToString("0.00");

    // ---- Export report (what is on screen) ------------------------------------------------------

    /// <summary>
    /// What is on screen, as a report. When the grid is ticked, the report carries the ticked rows
    /// and says so.
    /// </summary>
    private ReportResult BuildReport()
    {
        // Callers check _last before calling, which the null-forgiving operator relies on. With
        // ticks present, only the ticked source rows are used.
        var rows = HasTicks ? Ticked() : _last!.Rows;
        var r = new ReportResult
        {
            Title = Parties.FirstOrDefault(p => p.AccountId == _lastAccountId)?.Name ?? SelectedParty?.Name ?? "",
            TitleAlignLeft = true,
            HeaderCenter = ScreenTitle,
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}" +
                       (HasYearsNote ? $"   ·   {YearsNote}" : "") +
                       (HasTicks ? $"   ·   {TickNote}" : ""),
            HeaderRight = _condition
                ? $"Interest on Date : {OnDate:dd-MM-yyyy}\nRate (Cr) : {RateCr}%   Rate (Dr) : {RateDr}%\nOpening Rate : {OpeningRate}%"
                : $"Interest on Date : {OnDate:dd-MM-yyyy}\nOpening Rate : {OpeningRate}%\nRate of Interest : {Rate}%",
            Landscape = false,
            FooterLines = HasTicks ? new() : new() { ("Principal Amount", Principal), ("Interest Amount", InterestAmount), ("Net Balance", Balance) },
            Columns = new()
            {
                new("date", "Date"), new("due", "Due Date"), new("remarks", "Remarks", Width: 1.9),
                new("cr", "Amount (Cr.)", IsAmount: true, Width: 1.5), new("dr", "Amount (Dr.)", IsAmount: true, Width: 1.5),
                new("intdate", "Int. Date"), new("days", "Days", IsQty: true, Width: 0.6),
                new("icr", "Interest (Cr.)", IsAmount: true, Width: 1.1), new("idr", "Interest (Dr.)", IsAmount: true, Width: 1.1),
            },
        };
        foreach (var row in rows)
            r.Rows.Add(new()
            {
                ["date"] = row.Date.ToString("dd/MM/yyyy"), ["due"] = row.DueDate.ToString("dd/MM/yyyy"),
                ["remarks"] = row.Remarks,
                ["cr"] = Num(row.Credit), ["dr"] = Num(row.Debit), ["intdate"] = row.IntDate.ToString("dd/MM/yyyy"),
                ["days"] = row.Days.ToString(),
                ["icr"] = Num(row.InterestCr), ["idr"] = Num(row.InterestDr),
            });
        // With ticks, the totals are summed from the ticked rows; otherwise they come from the
        // stored result's totals.
        r.Totals["remarks"] = HasTicks ? $"Ticked ({rows.Count})" : "TOTAL";
        r.Totals["cr"] = (HasTicks ? rows.Sum(t => t.Credit) : _last!.TotalCredit).ToString("N2");
        r.Totals["dr"] = (HasTicks ? rows.Sum(t => t.Debit) : _last!.TotalDebit).ToString("N2");
        r.Totals["icr"] = (HasTicks ? rows.Sum(t => t.InterestCr) : _last!.TotalInterestCr).ToString("N2");
        r.Totals["idr"] = (HasTicks ? rows.Sum(t => t.InterestDr) : _last!.TotalInterestDr).ToString("N2");
        return r;
    }

    /// <summary>
    /// Leaving the screen goes back through the main view model.
    /// </summary>
    [RelayCommand]
    private void Close() => _main.GoBack();
}
