using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrineZo.Data;
using BrineZo.Ui.Views;

namespace BrineZo.Ui;

// Email a report from whichever screen is showing: "Share to Email"
// opens the in-app composer, which attaches the report as a PDF
// (same pipeline as the toolbar PDF button) or as Excel and sends it
// through the configured SMTP server.
public static class ReportEmail
{
    public static void Compose(string subject, ReportResult report)
    {
        // Nothing to send for a null or empty report, so return silently without a message or
        // composer.
        if (report == null || report.Rows.Count == 0) return;
        if (ViewModels.MainViewModel.Blocks("EMAIL_REPORTS")) return;
        var cfg = SmtpConfig.Load();
        // Without SMTP settings the composer could not send, so point the user to the settings
        // screen instead.
        if (!cfg.IsConfigured)
        {
            System.Windows.MessageBox.Show(
                "Email is not set up yet.\n\nGo to Configuration → Email (SMTP) Settings and enter your " +
                "mail-server details first.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // In-app composer: attach a PDF (current layout) or the raw
        // report as Excel, send via the built-in SMTP client.
        new EmailComposeDialog(cfg, subject,
            excel => excel
                ? Task.FromResult(WriteExcel(report))   // Excel: fast local file, no PDF render
                : PdfExporter.ExportReportAsync(report)) // PDF: same as export
        { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    // "[Title]-[YYYYMMDD-HHMMSS].xlsx" — the standard export name,
    // saved into the exports area.
    private static string WriteExcel(ReportResult report)
    {
        // Splitting on invalid file-name characters and rejoining with dashes turns "GST/Sales"
        // into "GST-Sales", keeping the file name legal.
        var title = string.Join("-", report.Title
            .Split(Path.GetInvalidFileNameChars()));
        // The timestamp to the second keeps repeated exports from overwriting each other unless
        // made within the same second.
        var path = ExportPaths.File(
            $"{title}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");
        ReportExcel.Write(report, path);
        return path;
    }
}
