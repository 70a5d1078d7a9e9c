using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    private sealed partial class MultitaxBill
    {
        /// <summary>
        /// Cells fill row by row in definition order, so each line must add exactly one cell per
        /// width in widths. A mismatch shifts every later value into the wrong column.
        /// </summary>
        internal void BuildLinesTable(TableDescriptor table)
        {
            // Column count follows widths: 9 cells in the IGST layout (6 shared, 2 tax, 1 total) and 11
            // in the split layout.
            table.ColumnsDefinition(DefineColumns);
            // Header cell order must match the per-line cell order below. Any column added in one
            // place needs the same change in the other.
            table.Header(BuildHeaderRow);

            foreach (var line in m.Lines)
            {
                var lineCells = new MultitaxLine { line = line };

                table.Cell().Element(RuledCell).Text(line.Hsn).FontSize(9);
                table.Cell().Element(RuledCell).Column(lineCells.CommodityCell);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Bags).FontSize(9);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Qty).FontSize(9);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Rate).FontSize(9);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Amount).FontSize(9);
                // The IGST and CGST/SGST branches here must follow the same useIgst flag as the
                // header, the totals row and widths.
                if (useIgst)
                {
                    table.Cell().Element(RuledCell).AlignRight().Text(line.IgstRate).FontSize(9);
                    table.Cell().Element(RuledCell).AlignRight().Text(line.IgstAmt).FontSize(9);
                }
                else
                {
                    table.Cell().Element(RuledCell).AlignRight().Text(line.CgstRate).FontSize(9);
                    table.Cell().Element(RuledCell).AlignRight().Text(line.CgstAmt).FontSize(9);
                    table.Cell().Element(RuledCell).AlignRight().Text(line.SgstRate).FontSize(9);
                    table.Cell().Element(RuledCell).AlignRight().Text(line.SgstAmt).FontSize(9);
                }
                // The last column uses BillCell rather than RuledCell, so the total column is
                // styled apart from the ruled ones.
                table.Cell().Element(BillCell).AlignRight().Text(line.LineTotal).FontSize(9);
            }
        }

        internal void DefineColumns(TableColumnsDefinitionDescriptor cols)
        {
            foreach (float c in widths)
                cols.RelativeColumn(c);
        }

        internal void BuildHeaderRow(TableCellDescriptor h)
        {
            h.Cell().Element(RuledHeaderCell).Text("HSN").SemiBold().FontSize(9);
            h.Cell().Element(RuledHeaderCell).Text("Commodity").SemiBold().FontSize(9);
            h.Cell().Element(RuledHeaderCell).AlignRight().Text("Unit").SemiBold().FontSize(9);
            h.Cell().Element(RuledHeaderCell).AlignRight().Text("Qty").SemiBold().FontSize(9);
            h.Cell().Element(RuledHeaderCell).AlignRight().Text("Rate").SemiBold().FontSize(9);
            h.Cell().Element(RuledHeaderCell).AlignRight().Text("Amount").SemiBold().FontSize(9);
            if (useIgst)
            {
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("IGST%").SemiBold().FontSize(9);
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("IGST Amt").SemiBold().FontSize(9);
            }
            else
            {
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("CGST%").SemiBold().FontSize(9);
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("CGST Amt").SemiBold().FontSize(9);
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("SGST%").SemiBold().FontSize(9);
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("SGST Amt").SemiBold().FontSize(9);
            }
            h.Cell().Element(BillHeaderCell).AlignRight().Text("Total").SemiBold().FontSize(9);
        }

        // Vertical rules between the columns, none after the last one
        internal void DrawColumnRules(RowDescriptor g)
        {
            // The rules reuse the table's widths so each line sits on a column boundary; the last
            // column gets a slot but no rule.
            for (int i = 0; i < nCols; i++)
            {
                IContainer c = g.RelativeItem(widths[i]);
                if (i < nCols - 1)
                    c.AlignRight().LineVertical(0.8f).LineColor(LineColor);
            }
        }

        internal void BuildFooter(ColumnDescriptor col, bool ghost)
        {
            var foot = new MultitaxFoot { bill = this, ghost = ghost };

            // The totals row is a Row laid out with the same widths, not a table row, so its
            // positions must follow widths.
            col.Item().BorderTop(1f).BorderColor(RuleColor).Row(BuildTotalsRow);

            // The extra-charges table and its spacing appear only when at least one charge exists.
            if (m.Charges.Count > 0)
            {
                col.Item().BorderTop(1f).BorderColor(RuleColor).Table(ChargesTable);
                col.Item().PaddingBottom(4f);
            }

            if (m.UseGstHeaderFooter)
            {
                WordsAndTotals(col, m, false);
            }
            else
            {
                col.Item().BorderTop(1f).BorderColor(RuleColor)
                   .PaddingHorizontal(6f).PaddingVertical(4f)
                   .Row(WordsAndNetRow);
            }

            AvgRateAndFreight(col, m);
            col.Item().Column(foot.Compose);
        }

        internal void BuildTotalsRow(RowDescriptor g)
        {
            var cells = new TotalsRowCells { row = g };

            // HSN and Commodity share one merged cell with the "Total" caption, so the sum widths[0] +
            // widths[1] keeps later cells aligned.
            g.RelativeItem(widths[0] + widths[1])
             .BorderRight(0.8f).BorderColor(LineColor)
             .PaddingVertical(3f).PaddingHorizontal(3f)
             .Text("Total").Bold().FontSize(9);

            AddTotalCell(widths[2], m.TotalBags, false, ref cells);
            AddTotalCell(widths[3], m.TotalQty, false, ref cells);
            // Rates are not summed, so rate columns get an empty cell that still takes up its
            // width.
            AddTotalCell(widths[4], "", false, ref cells);
            AddTotalCell(widths[5], m.GoodsTotal, false, ref cells);
            if (useIgst)
            {
                AddTotalCell(widths[6], "", false, ref cells);
                AddTotalCell(widths[7], SumOf(x => x.IgstAmt), false, ref cells);
            }
            else
            {
                AddTotalCell(widths[6], "", false, ref cells);
                AddTotalCell(widths[7], SumOf(x => x.CgstAmt), false, ref cells);
                AddTotalCell(widths[8], "", false, ref cells);
                AddTotalCell(widths[9], SumOf(x => x.SgstAmt), false, ref cells);
            }
            // Indexing by nCols - 1 puts the grand total in the last column in either tax layout,
            // after 8 or 10 cells.
            AddTotalCell(widths[nCols - 1], SumOf(x => x.LineTotal), true, ref cells);
        }
    }

    /// <summary>
    /// The multi-tax bill's state: the model, the column widths (6 shared, the tax pairs, the
    /// total) and the tax layout, and the pieces its table, totals and footer are made of.
    /// </summary>
    private sealed partial class MultitaxBill
    {
        internal DocumentPrintModel m = new();
        internal List<float> widths = [];
        internal bool useIgst;
        internal int nCols => widths.Count;

        /// <summary>A totals cell of the given width, ruled on the right unless it is the last.</summary>
        private static void AddTotalCell(float width, string text, bool last, ref TotalsRowCells cells)
        {
            var c = cells.row.RelativeItem(width);
            if (!last) c = c.BorderRight(0.8f).BorderColor(LineColor);
            c.PaddingVertical(3f).PaddingHorizontal(3f).AlignRight().Text(text).Bold().FontSize(9);
        }

        /// <summary>The sum of one amount over the lines.</summary>
        private string SumOf(Func<DocumentPrintModel.LineRow, string> amount) => SumAmounts(m.Lines.Select(amount));

        /// <summary>The extra charges on the same columns: label, taxable amount, tax pairs, total.</summary>
        internal void ChargesTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefineColumns);
            foreach (var ch in m.Charges)
            {
                table.Cell().ColumnSpan(5).Element(RuledCell).Text(ch.Label).FontSize(9);
                table.Cell().Element(RuledCell).AlignRight().Text(ch.Amount).FontSize(9);
                string[] taxes = useIgst ? [ch.IgstRate, ch.IgstAmt] : [ch.CgstRate, ch.CgstAmt, ch.SgstRate, ch.SgstAmt];
                foreach (var t in taxes) table.Cell().Element(RuledCell).AlignRight().Text(t).FontSize(9);
                table.Cell().Element(BillCell).AlignRight().Text(ch.Total).FontSize(9);
            }
        }

        /// <summary>Amount in words and the net amount, for the layout without the GST footer.</summary>
        internal void WordsAndNetRow(RowDescriptor r)
        {
            r.RelativeItem().Text(t =>
            {
                t.Span("Rupees :- ").SemiBold().FontSize(8);
                t.Span(m.AmountInWords).Italic().FontSize(8);
            });
            r.ConstantItem(180).AlignRight().Text("Net Amount  ₹ " + m.GrandTotal).Bold().FontSize(10.5f);
        }
    }

    /// <summary>One line of the multi-tax table.</summary>
    private sealed class MultitaxLine
    {
        internal DocumentPrintModel.LineRow line = new();

        /// <summary>The commodity cell: the item, with its description under it.</summary>
        internal void CommodityCell(ColumnDescriptor c)
        {
            c.Item().Text(line.Item).FontSize(9);
            if (!string.IsNullOrWhiteSpace(line.Description)) c.Item().Text(line.Description).FontSize(7.5f);
        }
    }

    /// <summary>The bill's foot under the multi-tax totals.</summary>
    private sealed class MultitaxFoot
    {
        internal MultitaxBill bill = new();
        internal bool ghost;

        internal void Compose(ColumnDescriptor c) => BillFoot(c, bill.m, ghost);
    }

    /// <summary>The totals row being filled.</summary>
    private struct TotalsRowCells
    {
        internal RowDescriptor row;
    }
}
