/*
 * Renders two A4 PDF reports with QuestPDF and returns each as a byte array built by Executor.Pdf.
 * MultitaxBillContent lays out a bill of charges in a table whose tax columns switch between a
 * single IGST pair and separate CGST and SGST pairs, then adds a totals row, the amount in words
 * with the net amount, and a footer from BillFoot. ItemPrint draws two titled tables from the
 * model's lines, each followed by a right-aligned total taken from the model. Both pass the
 * company, a title and the ghost flag to ReportStyle.DataPage before filling the page content.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    public static byte[] MultitaxBillContent(DocumentPrintModel m, bool ghost = true, bool useIgst = false)
    {
        // Column weights must match the cells per row: 5 spanned Expense columns, Amount, the tax
        // cells and Total give 5+1+2+1 = 9 for IGST and 5+1+4+1 = 11 otherwise. In the IGST layout
        // Amount gets weight 2 of 10.
        var w = useIgst
            ? new List<float> { 1, 1, 1, 1, 1, 2, 1, 1, 1 }
            : new List<float> { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

        // Each weight becomes a relative column, so a column's width is its weight over the sum of
        // all weights.
        Action<TableColumnsDefinitionDescriptor> defineColumns = cols => { foreach (var c in w) cols.RelativeColumn(c); };

        return Executor.Pdf(A4, c => c.Page(pg =>
        {
            pg.Margin(10);
            ReportStyle.DataPage(pg, m.Company, "BILL", ghost);
            pg.Content().Column(col =>
            {
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(defineColumns);
                    table.Header(h =>
                    {
                        // Expense spans five columns, so each row needs exactly one more cell per
                        // remaining column or later cells shift into the wrong slot.
                        h.Cell().ColumnSpan(5).Element(XHdr).Text("Expense").FontSize(9).SemiBold();
                        h.Cell().Element(XHdr).AlignRight().Text("Amount").FontSize(9).SemiBold();
                        if (useIgst)
                        {
                            h.Cell().Element(XHdr).AlignRight().Text("IGST%").FontSize(9).SemiBold();
                            h.Cell().Element(XHdr).AlignRight().Text("IGST Amt").FontSize(9).SemiBold();
                        }
                        else
                        {
                            h.Cell().Element(XHdr).AlignRight().Text("CGST%").FontSize(9).SemiBold();
                            h.Cell().Element(XHdr).AlignRight().Text("CGST Amt").FontSize(9).SemiBold();
                            h.Cell().Element(XHdr).AlignRight().Text("SGST%").FontSize(9).SemiBold();
                            h.Cell().Element(XHdr).AlignRight().Text("SGST Amt").FontSize(9).SemiBold();
                        }
                        h.Cell().Element(XHdrLast).AlignRight().Text("Total").FontSize(9).SemiBold();
                    });
                    // Cells are emitted in the same order as the header and fill the table left to
                    // right, so each charge takes exactly one table row.
                    foreach (var f in m.Charges)
                    {
                        table.Cell().ColumnSpan(5).Element(XCell).Text(f.Label).FontSize(9);
                        table.Cell().Element(XCell).AlignRight().Text(f.Amount).FontSize(9);
                        if (useIgst)
                        {
                            table.Cell().Element(XCell).AlignRight().Text(f.IgstRate).FontSize(9);
                            table.Cell().Element(XCell).AlignRight().Text(f.IgstAmt).FontSize(9);
                        }
                        else
                        {
                            table.Cell().Element(XCell).AlignRight().Text(f.CgstRate).FontSize(9);
                            table.Cell().Element(XCell).AlignRight().Text(f.CgstAmt).FontSize(9);
                            table.Cell().Element(XCell).AlignRight().Text(f.SgstRate).FontSize(9);
                            table.Cell().Element(XCell).AlignRight().Text(f.SgstAmt).FontSize(9);
                        }
                        table.Cell().Element(XCellLast).AlignRight().Text(f.Total).FontSize(9);
                    }

                    // The totals row takes the Amount figure from m.ChargesTotal, while the tax
                    // amounts and the grand total come from ChargeSum over the per-charge fields.
                    table.Cell().ColumnSpan(5).Element(XTot).Text("Total Expenses").Bold().FontSize(9);
                    table.Cell().Element(XTot).AlignRight().Text(m.ChargesTotal).Bold().FontSize(9);
                    if (useIgst)
                    {
                        // An empty cell under the rate column keeps the following amount cell
                        // aligned under its header.
                        table.Cell().Element(XTot);
                        table.Cell().Element(XTot).AlignRight().Text(ChargeSum(r => r.IgstAmt)).Bold().FontSize(9);
                    }
                    else
                    {
                        // Both rate columns stay empty here, one before each of the CGST and SGST
                        // amount totals.
                        table.Cell().Element(XTot);
                        table.Cell().Element(XTot).AlignRight().Text(ChargeSum(r => r.CgstAmt)).Bold().FontSize(9);
                        table.Cell().Element(XTot);
                        table.Cell().Element(XTot).AlignRight().Text(ChargeSum(r => r.SgstAmt)).Bold().FontSize(9);
                    }
                    table.Cell().Element(XTotLast).AlignRight().Text(ChargeSum(r => r.Total)).Bold().FontSize(9);
                });
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text(t =>
                    {
                        t.Span("Rupees :- ").SemiBold().FontSize(8);
                        t.Span(m.AmountInWords).Italic().FontSize(8);
                    });
                    // The 210-point block holds a 110-point value cell, leaving 100 points for the
                    // Net Amount label; the words take the remaining width.
                    r.ConstantItem(210).Row(x =>
                    {
                        x.RelativeItem().AlignRight().PaddingRight(8).Text("Net Amount").Bold().FontSize(11);
                        x.ConstantItem(110).AlignRight().Text("₹ " + m.GrandTotal).Bold().FontSize(12);
                    });
                });
                // The footer is added as the last item of the content column, after the table and
                // the net amount row.
                col.Item().Column(foot => BillFoot(foot, m, ghost));
            });
        }));
    }

    public static byte[] ItemPrint(DocumentPrintModel m, bool ghost = true)
    {
        var rows = m.Lines;

        // Draws a grey, centred title bar followed by a table of every entry in m.Lines; both
        // calls below pass the same rows and differ only in the title.
        void Section(ColumnDescriptor col, string title)
        {
            col.Item().Background(Colors.Grey.Lighten3).PaddingVertical(3).AlignCenter().Text(title).Bold();
            col.Item().Table(table =>
            {
                // One relative Particular column takes whatever width the seven fixed columns
                // leave; those sum to 40+55+45+55+45+55+55 = 350 points.
                table.ColumnsDefinition(c => { c.RelativeColumn(4); c.ConstantColumn(40); c.ConstantColumn(55); c.ConstantColumn(45); c.ConstantColumn(55); c.ConstantColumn(45); c.ConstantColumn(55); c.ConstantColumn(55); });
                table.Header(h =>
                {
                    // All eight header labels are right-aligned, including Particular.
                    foreach (var cell in new[] { "Particular", "Qty", "Rate", "Amount", "Mkt Fee", "Cess", "Net Amount", "BILL AMT" })
                        h.Cell().Element(XCell).AlignRight().Text(cell).Bold();
                });
                foreach (var line in rows)
                {
                    table.Cell().Element(XCell).Column(c =>
                    {
                        c.Item().Text(line.Item).FontSize(9);
                        // The buyer is printed as a second, smaller grey line under the item only
                        // when Buyer is not the empty string.
                        if (line.Buyer != "") c.Item().Text(line.Buyer).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                    // Quantity and unit are joined with a space into one cell, e.g. "10" and its
                    // unit.
                    table.Cell().Element(XCell).AlignRight().Text(line.Qty + " " + line.Unit);
                    table.Cell().Element(XCell).AlignRight().Text(line.Rate);
                    table.Cell().Element(XCell).AlignRight().Text(line.Amount);
                    table.Cell().Element(XCell).AlignRight().Text(line.MkRate);
                    table.Cell().Element(XCell).AlignRight().Text(line.MkAmt);
                    table.Cell().Element(XCell).AlignRight().Text(line.Net);
                    table.Cell().Element(XCellLast).AlignRight().Text(line.BillAmt);
                }
            });
        }

        // Parses the chosen string field of each line with decimal.TryParse and counts any
        // unparsable value as 0, so "12.5", "x" and "3" sum to 15.5.
        decimal sum(Func<DocumentPrintModel.LineRow, string> pick) =>
            rows.Sum(r => decimal.TryParse(pick(r), out var v) ? v : 0);

        return Executor.Pdf(A4, c => c.Page(pg =>
        {
            pg.Margin(10);
            ReportStyle.DataPage(pg, m.Company, "ITEM PRINT", ghost);
            pg.Content().Column(col =>
            {
                Section(col, "PURCHASE");
                // Each section is followed by a right-aligned line showing its total from the
                // model with a rupee prefix.
                col.Item().Row(r => r.RelativeItem().PaddingRight(6).AlignRight().Text(t =>
                {
                    t.Span("PURCHASE ").FontColor(Colors.Grey.Medium).FontSize(9);
                    t.Span("Net ").Bold().FontSize(11);
                    t.Span("₹ " + m.LinesPurchaseTotal).Bold().FontSize(12);
                }));
                Section(col, "SALE");
                col.Item().Row(r => r.RelativeItem().PaddingRight(6).AlignRight().Text(t =>
                {
                    t.Span("SALE ").FontColor(Colors.Grey.Medium).FontSize(9);
                    t.Span("BILL AMT ").Bold().FontSize(11);
                    t.Span("₹ " + m.LinesSaleTotal).Bold().FontSize(12);
                }));
                // A one-point dark grey rule closes the content after both sections.
                col.Item().LineHorizontal(1).LineColor(Colors.Grey.Darken2);
            });
        }));
    }
}
