/*
 * Lays out the line-item body of GST sale bills and the heading of GST tax bills with QuestPDF.
 * For sale bills, the model's flags first build a list of columns, each with a relative width, a
 * header, a right-align flag and a cell-value function. The grid, the empty filler rules below it
 * and the totals row all read that one list, so their widths and rule positions line up. The grid
 * is drawn before the footer block inside one page column, and the footer then calls shared
 * helpers for tax rows, amount in words, freight and the bill foot. Tax-bill headings put a title
 * and copy label above the firm block, then either the shared party helper or an inline party,
 * document-number and transport layout.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    private static void GstSaleBillContent(IContainer outer, DocumentPrintModel m)
    {
        // Each entry is (relative width, header text, right-aligned, value for one line), and the
        // order of Add calls is the left-to-right order on the page. Column 0 is Product whenever
        // ShowDescriptionCol is set, which the description rendering in the grid relies on.
        var cols = new List<(float w, string h, bool right, Func<DocumentPrintModel.LineRow, string> f)>();
        if (m.ShowDescriptionCol)
            cols.Add((54f, "Product", false, l => l.Item));
        if (m.ShowBagCols)
        {
            if (m.HasWeightRow)
                cols.Add((22f, "W.Rate", true, l => l.WeightRate));
            cols.Add((16f, "Bags", true, l => l.Bags));
            cols.Add((30f, "Unit", true, l => ""));
            if (m.HasWeightRow)
                cols.Add((26f, "Weight", true, l => l.Weight.ToString("0.0")));
            cols.Add((19f, "Qty", true, l => "" ));
        }
        if (m.ShowBatchCol)
            cols.Add((23f, "Batch No", false, l => ""));
        // Quantity gets its own column here only when the bag group is off, so at most one column
        // is headed "Qty" and the footer puts TotalQty in one place.
        if (!m.ShowBagCols && m.ShowQuantityCol)
            cols.Add((20f, "Qty", true, l => l.QtyText));
        cols.Add((26f, m.IsTex ? "Mtr" : "Rate", true, l => l.Rate));
        cols.Add((33f, "Amount", true, l => l.Amount));
        if (m.ShowDiscountCols)
            cols.Add((26f, "Disc.", true, l => l.LineDiscount));
        // Tax columns are either IGST alone or CGST, SGST and a tax amount. With neither flag, a
        // wider second "Amount" column closes the row, and the FindIndex below still picks the
        // earlier "Amount" column for the goods total.
        if (m.UseIgstColumn)
            cols.Add((14f, "IGST", true, l => l.IgstRate));
        else if (m.UseGstHeaderFooter)
        {
            cols.Add((14f, "CGST", true, l => l.CgstRate));
            cols.Add((14f, "SGST", true, l => l.SgstRate));
            cols.Add((22f, m.IsTex ? "GST Amt" : "Tax Amt", true, l => l.TotalTaxAmount));
        }
        else
            cols.Add((36f, "Amount", true, l => l.Amount));
        int nCols = cols.Count;
        // The first column headed "Amount" gets this index. With no match the index is -1 and no
        // footer cell gets the goods total.
        int amountCol = cols.FindIndex(c => c.h == "Amount");

        void gridFrame(ColumnDescriptor col)
        {
            // Rows count double when any line has a description, because that stacks a second text
            // line in the first cell. Example: 12 lines with descriptions give 24, so the font is
            // 6.6 + 2 = 8.6 and the padding is 1.1.
            int lineCount = m.Lines.Count * (m.ShowDescriptionCol && m.Lines.Any(l => l.Description != "") ? 2 : 1);
            float rowFont = (lineCount > 30 ? 6f : lineCount > 22 ? 6.6f : lineCount > 18 ? 7.2f : 8f) + 2f;
            float rowPad = lineCount > 30 ? 0.8f : lineCount > 22 ? 1.1f : lineCount > 18 ? 1.6f : 2.5f;

            // ExtendVertical lets the frame take the remaining page height, which pushes the
            // footer block to the bottom.
            col.Item().ExtendVertical().BorderTop(1).BorderColor(RuleColor).Column(box =>
            {
                box.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd => { foreach (var c in cols) cd.RelativeColumn(c.w); });
                    table.Header(h =>
                    {
                        for (int i = 0; i < nCols; i++)
                        {
                            var (w, myHeader, right, f) = cols[i];
                            // Every header cell except the last uses RuledHeaderCell, and body
                            // cells likewise get a right border on all but the final column, so no
                            // rule is drawn along the outer right edge.
                            var cell = h.Cell().Element(i < nCols - 1 ? RuledHeaderCell : BillHeaderCell);
                            var c = right ? cell.AlignRight() : cell;
                            c.Text(myHeader).SemiBold().FontSize(10);
                        }
                    });
                    foreach (var line in m.Lines)
                    {
                        for (int i = 0; i < nCols; i++)
                        {
                            var (w, _h, right, f) = cols[i];
                            var c = table.Cell().Element(x => i < nCols - 1 ? x.BorderRight(.8f).BorderColor(LineColor) : x)
                                .PaddingVertical(rowPad).PaddingHorizontal(4);
                            // Only column 0, and only when it is Product, stacks the item name
                            // over an indented, smaller, darker description. Lines with an empty
                            // description fall through to the plain value.
                            if (i == 0 && m.ShowDescriptionCol && line.Description != "")
                                c.Column(x =>
                                {
                                    x.Item().Text(line.Item).FontSize(rowFont);
                                    x.Item().PaddingLeft(8).Text(line.Description)
                                        .FontSize(rowFont - 1.5f).FontColor(Colors.Grey.Darken2);
                                });
                            else
                                (right ? c.AlignRight() : c).Text(f(line)).FontSize(rowFont);
                        }
                    }
                });
                // Fills the space under the last row with vertical rules, one at the right edge of
                // each column slot except the last. The slots use the same relative widths as the
                // table, so these rules carry the cell borders down to the footer.
                box.Item().ExtendVertical().Row(g =>
                {
                    for (int i = 0; i < nCols; i++)
                    {
                        var item = g.RelativeItem(cols[i].w);
                        if (i < nCols - 1)
                            item.AlignRight().LineVertical(0.8f).LineColor(LineColor);
                    }
                });
            });
        }

        void footerBlock(ColumnDescriptor col, bool ghost)
        {
            col.Item().BorderTop(1).BorderColor(RuleColor).Row(g =>
            {
                for (int i = 0; i < nCols; i++)
                {
                    var c = g.RelativeItem(cols[i].w);
                    if (i < nCols - 1)
                        c = c.BorderRight(.8f).BorderColor(LineColor);
                    // Column 0 always reads "Total". The "Unit" column shows TotalBags, any "Qty"
                    // column shows TotalQty, and the column at amountCol shows GoodsTotal; every
                    // other column is left blank.
                    var text = i == 0 ? "Total" : cols[i].h == "Unit" ? m.TotalBags : cols[i].h == "Qty" ? m.TotalQty : i == amountCol ? m.GoodsTotal : "";
                    if (text == "")
                    {
                        // A blank cell gets a minimum height of PpLine instead of padded text,
                        // keeping its right border in the row.
                        c.MinHeight(PpLine);
                        continue;
                    }
                    var cell = c.PaddingVertical(3).PaddingHorizontal(3);
                    cell = i == 0 ? cell : cell.AlignRight();
                    cell.Text(text).Bold().FontSize(10);
                }
            });
            // The Mandi layout shows tax rows and then words with the net amount; other bills use
            // WordsAndTotals with its flag set to true. Both paths end with average rate and
            // freight, then the bill foot, which receives the ghost flag.
            if (m.UseMandiHeaderFooter)
            {
                TaxRows(col, m);
                WordsAndNetAmount(col, m);
            }
            else
                WordsAndTotals(col, m, true);
            AvgRateAndFreight(col, m);
            col.Item().Column(c => BillFoot(c, m, ghost));
        }

        // The grid is added first so it claims the space above, and the footer follows it in the
        // same page column with ghost set to false.
        outer.Column(page =>
        {
            gridFrame(page);
            footerBlock(page, false);
        });
    }

    private static void GstTaxBillContent(IContainer outer, DocumentPrintModel m, string title, string copyLabel)
    {
        string totalOf(Func<DocumentPrintModel.LineRow, string> f)
        {
            var sum = m.Lines.Sum(x => Dec(f(x)));
            return sum == 0 ? "" : sum.ToString("0.00");
        }
        string totalChg(Func<DocumentPrintModel.AmountRow, string> f)
        {
            var sum = m.Charges.Sum(x => Dec(f(x)));
            return sum == 0 ? "" : sum.ToString("0.00");
        }

        outer.Column(page =>
        {
            // The first of three equal slots is left empty, so the title sits centered between it
            // and the right-aligned copy label.
            Masthead(page, m, head =>
            {
                head.Item().Row(r =>
                {
                    r.RelativeItem(1f);
                    r.RelativeItem(1f).AlignCenter().Text(title).Italic().FontSize(9);
                    r.RelativeItem(1f).AlignRight().Text(copyLabel).SemiBold().FontSize(8).FontColor(Colors.Grey.Darken2);
                });
                FirmBlock(head, m);
                head.Item().PaddingBottom(9);
            });

            // With UseGstHeaderFooter the shared PartyAndRefs helper draws the party section.
            // Otherwise the inline layout below builds the party details, document references and
            // transport rows.
            if (m.UseGstHeaderFooter)
                PartyAndRefs(page, m);
            else
            {
                page.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                {
                    r.RelativeItem(2f).PaddingHorizontal(6).PaddingVertical(10).Column(c =>
                    {
                        // Purchase documents label the party as the seller; all other documents
                        // label it as the buyer.
                        c.Item().Text(m.IsPurchaseDoc ? "Seller Detail :-" : "Buyer (Bill to) :-").SemiBold().FontSize(8);
                        c.Item().PaddingTop(3).Text(m.PartyName).Bold().Italic();
                        if (m.PartyAddress != "")
                            c.Item().PaddingTop(2).Text(m.PartyAddress).FontSize(8);
                        c.Item().PaddingTop(2).Text(t =>
                        {
                            t.Span(m.PartyState).FontSize(8);
                            if (m.PartyStateCode != "")
                            {
                                t.Span("      State Code : ").SemiBold().FontSize(8);
                                t.Span(m.PartyStateCode).FontSize(8);
                            }
                        });
                        if (!string.IsNullOrEmpty(m.PartyGstin))
                            c.Item().PaddingTop(2).Text("GSTIN:- " + m.PartyGstin).FontSize(8);
                        // The spacer is added only when at least one of Place of Supply and
                        // Delivery Address is present.
                        if (m.PlaceOfSupply != "" || m.DeliveryAddress != "")
                        {
                            c.Item().PaddingTop(6);
                            if (m.PlaceOfSupply != "")
                                Field(c, "Place of Supply : ", m.PlaceOfSupply, 8f);
                            if (m.DeliveryAddress != "")
                                Field(c, "Delivery Address : ", m.DeliveryAddress, 8f);
                        }
                    });
                    // The reference box is 1.5 wide against 2 for the party box. No and Date are
                    // always shown; Ref No and Due Date appear only when they have a value.
                    r.RelativeItem(1.5f).BorderLeft(1).BorderColor(RuleColor).PaddingHorizontal(8).PaddingVertical(12).Column(c =>
                    {
                        BigField(c, "No", m.DocNo);
                        if (!string.IsNullOrEmpty(m.PiNo)) { c.Item().PaddingTop(4); BigField(c, "Ref No", m.PiNo); }
                        c.Item().PaddingTop(4); BigField(c, "Date", m.DocDate);
                        if (m.DueDate != "") { c.Item().PaddingTop(4); BigField(c, "Due Date", m.DueDate); }
                    });
                });

                page.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                {
                    // Empty values return before a RelativeItem is created, so the row splits its
                    // width equally among only the fields that are present.
                    void info(string label, string value, bool alignRight)
                    {
                        if (value == "")
                            return;
                        var cell = r.RelativeItem(1f);
                        (alignRight ? cell.AlignRight() : cell).Text(t =>
                        {
                            t.Span(label).FontSize(10f).Bold();
                            t.Span(value).FontSize(10f);
                        });
                    }

                    info("Vehicle No.: ", m.VehicleNo, false);
                    info("G.R.: ", m.GrNo, false);
                    info("G.R. Date : ", m.GrDate, false);
                    info("Time: ", m.PrintTime, false);
                    info("P.O.No. ", m.PoNo, true);
                });
                // The e-Way Bill and IRN row is drawn only when one of them is set. Its local info
                // repeats the one above because each closes over its own row r.
                if (m.EwayBillNo != "" || m.Irn != "")
                    page.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                    {
                        void info(string label, string value, bool alignRight)
                        {
                            if (value == "")
                                return;
                            var cell = r.RelativeItem(1f);
                            (alignRight ? cell.AlignRight() : cell).Text(t =>
                            {
                                t.Span(label).FontSize(10f).Bold();
                                t.Span(value).FontSize(10f);
                            });
                        }

                        info("e-Way Bill No.: ", m.EwayBillNo, false);
                        info("e-Invoice IRN: ", m.Irn, true);
                    });
            }
        });
    }
}
