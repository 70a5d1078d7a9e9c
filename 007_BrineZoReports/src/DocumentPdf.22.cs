using BrineZo.Reports;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;


public static partial class DocumentPdf
{
    private sealed partial class StockJournalTable
    {
        internal void Compose(TableDescriptor t)
        {
            t.ColumnsDefinition(cd =>
            {
                // Widths are shares of 8.9 in total, so Commodity takes 3/8.9, about a third of
                // the table width.
                cd.RelativeColumn(3);
                cd.RelativeColumn(1);
                cd.RelativeColumn(1);
                cd.RelativeColumn(1.2f);
                cd.RelativeColumn(1.2f);
                cd.RelativeColumn(1.5f);
            });
            t.Header(h =>
            {
                h.Cell().Element(H).Text("Commodity").SemiBold();
                h.Cell().Element(H).AlignRight().Text("Units").SemiBold();
                h.Cell().Element(H).AlignRight().Text("Pack").SemiBold();
                h.Cell().Element(H).AlignRight().Text("Qty").SemiBold();
                h.Cell().Element(H).AlignRight().Text("Rate").SemiBold();
                h.Cell().Element(H).AlignRight().Text("Amount").SemiBold();
            });
            // Cells fill left to right and wrap after six, so each row must add exactly six cells
            // in header order, or later cells shift into the wrong columns.
            foreach (var c in rows)
            {
                BodyCell(t.Cell()).Text(c.Item);
                BodyCell(t.Cell()).AlignRight().Text(c.Bags);
                BodyCell(t.Cell()).AlignRight().Text(c.Pack);
                BodyCell(t.Cell()).AlignRight().Text(c.Qty);
                BodyCell(t.Cell()).AlignRight().Text(c.Rate);
                BodyCell(t.Cell()).AlignRight().Text(c.Amount);
            }
            TotalCell(t.Cell()).Text("Total").Bold();
            // "0.###" shows up to three decimals and drops trailing zeros, so 12.50 prints as
            // "12.5".
            TotalCell(t.Cell()).AlignRight().Text(Sum(x => x.Bags).ToString("0.###")).Bold();
            // The blank cells under Pack and Rate keep each total under its own column.
            TotalCell(t.Cell()).Text("");
            TotalCell(t.Cell()).AlignRight().Text(Sum(x => x.Qty).ToString("0.###")).Bold();
            TotalCell(t.Cell()).Text("");
            // Amount always shows two decimals: 1234.5 prints as "1234.50".
            TotalCell(t.Cell()).AlignRight().Text(Sum(x => x.Amount).ToString("0.00")).Bold();
        }
    }
}

public sealed record EInvoiceSeller(
    string? Gstin,
    string? LegalName,
    string? Addr1,
    string? Loc,
    string? Pin,
    string? StateCode,
    string? Phone,
    string? Email);
