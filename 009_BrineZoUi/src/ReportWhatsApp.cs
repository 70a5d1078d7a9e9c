using System.Threading.Tasks;
using BrineZo.Data;

namespace BrineZo.Ui;

// Send a report to WhatsApp: build the PDF with the same pipeline as
// the toolbar PDF button, then hand it to the shared WhatsApp flow.
public static class ReportWhatsApp
{
    public static Task SendAsync(string caption, ReportResult report)
    {
        // Null or empty reports are skipped and the completed task returns immediately, with no
        // PDF built.
        if (report == null || report.Rows.Count == 0) return Task.CompletedTask;
        return WhatsAppShare.SendPdfAsync(caption, null, true,
            () => PdfExporter.ExportReportAsync(report));
    }
}
