/*
 * Lays out stock journal lines as a six-column QuestPDF table with a header, one row per line and
 * a totals row for units, quantity and amount. Cells fill left to right, so each row must add
 * exactly six cells in column order.
 */
using BrineZo.Reports;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;


public static partial class DocumentPdf
{
    private sealed partial class StockJournalTable(List<DocumentPrintModel.LineRow> rows)
    {
        internal void Compose(TableDescriptor t)
        {
            // Widths are relative weights summing to 8.9, so Commodity gets 3/8.9, about 34% of
            // the width, and each weight-1 column about 11%.
            t.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn(3);
                cd.RelativeColumn(1);
                cd.RelativeColumn(1);
                cd.RelativeColumn(1.2f);
                cd.RelativeColumn(1.2f);
                cd.RelativeColumn(1.5f);
            });
            t.Header(h =>
            {
                h.Cell().Element(HeaderCell).Text("Commodity").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Units").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Pack").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Qty").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Rate").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Amount").SemiBold();
            });
            foreach (var c in rows)
            {
                Cell(t.Cell()).Text(c.Item);
                Cell(t.Cell()).AlignRight().Text(c.Bags);
                Cell(t.Cell()).AlignRight().Text(c.Pack);
                Cell(t.Cell()).AlignRight().Text(c.Qty);
                Cell(t.Cell()).AlignRight().Text(c.Rate);
                Cell(t.Cell()).AlignRight().Text(c.Amount);
            }
            FooterCell(t.Cell()).Text("Total").Bold();
            // Format 0.### shows at most three decimals and drops trailing zeros, so 12.50 prints
            // as 12.5.
            FooterCell(t.Cell()).AlignRight().Text(SumText(rows.Select(x => x.Bags)).ToString("0.###")).Bold();
            // Empty cells under Pack and Rate keep the quantity and amount totals under their own
            // columns.
            FooterCell(t.Cell()).Text("");
            FooterCell(t.Cell()).AlignRight().Text(SumText(rows.Select(x => x.Qty)).ToString("0.###")).Bold();
            FooterCell(t.Cell()).Text("");
            // The amount total always shows exactly two decimals.
            FooterCell(t.Cell()).AlignRight().Text(SumText(rows.Select(x => x.Amount)).ToString("0.00")).Bold();
        }
    }
}

/// <summary>
/// Seller details for an e-invoice; every field may be null.
/// </summary>
public sealed record EInvoiceSeller(
    string? Gstin,
    string? LegalName,
    string? Addr1,
    string? Loc,
    string? Pin,
    string? StateCode,
    string? Phone,
    string? Email);
