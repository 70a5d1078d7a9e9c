/*
 * Loads the ledgers eligible for interest, asks the reports service to work out interest on one
 * ledger over a date range, and shows the rows and totals as formatted strings. InitializeAsync
 * fills Parties and reads the default rate from settings. Choosing a party resets Rate. Show
 * stores the result and its party in _last and _lastParty. Posting the interest, printing,
 * exporting and sharing all reuse that stored result through BuildReport, so Show must succeed
 * before they have data.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;

namespace BrineZo.Ui.ViewModels;

/// <summary>Bank Interest — ledger interest on the balance, posted as a Journal.</summary>
public partial class BankInterestViewModel : ObservableObject
{
    /// <summary>
    /// The dates start out spanning the financial year from AppServices. Rate stays "0" until
    /// InitializeAsync reads the settings, and the display strings start empty so that bound fields
    /// show blank.
    /// </summary>
    public BankInterestViewModel(MainViewModel main)
    {
        _main = main;
        Parties = [];
        Rows = [];
        Frequencies = ["Monthly", "Quarterly", "HalfYearly", "Yearly"];
        _fromDate = AppServices.FyStartDt;
        _toDate = AppServices.FyEndDt;
        _onDate = AppServices.FyEndDt;
        _rate = "0";
        _frequency = "Monthly";
        _totalCredit = "";
        _totalDebit = "";
        _totalInterest = "";
        _principal = "";
        _interestAmount = "";
        _balance = "";
    }

    /// <summary>
    /// Used only to set the status text and to navigate back in Close.
    /// </summary>
    MainViewModel _main;

    public ObservableCollection<LedgerPick> Parties { get; }
    public ObservableCollection<BankInterestRowVm> Rows { get; }
    public IReadOnlyList<string> Frequencies { get; }

    [ObservableProperty] LedgerPick? _selectedParty;
    [ObservableProperty] DateTime _fromDate;
    [ObservableProperty] DateTime _toDate;
    [ObservableProperty] DateTime _onDate;
    [ObservableProperty] string _rate;
    [ObservableProperty] string _frequency;
    [ObservableProperty] bool _isBusy;

    [ObservableProperty] string _totalCredit;
    [ObservableProperty] string _totalDebit;
    [ObservableProperty] string _totalInterest;
    [ObservableProperty] BankInterestRowVm? _totalRow;
    [ObservableProperty] string _principal;
    [ObservableProperty] string _interestAmount;
    [ObservableProperty] string _balance;

    /// <summary>
    /// The rate from settings, used whenever the selected party has no positive rate of its own.
    /// </summary>
    decimal _defaultRate;
    /// <summary>
    /// The last successful result and the party it was computed for. TransferInterest compares only
    /// the party to decide whether to recompute, so a change of dates or rate alone does not force
    /// a new Show.
    /// </summary>
    BankInterestResult? _last;
    LedgerPick? _lastParty;

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var l in await AppServices.Reports.GetInterestLedgersAsync())
                Parties.Add(l);
            var s = await AppServices.Masters.GetSettingsAsync();
            // If the setting is missing, "0" is parsed. If it cannot be parsed, TryParse leaves
            // _defaultRate at 0.
            decimal.TryParse(s.GetValueOrDefault("interest.default_rate", "0"), out _defaultRate);
            // Applied here so that Rate shows the settings value even before any party is
            // selected.
            ApplyDefaultRate();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    void ApplyDefaultRate()
    {
        // A party rate of 12 gives "12". A party rate of 0 with a default of 9.5 gives "9.5". The
        // "0.##" format drops trailing zeros, so 12.50 gives "12.5".
        var r = SelectedParty is { InterestRate: > 0 } p ? p.InterestRate : _defaultRate;
        Rate = r.ToString("0.##");
    }

    /// <summary>
    /// Every change of party overwrites any rate the user typed.
    /// </summary>
    partial void OnSelectedPartyChanged(LedgerPick? value) => ApplyDefaultRate();

    [RelayCommand]
    async Task Show()
    {
        // Stops a second Show from starting while one is still awaiting the service.
        if (IsBusy) return;
        if (SelectedParty is null)
        {
            System.Windows.MessageBox.Show("Select a party first.", "Bank Interest",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        IsBusy = true;
        try
        {
            // Text that cannot be parsed is sent as a rate of 0 rather than rejected.
            _ = decimal.TryParse(Rate, out var r);
            // The party is captured before the await, so _lastParty records the party this result
            // was requested for.
            var party = SelectedParty;
            var res = await AppServices.Reports.BankInterestAsync(party.AccountId,
                DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate), r, Frequency);
            _last = res;
            _lastParty = party;
            // Rows are replaced only after the call succeeds. If it throws, the previous rows and
            // totals stay on screen.
            Rows.Clear();
            // Credit, debit and interest show blank when zero. Balance is always shown with
            // grouping. Days is blank unless positive.
            foreach (var row in res.Rows)
                Rows.Add(new BankInterestRowVm
                {
                    Date = row.Date.ToString("dd-MM-yyyy"), Remarks = row.Remarks,
                    Credit = Num(row.Credit), Debit = Num(row.Debit),
                    Balance = row.Balance.ToString("N2"),
                    Days = row.Days > 0 ? row.Days.ToString() : "",
                    Interest = Num(row.Interest),
                    IsInterestRow = row.IsInterestRow
                });
            // The total row is kept apart from Rows and fills only the credit, debit and interest
            // columns.
            TotalRow = new BankInterestRowVm
            {
                Credit = res.TotalCredit.ToString("N2"), Debit = res.TotalDebit.ToString("N2"),
                Interest = res.TotalInterest.ToString("N2"), IsInterestRow = true
            };
            TotalCredit = res.TotalCredit.ToString("N2");
            TotalDebit = res.TotalDebit.ToString("N2");
            TotalInterest = res.TotalInterest.ToString("N2");
            // Principal and Balance carry the side that the result returns, while InterestAmount
            // is always labelled Cr.
            Principal = $"{res.Principal:N2} {res.PrincipalSide}";
            InterestAmount = $"{res.InterestAmount:N2} Cr.";
            Balance = $"{res.Balance:N2} {res.BalanceSide}";
            _main.StatusText = $"Bank Interest for {SelectedParty.Name}: {res.Rows.Count} row(s).";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    async Task TransferInterest()
    {
        // With no result yet for the selected party, this only runs Show and returns without
        // posting. A second press is needed to post.
        if (_last is null || SelectedParty is null || _lastParty != SelectedParty)
        {
            await Show();
            return;
        }
        // An interest amount of zero or less is not posted.
        if (_last.InterestAmount <= 0)
        {
            System.Windows.MessageBox.Show("There is no interest to transfer.", "Bank Interest",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Any answer other than Yes cancels without posting.
        if (System.Windows.MessageBox.Show(
                $"Post interest of {_last.InterestAmount:N2} (Cr.) for {SelectedParty.Name} " +
                $"as a Journal dated {OnDate:dd/MM/yyyy}?", "Transfer to A/C",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // The amount comes from the stored result and the date from OnDate. The returned value
            // is shown in the status text as the journal reference.
            var n = await AppServices.Documents.TransferInterestAsync(
                SelectedParty.AccountId, _last.InterestAmount, false, DateOnly.FromDateTime(OnDate));
            _main.StatusText = "Interest posted as Journal " + n + ".";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    void EmailReport()
    {
        var rep = BuildReport();
        ReportEmail.Compose(rep.Title, rep);
    }

    [RelayCommand]
    async Task WhatsAppReport()
    {
        var rep = BuildReport();
        await ReportWhatsApp.SendAsync(rep.Title, rep);
    }

    [RelayCommand]
    async Task ChangeDate()
    {
        // A null result means the prompt was cancelled, and the dates are left unchanged.
        var r = ReportDatePrompt.AskRange();
        if (r is { } d)
        {
            FromDate = d.From;
            ToDate = d.To;
            await Show();
        }
    }

    [RelayCommand]
    async Task PrintReport()
    {
        try
        {
            // With no stored result this returns silently, unlike Print, which runs Show first.
            if (_last is null) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            if (ReportPrinter.Print(model, model.Title)) _main.StatusText = "Sent to printer.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    async Task Print()
    {
        if (_last is null) await Show();
        // Checked again because Show may have failed, or found no party selected, and left _last
        // null.
        if (_last is null) return;
        try
        {
            var p = await PdfExporter.ExportReportAsync(BuildReport(), true);
            _main.StatusText = "PDF saved: " + p;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    async Task ExportExcel()
    {
        try
        {
            if (_last is null) return;
            var p = await PdfExporter.ExportReportExcelAsync(BuildReport(), true);
            _main.StatusText = "Exported: " + p;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A value of 0 gives "", and 1234.5 gives "1234.50" with no grouping. This differs from the
    /// "N2" format used for balances and totals.
    /// </summary>
    static string Num(decimal v) => v == 0 ? "" : v.ToString("0.00");

    /// <summary>
    /// A value containing a comma is wrapped in double quotes, so a,b becomes "a,b". A null value
    /// gives an empty string.
    /// </summary>
    static string Csv(string? s)
    {
        if (s is null) return "";
        return s.Contains(',') ? "\"" + s + "\"" : s;
    }

    /// <summary>
    /// Builds the report from _last for the rows but from the displayed strings for the totals and
    /// footer; the title names the party of the last Show. Dates, rate and frequency come from the
    /// current inputs. After an edit without Show, the header can therefore differ from the rows.
    /// </summary>
    ReportResult BuildReport()
    {
        // With no result yet, the title uses the current selection, which may be null and then
        // gives an empty title.
        var rep = new ReportResult
        {
            Title = (_last is null ? SelectedParty : _lastParty)?.Name ?? "",
            TitleAlignLeft = true,
            HeaderCenter = "Bank Interest (Simple)",
            SubTitle = $"{FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}",
            HeaderRight = $"Interest on Date : {OnDate:dd-MM-yyyy}\nFrequency : {Frequency}"
                        + $"\nRate of Interest : {Rate}%",
            Landscape = false,
            FooterLines =
            [
                ("Principal Amount", Principal),
                ("Interest Amount", InterestAmount),
                ("Net Balance", Balance),
            ],
            Columns =
            [
                new ReportColumn("date", "Date"),
                new ReportColumn("remarks", "Remarks", Width: 3),
                new ReportColumn("cr", "Amount (Cr.)", IsAmount: true, Width: 1.1),
                new ReportColumn("dr", "Amount (Dr.)", IsAmount: true, Width: 1.1),
                new ReportColumn("bal", "Balance", IsAmount: true, Width: 1.1),
                new ReportColumn("days", "Days", IsQty: true, Width: 0.6),
                new ReportColumn("int", "Interest (Cr.)", IsAmount: true, Width: 1.1)
            ]
        };
        // Without a result the report has columns and totals labels but no rows, and the total
        // cells hold the empty initial strings.
        if (_last is not null)
            foreach (var r in _last.Rows)
                rep.Rows.Add(new Dictionary<string, string>
                {
                    ["date"] = r.Date.ToString("dd/MM/yyyy"), ["remarks"] = r.Remarks,
                    ["cr"] = Num(r.Credit), ["dr"] = Num(r.Debit),
                    ["bal"] = r.Balance.ToString("N2"),
                    ["days"] = r.Days > 0 ? r.Days.ToString() : "", ["int"] = Num(r.Interest)
                });
        // Totals are keyed by column key. The balance and days columns get no total.
        rep.Totals["remarks"] = "TOTAL";
        rep.Totals["cr"] = TotalCredit;
        rep.Totals["dr"] = TotalDebit;
        rep.Totals["int"] = TotalInterest;
        return rep;
    }

    /// <summary>
    /// Returns to the previous screen through the main view model, without clearing this screen's
    /// state.
    /// </summary>
    [RelayCommand]
    void Close() => _main.GoBack();
}
