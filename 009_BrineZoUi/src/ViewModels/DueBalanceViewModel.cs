/*
 * View model for a due date balance screen. It holds filter flags and cut-off dates, asks the
 * reports service for credit and debit lines, and copies them into two observable collections with
 * formatted totals. Run and RunUpto set BalanceUptoDate before LoadAsync, and that flag decides
 * which date the query is run as on. The conversion commands overwrite stored due dates once the
 * user confirms, then reload. Email, WhatsApp, print, PDF and Excel all go through BuildReport,
 * which takes its rows and totals from the last successful load but builds its subtitle from the
 * current dates.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using BrineZo.Data;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels
{
    /// <summary>Due date balance report: sets party credit bills against payment / contra
    /// receipts to show how much has been settled.</summary>
    public partial class DueBalanceViewModel : ObservableObject
    {
        /// <summary>
        /// Parent view model, used here only to set StatusText and to navigate back on Close.
        /// </summary>
        private readonly MainViewModel _main;

        public DueBalanceViewModel(MainViewModel main)
        {
            _main = main;
            // Bill and payment cut-offs start at AppServices.FyEndDt, and the due date starts at
            // today.
            _billUptoDate = AppServices.FyEndDt;
            _paymentUptoDate = AppServices.FyEndDt;
            _dueDate = DateTime.Today;
            // All four filters start on, so the first load shows both groups and both sides.
            _sundryCreditors = true;
            _sundryDebtors = true;
            _showDebit = true;
            _showCredit = true;
            // Totals start empty, so a report built before any load has blank total cells.
            _creditTotal = "";
            _debitTotal = "";
        }

        /// <summary>
        /// The collections are cleared and refilled in place on each load, never reassigned, so
        /// bound views keep the same instances.
        /// </summary>
        public ObservableCollection<DueBalanceLine> CreditRows { get; } = new();
        public ObservableCollection<DueBalanceLine> DebitRows { get; } = new();

        /// <summary>Loads the report as soon as the screen opens.</summary>
        public Task InitializeAsync() => LoadAsync();

        /// <summary>
        /// False means the report is as on DueDate; true means it is as on BillUptoDate with
        /// payment alignment.
        /// </summary>
        [ObservableProperty] private bool _balanceUptoDate;
        [ObservableProperty] private DateTime _billUptoDate;
        [ObservableProperty] private DateTime _paymentUptoDate;
        [ObservableProperty] private DateTime _dueDate;
        [ObservableProperty] private bool _sundryCreditors;
        [ObservableProperty] private bool _sundryDebtors;
        [ObservableProperty] private bool _showDebit;
        [ObservableProperty] private bool _showCredit;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _creditTotal;
        [ObservableProperty] private string _debitTotal;

        // ------------------------------------------------------------------ run

        [RelayCommand]
        private async Task Run()
        {
            // "Run" recomputes as-on-due-date; "Run Upto" (BalanceUptoDate) aligns with payments.
            BalanceUptoDate = false;
            await LoadAsync();
        }

        [RelayCommand]
        private async Task RunUpto()
        {
            // The flag must be set before LoadAsync, which reads it to choose both the as-on date
            // and the mode it passes to the service.
            BalanceUptoDate = true;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Re-entry guard: a call made while another load is running returns at once and does
            // not queue a reload.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // For example, in upto mode with BillUptoDate at the year end, that date is the
                // as-on date. In Run mode DueDate is used. PaymentUptoDate is always passed as its
                // own argument.
                var as_on = BalanceUptoDate ? BillUptoDate : DueDate;
                var res = await AppServices.Reports.DueDateBalanceAsync(
                    DateOnly.FromDateTime(as_on), BalanceUptoDate,
                    SundryCreditors, SundryDebtors, ShowDebit, ShowCredit,
                    DateOnly.FromDateTime(PaymentUptoDate));

                // Rows are replaced only after the service call returns, so a failed call leaves
                // the previous rows and totals on screen.
                CreditRows.Clear();
                foreach (var c in res.Credits) CreditRows.Add(c);
                DebitRows.Clear();
                foreach (var d in res.Debits) DebitRows.Add(d);

                // "N2" formats with two decimals and group separators in the current culture, e.g.
                // 1234.5 becomes "1,234.50". The text is reused as is in BuildReport.
                CreditTotal = res.CreditTotal.ToString("N2");
                DebitTotal = res.DebitTotal.ToString("N2");
                _main.StatusText = $"Due Date Balance: {CreditRows.Count} credit, {DebitRows.Count} debit.";
            }
            catch (Exception ex)
            {
                // IsBusy is still cleared by the finally block after the error is shown.
                MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsBusy = false; }
        }

        // ------------------------------------------------------------------ convert due dates

        [RelayCommand]
        private Task Convert360() => ConvertAsync(true);

        [RelayCommand]
        private Task Convert365() => ConvertAsync(false);

        /// <summary>Recomputes every credit bill's due date on the chosen basis
        /// (due = bill date + credit-days), then re-runs the report.</summary>
        private async Task ConvertAsync(bool basis360)
        {
            // The label only words the prompt and status text; the flag itself goes to the
            // service.
            string basis = basis360 ? "360-day" : "365-day";
            var ok = MessageBox.Show(
                $"Recompute the due date of every credit bill on a {basis} basis?\n\n"
                + "Due date = bill date + credit-days (party default, else the form's setting). "
                + "This overwrites the stored due dates.",
                "Convert Due Dates", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer but Yes, including closing the box, leaves the stored data untouched.
            if (ok != MessageBoxResult.Yes) return;

            IsBusy = true;
            try
            {
                // The service returns how many bills it changed, shown in the status bar.
                int changed = await AppServices.Reports.ConvertDueDatesAsync(basis360);
                _main.StatusText = $"Converted due dates for {changed} bill(s) on a {basis} basis.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK,
                                MessageBoxImage.Warning);
            }
            finally { IsBusy = false; }

            // Runs even when conversion failed. IsBusy has already been cleared, so the guard in
            // LoadAsync does not skip it.
            await LoadAsync();
        }

        // ------------------------- toolbar: email, WhatsApp, date, print, PDF, Excel ----

        [RelayCommand]
        private void EmailReport()
        {
            // The report is built from the rows currently loaded; no reload happens first.
            var r = BuildReport();
            ReportEmail.Compose(r.Title, r);
        }

        [RelayCommand]
        private async Task WhatsAppReport()
        {
            var r = BuildReport();
            await ReportWhatsApp.SendAsync(r.Title, r);
        }

        [RelayCommand]
        private async Task ChangeDate()
        {
            // A null result means the prompt was cancelled, and nothing changes.
            var d = ReportDatePrompt.Ask();
            if (d == null) return;
            // the report AS ON that date, applied to bills + payments
            BillUptoDate = d.Value;
            PaymentUptoDate = d.Value;
            DueDate = d.Value;
            // Reloads using the current BalanceUptoDate mode; in "Run" mode the as-on date is
            // DueDate, which is set to the chosen date as well.
            await LoadAsync();
        }

        [RelayCommand]
        private async Task PrintReport()
        {
            try
            {
                // Printing builds the same model used for PDF output, so printed and exported
                // layouts match.
                var model = await PdfExporter.BuildReportModelAsync(BuildReport());
                // The status is set only when Print returns true.
                if (ReportPrinter.Print(model, model.Title)) _main.StatusText = "Sent to printer.";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand]
        private async Task Print()
        {
            try
            {
                // This command saves a PDF and shows its path; sending to the printer is done by
                // PrintReport.
                var path = await PdfExporter.ExportReportAsync(BuildReport(), true);
                _main.StatusText = "PDF saved: " + path;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand]
        private async Task ExportExcel()
        {
            try
            {
                // The Excel export also goes through PdfExporter, from the same ReportResult.
                var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), true);
                _main.StatusText = "Exported: " + path;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>Minimal CSV escaping: quote any cell containing a comma.</summary>
        private static string Csv(string? s) => s == null ? "" : (s.Contains(',') ? "\"" + s + "\"" : s);

        /// <summary>Two-sided Credit | Debit report: the lists side by side, positionally aligned,
        /// shorter side blank.</summary>
        private ReportResult BuildReport()
        {
            // In upto mode, matching bill and payment dates give one "As on" line and differing
            // dates show both; in Run mode only DueDate is shown.
            var subTitle = BalanceUptoDate
                ? (BillUptoDate.Date == PaymentUptoDate.Date
                    ? $"As on {BillUptoDate:dd/MM/yyyy}"
                    : $"Bills upto {BillUptoDate:dd/MM/yyyy}   ·   Payments upto {PaymentUptoDate:dd/MM/yyyy}")
                : $"As on {DueDate:dd/MM/yyyy}";
            var r = new ReportResult { Title = "Due Date Balance", SubTitle = subTitle };
            // These column keys must match the keys used in each row dictionary and in Totals.
            r.Columns.AddRange(new ReportColumn[]
            {
                new("crname", "Particulars", false, false, 2.4),
                new("cr", "Amount (Cr.)", true),
                new("drname", "Particulars", false, false, 2.4),
                new("dr", "Amount (Dr.)", true),
            });
            // For example, 3 credit and 5 debit lines give 5 rows, and rows 4 and 5 have blank
            // credit cells. Rows are paired by position only, not by party.
            int n = Math.Max(CreditRows.Count, DebitRows.Count);
            for (int i = 0; i < n; i++)
            {
                var c = i < CreditRows.Count ? CreditRows[i] : null;
                var d = i < DebitRows.Count ? DebitRows[i] : null;
                r.Rows.Add(new()
                {
                    ["crname"] = c?.Name ?? "",
                    ["cr"] = c == null ? "" : c.Amount.ToString("N2"),
                    ["drname"] = d?.Name ?? "",
                    ["dr"] = d == null ? "" : d.Amount.ToString("N2"),
                });
            }
            // The label sits in the credit name column, and the debit name total is left unset.
            r.Totals["crname"] = "TOTAL";
            r.Totals["cr"] = CreditTotal;
            r.Totals["dr"] = DebitTotal;
            return r;
        }

        /// <summary>
        /// Navigation back is handed to the main view model.
        /// </summary>
        [RelayCommand]
        private void Close() => _main.GoBack();
    }
}
