/*
 * Lays out the body of a printed account journal voucher with QuestPDF, drawing every value from
 * one DocumentPrintModel. The page reads top to bottom: a company and document header, a
 * four-column table of journal lines with a totals row, an optional narration, then a footer with
 * the signatory block. Styling of header, body and footer cells is left to the shared HeaderCell,
 * Cell and FooterCell helpers.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    private static void AccountJournalContent(PageDescriptor page, DocumentPrintModel m)
    {
        page.Content().Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text(m.CompanyName).Bold().FontSize(PpLine);
                    c.Item().Text(m.CompanyAddress + ", " + m.CompanyCity);
                    c.Item().Text("GSTIN: " + m.CompanyGstin + "   Ph: " + m.CompanyPhone).FontSize(8);
                });
                // The right-hand block has a fixed 180-point width, and the company block takes
                // whatever width is left.
                row.ConstantItem(180).Column(c =>
                {
                    c.Item().AlignRight().Text(m.TypeLabel).Bold().FontSize(10);
                    // The cancelled banner is added only when the flag is set, so an active
                    // voucher shows no placeholder line.
                    if (m.IsCancelled)
                        c.Item().AlignRight().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                    c.Item().PaddingTop(4).AlignRight().Column(nc =>
                    {
                        nc.Item().Text(t => { t.Span("No: ").SemiBold(); t.Span(m.DocNo); });
                        nc.Item().Text(t => { t.Span("Date: ").SemiBold(); t.Span(m.DocDate); });
                    });
                });
            });

            col.Item().PaddingTop(4).LineHorizontal(1);
            col.Item().PaddingTop(8).Text("Journal Lines").Bold().FontSize(10);

            col.Item().PaddingTop(2).Table(table =>
            {
                // The weights total 8.2, so Account gets about 37% of the width, Debit and Credit
                // about 17% each, and Remark about 29%.
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(3);
                    cols.RelativeColumn(1.4f);
                    cols.RelativeColumn(1.4f);
                    cols.RelativeColumn(2.4f);
                });

                table.Header(h =>
                {
                    h.Cell().Element(HeaderCell).Text("Account").SemiBold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Debit").SemiBold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Credit").SemiBold();
                    h.Cell().Element(HeaderCell).Text("Remark").SemiBold();
                });

                // QuestPDF fills table cells left to right and wraps after four, so each row must
                // add exactly four cells in this order.
                foreach (var j in m.JournalRows)
                {
                    table.Cell().Element(Cell).Text(j.Account);
                    table.Cell().Element(Cell).AlignRight().Text(j.Debit);
                    table.Cell().Element(Cell).AlignRight().Text(j.Credit);
                    table.Cell().Element(Cell).Text(j.Remark);
                }

                // Totals
                table.Cell().Element(FooterCell).Text("Total").SemiBold();
                // Totals are summed from the same row values that were printed, so an empty
                // JournalRows still gets a Total row.
                table.Cell().Element(FooterCell).AlignRight().Text(SumAmounts(m.JournalRows.Select(x => x.Debit))).Bold();
                table.Cell().Element(FooterCell).AlignRight().Text(SumAmounts(m.JournalRows.Select(x => x.Credit))).Bold();
                // This empty cell keeps the footer row at four cells.
                table.Cell().Element(FooterCell).Text("");
            });

            // A null or empty narration leaves out the whole line, label included.
            if (!string.IsNullOrEmpty(m.Narration))
                col.Item().PaddingTop(12).Text(t => { t.Span("Narration: ").SemiBold(); t.Span(m.Narration); });

            col.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem(1).AlignLeft().AlignBottom().Text("E. & O.E.").FontSize(7);
                row.RelativeItem(1).AlignRight().Column(c =>
                {
                    c.Item().PaddingTop(PpLine).Text("For " + m.CompanyName).FontSize(8);
                    c.Item().PaddingTop(12).Text("Authorised Signatory").FontSize(8);
                });
            });
        });
    }
}
