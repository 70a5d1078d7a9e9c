/*
 * Builds a GSTR-3B summary for a date range. It loads the company name, GSTIN and active fiscal
 * year, asks the reports service for the period's detail, and turns that detail into count rows
 * and fixed return-view rows of preformatted strings. Every export command reads back the filled
 * Rows collection through BuildReport, so Show must have run first; only Print reruns Show when
 * Rows is empty. Status messages go to the shared MainViewModel, and errors appear in a message
 * box.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// GSTR-3B filing summary (3.1 outward + ITC 4A): count strip + the GSTR-3B
/// return-view rows, with date picker and PDF/Excel/Print/Email/WhatsApp.
/// </summary>
public partial class Gstr3bViewModel : ObservableObject
{
    private readonly MainViewModel main;
    public ObservableCollection<Gstr3bCountVm> Counts { get; } = new();
    public ObservableCollection<Gstr3bRowVm> Rows { get; } = new();

    /// <summary>
    /// The defaults come from AppServices; InitializeAsync replaces them with the active fiscal
    /// year when the settings load.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty] private DateTime toDate = AppServices.FyEndDt;
    [ObservableProperty] private string companyName = "";
    [ObservableProperty] private string gstin = "";
    [ObservableProperty] private string status = "Not Filed";
    [ObservableProperty] private string period = "";
    [ObservableProperty] private bool isBusy;

    public Gstr3bViewModel(MainViewModel main) => this.main = main;

    public async Task InitializeAsync()
    {
        // Any failure reading the settings or the fiscal year is swallowed, which leaves the
        // defaults in place, and the report is still shown.
        try
        {
            var s = await AppServices.Masters.GetSettingsAsync();
            CompanyName = s.GetValueOrDefault("company.name", "");
            Gstin = s.GetValueOrDefault("company.gstin", "");
            var fy = await AppServices.Masters.GetActiveFiscalYearAsync();
            FromDate = fy.start.ToDateTime(TimeOnly.MinValue);
            ToDate = fy.end.ToDateTime(TimeOnly.MinValue);
        }
        catch { }
        await Show();
    }

    [RelayCommand]
    private async Task Show()
    {
        // IsBusy stops overlapping runs, so a second Show while one is in flight does nothing; the
        // finally block clears the flag even when the report call throws.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Only the date part goes to the report, so any time of day on the pickers is dropped.
            var from = DateOnly.FromDateTime(FromDate);
            var to = DateOnly.FromDateTime(ToDate);
            // The d-MMM-yy pattern gives a day number, an abbreviated month and a two-digit year;
            // this text is also used in the exported subtitle.
            Period = $"{FromDate:d-MMM-yy} to {ToDate:d-MMM-yy}";

            var d = await AppServices.Reports.Gstr3bDetailAsync(from, to);

            Counts.Clear();
            Counts.Add(new Gstr3bCountVm { Label = "Total Vouchers", Count = d.TotalVouchers.ToString(), Bold = true });
            Counts.Add(new Gstr3bCountVm { Label = $"Included in Return", Count = d.IncludedVouchers.ToString(), Indent = 14 });
            Counts.Add(new Gstr3bCountVm { Label = "Not Relevant for This Return", Count = d.NotRelevantVouchers.ToString(), Indent = 14 });
            // The last two count rows are fixed texts and are not computed from the detail.
            Counts.Add(new Gstr3bCountVm { Label = "Uncertain Transactions (Corrections needed)", Count = "", Muted = true });
            Counts.Add(new Gstr3bCountVm { Label = "Check Vouchers Having Potential Conflicts with Masters", Count = "No", Muted = true });

            // The totals add IGST, CGST and SGST only, with no cess; for example, 900 + 450 + 450
            // shows as 1,800.00 in the Tax column.
            decimal outTotal = d.OutIgst + d.OutCgst + d.OutSgst;
            decimal itcTotal = d.ItcIgst + d.ItcCgst + d.ItcSgst;

            Rows.Clear();
            Rows.Add(new Gstr3bRowVm { Kind = "Plain", Label = "Return View" });
            Rows.Add(new Gstr3bRowVm
            {
                Kind = "Highlight", Label = "3.1 Tax on Outward and Reverse Charge Inward Supplies",
                Taxable = M(d.OutTaxable), Igst = M(d.OutIgst), Cgst = M(d.OutCgst), Sgst = M(d.OutSgst),
                Tax = M(outTotal),
            });
            Rows.Add(new Gstr3bRowVm { Kind = "Header", Label = "3.2 Interstate Supplies" });

            Rows.Add(new Gstr3bRowVm { Kind = "Section", Label = "4 Eligible for Input Tax Credit" });
            Rows.Add(new Gstr3bRowVm
            {
                Kind = "Data", Label = "A. Input Tax Credit Available (either in part or in full)",
                Igst = M(d.ItcIgst), Cgst = M(d.ItcCgst), Sgst = M(d.ItcSgst), Tax = M(itcTotal),
            });
            // Reversed ITC is fixed at zero, which M turns into blank cells, so the net row C
            // repeats the figures of row A.
            Rows.Add(new Gstr3bRowVm { Kind = "Data", Label = "B. Input Tax Credit Reversed", Igst = M(0), Cgst = M(0), Sgst = M(0), Tax = M(0) });
            Rows.Add(new Gstr3bRowVm
            {
                Kind = "Data", Label = "C. Net Input Tax Credit Available (A) - (B)",
                Igst = M(d.ItcIgst), Cgst = M(d.ItcCgst), Sgst = M(d.ItcSgst), Tax = M(itcTotal),
            });
            Rows.Add(new Gstr3bRowVm { Kind = "Data", Label = "D. Other Details" });
            Rows.Add(new Gstr3bRowVm { Kind = "Note", Label = "1. ITC reclaimed which was reversed under Table 4(B)(2) in earlier tax period" });
            Rows.Add(new Gstr3bRowVm { Kind = "Note", Label = "2. Ineligible ITC under section 16(4) and ITC restricted due to PoS rules" });

            Rows.Add(new Gstr3bRowVm { Kind = "Header", Label = "5 Exempt, Nil Rated, and Non-GST Inward Supplies" });
            Rows.Add(new Gstr3bRowVm { Kind = "Header", Label = "6.1 Interest, Late Fee, Penalty and Others" });

            main.StatusText = $"GSTR-3B: {d.IncludedVouchers} of {d.TotalVouchers} vouchers in return.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Zero becomes an empty string, so cells are left blank instead of showing 0.00; other values
    /// use N2, so 1234.5 gives 1,234.50 with separators that depend on the culture.
    /// </summary>
    private static string M(decimal v) => v == 0 ? "" : v.ToString("N2");

    // ---------------- export helpers ----------------

    [RelayCommand] private void EmailReport() { var r = BuildReport(); ReportEmail.Compose(r.Title, r); }
    [RelayCommand] private async Task WhatsAppReport() { var r = BuildReport(); await ReportWhatsApp.SendAsync(r.Title, r); }

    [RelayCommand]
    private async Task ChangeDate()
    {
        // A null result means the prompt was dismissed, and the current dates and rows stay as
        // they are.
        var r = ReportDatePrompt.AskRange(false);
        if (r is { } v) { FromDate = v.From; ToDate = v.To; await Show(); }
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        try
        {
            // Printing does nothing while Rows is empty, so it only produces output after a
            // successful Show.
            if (Rows.Count == 0) return;
            var model = await PdfExporter.BuildReportModelAsync(BuildReport());
            if (ReportPrinter.Print(model, model.Title)) main.StatusText = "Sent to printer.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task Print()
    {
        try
        {
            // Print exports a PDF file and reports its path; when no rows exist it runs Show once
            // and stops if that still yields none.
            if (Rows.Count == 0) { await Show(); if (Rows.Count == 0) return; }
            var path = await PdfExporter.ExportReportAsync(BuildReport(), true);
            main.StatusText = "PDF saved: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportExcel()
    {
        try
        {
            // Like printing, the Excel export is skipped silently when Rows is empty.
            if (Rows.Count == 0) return;
            var path = await PdfExporter.ExportReportExcelAsync(BuildReport(), true);
            main.StatusText = "Exported: " + path;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private ReportResult BuildReport()
    {
        // The column keys must match the dictionary keys built for each row below; the label
        // column passes false where the amount columns pass true, and it alone sets Width 3.0.
        var cols = new List<ReportColumn>
        {
            new("label", "Particulars", false, false, Width: 3.0),
            new("taxable", "Taxable Amount", true), new("igst", "IGST", true), new("cgst", "CGST", true),
            new("sgst", "SGST/UTGST", true), new("cess", "Cess", true), new("tax", "Tax Amount", true),
        };
        // Rows are exported as their display strings, so the blank zeros and the N2 formatting
        // carry into every export format.
        var rows = Rows.Select(r => new Dictionary<string, string>
        {
            ["label"] = r.Label, ["taxable"] = r.Taxable, ["igst"] = r.Igst,
            ["cgst"] = r.Cgst, ["sgst"] = r.Sgst, ["cess"] = r.Cess, ["tax"] = r.Tax,
        }).ToList();
        return new ReportResult
        {
            Title = "GSTR-3B  ·  " + CompanyName,
            SubTitle = "GSTIN " + Gstin + "   ·   " + Period,
            Columns = cols, Rows = rows,
        };
    }

    private static string Csv(string? s) => s is not null && s.Contains(',') ? $"\"{s}\"" : (s ?? "");

    [RelayCommand] private void Close() => main.GoBack();
}
