/*
 * Lays out one page of a receipt or payment voucher from a print model. It decides receipt or
 * payment from the type label and splits the journal rows into the cash/bank side and the party
 * side. The account-side names head the page, and the party rows fill the table with their
 * amounts. Below the table come the net total, the amount in words, the narration and a signature
 * block. HasAmount and PpLine come from the rest of the partial class.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>
/// QuestPDF renderer for vouchers: Sales/Purchase Invoice, Receipt, Payment and Journal.
/// </summary>
public static partial class DocumentPdf
{
    /// <summary>Receipt / Payment voucher. Party lines + the account (cash/bank) as header.</summary>
    private static void VoucherContent(PageDescriptor page, DocumentPrintModel m)
    {
        var title = m.TypeLabel.ToUpperInvariant();
        // The match is case-insensitive because the title was upper-cased first, and any label
        // without "RECEIPT" is laid out as a payment.
        var isReceipt = title.Contains("RECEIPT");
        var headerLabel = isReceipt ? "Received Into" : "Paid From";
        var linesTitle = isReceipt ? "Received From" : "Paid To";

        // In a receipt the cash/bank account is the debited side and the parties are credited; a
        // payment flips both. HasAmount picks rows with an amount on that side, so a row with
        // both sides filled would land in both lists.
        var accountRows = m.JournalRows.Where(j => isReceipt ? HasAmount(j.Debit) : HasAmount(j.Credit)).ToList();
        var partyRows = m.JournalRows.Where(j => isReceipt ? HasAmount(j.Credit) : HasAmount(j.Debit)).ToList();
        // Several account-side rows are joined into one header, e.g. accounts "Cash" and "Bank"
        // give "Cash, Bank".
        var cashName = string.Join(", ", accountRows.Select(r => r.Account) );
        // With no account-side rows the join is empty, so the header falls back to the party name.
        if (string.IsNullOrEmpty(cashName)) cashName = m.PartyName;

        page.Content().Column(col =>
        {
            // Company block.
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(m.CompanyName).FontSize(PpLine).Bold();
                    c.Item().Text(m.CompanyAddress + ", " + m.CompanyCity);
                    c.Item().Text("GSTIN: " + m.CompanyGstin + "   Ph: " + m.CompanyPhone).FontSize(8);
                });
                // A fixed 170-point column keeps the voucher label right-aligned, with the
                // cancelled marker stacked under it.
                row.ConstantItem(170).AlignRight().Column(c =>
                {
                    c.Item().Text(m.TypeLabel).FontSize(10).Bold();
                    if (m.IsCancelled)
                        c.Item().Text("*** CANCELLED ***").FontColor(Colors.Red.Medium).Bold();
                });
            });
            col.Item().PaddingTop(4).LineHorizontal(1);

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().AlignMiddle().Text(t =>
                {
                    t.Span(headerLabel + " : ").SemiBold();
                    t.Span(cashName).FontSize(11).Bold();
                });
                row.ConstantItem(180).AlignRight().Column(c =>
                {
                    c.Item().Text(t => { t.Span("No: ").SemiBold(); t.Span(m.DocNo); });
                    c.Item().Text(t => { t.Span("Date: ").SemiBold(); t.Span(m.DocDate); });
                    // The Against line is added only when a reference exists, so the block is two
                    // or three lines tall.
                    if (!string.IsNullOrEmpty(m.AgainstRef))
                        c.Item().Text(t => { t.Span("Against: ").SemiBold(); t.Span(m.AgainstRef); });
                });
            });

            col.Item().PaddingTop(8).Text(linesTitle).FontSize(10).Bold();

            col.Item().PaddingTop(2).Table(table =>
            {
                // The widths 2.6 : 1 : 2 share 5.6 parts, giving about 46% for account, 18% for
                // amount and 36% for remark.
                table.ColumnsDefinition(cols => { cols.RelativeColumn(2.6f); cols.RelativeColumn(1); cols.RelativeColumn(2); });
                table.Header(h =>
                {
                    // This local static function gives every header cell the same style through
                    // Element.
                    static IContainer HeaderCell(IContainer c) => c.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3).PaddingHorizontal(4);
                    h.Cell().Element(HeaderCell).Text("Party / Account").SemiBold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Amount").SemiBold();
                    h.Cell().Element(HeaderCell).Text("Remark").SemiBold();
                });

                static IContainer Cell(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingVertical(2).PaddingHorizontal(4).MinHeight(14);
                // Each row adds exactly three cells, which matches the three defined columns, so
                // the table fills one row per party.
                foreach (var r in partyRows)
                {
                    table.Cell().Element(Cell).Text(r.Account);
                    // The amount is read from the party's side, credit for a receipt and debit for
                    // a payment, and is printed as the string it holds.
                    table.Cell().Element(Cell).AlignRight().Text(isReceipt ? r.Credit : r.Debit);
                    table.Cell().Element(Cell).Text(r.Remark);
                }
            });

            // Net amount.
            col.Item().PaddingTop(6).Row(row =>
            {
                // The empty relative item takes up the spare width, which pushes the 210-point
                // total box to the right edge.
                row.RelativeItem();
                row.ConstantItem(210).Column(c =>
                {
                    // GrandTotal is compared as text, so only an empty value or exactly "0.00"
                    // hides the line, while "0" would still print.
                    if (!string.IsNullOrEmpty(m.GrandTotal) && m.GrandTotal != "0.00")
                        c.Item().Row(r =>
                        {
                            r.RelativeItem().Text("NET AMOUNT").SemiBold();
                            r.ConstantItem(95).AlignRight().Text(m.GrandTotal).FontSize(11).Bold();
                        });
                });
            });

            // Amount in words.
            if (!string.IsNullOrEmpty(m.AmountInWords))
                col.Item().PaddingTop(4).Text(m.AmountInWords).FontSize(8).Italic();

            if (!string.IsNullOrEmpty(m.Narration))
                col.Item().PaddingTop(12).Text(t => { t.Span("Narration: ").SemiBold(); t.Span(m.Narration); });

            col.Item().PaddingTop(4).Row(row =>
            {
                // The two relative items split the width evenly, with the disclaimer bottom-left
                // and the signature block right.
                row.RelativeItem().AlignLeft().AlignBottom().Text("E. & O.E.").FontSize(7);
                row.RelativeItem().AlignRight().Column(c =>
                {
                    // PpLine is reused here as top padding, which leaves space above the company
                    // name for a signature.
                    c.Item().PaddingTop(PpLine).Text("For " + m.CompanyName).FontSize(8);
                    c.Item().PaddingTop(12).Text("Authorised Signatory").FontSize(8);
                });
            });
        });
    }
}
