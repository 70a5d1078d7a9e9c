using System.Windows;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui;

/// <summary>
/// Opens WhatsApp with the bill's PDF attached, for the voucher/bill views.
/// Goes through the same <see cref="WhatsAppShare"/> + <see cref="PdfExporter"/> pair as the
/// other WhatsApp shares in the app.
/// </summary>
public static class DocumentWhatsApp
{
    /// <summary>
    /// Renders <paramref name="doc"/> to PDF, then opens WhatsApp with it attached,
    /// prefilling the party's mobile number, or its phone number when there is no mobile.
    /// </summary>
    public static Task SendAsync(Document doc)
    {
        if (doc == null) return Task.CompletedTask;
        var phone = doc.Party?.MobileNo;
        // A blank mobile falls back to the phone field; both may still be null.
        if (string.IsNullOrWhiteSpace(phone)) phone = doc.Party?.Phone;

        // Trim removes the leading space when the short name is empty.
        return WhatsAppShare.SendPdfAsync(
            $"{DocTypes.ShortNameOf(doc.DocTypeCode)} {doc.DocNo}".Trim(),
            phone,
            whole: false,
            render: () => PdfExporter.ExportDocumentAsync(doc));
    }
}
