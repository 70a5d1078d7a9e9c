/*
 * Draws one copy of a challan or bill page with QuestPDF's fluent API. It stacks a header, an info
 * bar, a line table, a totals row, an amount-in-words row and a signature footer in a single
 * column. The model's IsInwardOutward flag picks one of two column sets. The line table and the
 * totals row must use the same relative widths in the same order, or the totals stop sitting under
 * their columns. All text comes from the DocumentPrintModel, while the caller supplies the copy
 * label and the border color.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>Challan/bill PDF layout.</summary>
public static partial class DocumentPdf
{
    /// <summary>
    /// Fills the given page container with one full copy, and the copy label is printed small at
    /// the top right.
    /// </summary>
    private static void Copy(IContainer page, DocumentPrintModel m, string copyLabel, Color black)
    {
        // The flag is read twice, once for the table columns and once for the totals row, so both
        // branches must keep matching layouts.
        bool io = m.IsInwardOutward;
        page.Padding(8).Column(col =>
        {
            // Header block
            col.Item().Column(hdr =>
            {
                // Three equal-width cells put the GSTIN on the left, the title in the centre and
                // the copy label on the right.
                hdr.Item().Row(r =>
                {
                    r.RelativeItem(1).Text(t =>
                    {
                        t.Span("GSTIN   ");
                        t.Span(m.CompanyGstin);
                    });
                    r.RelativeItem(1).AlignCenter().Text(m.EffectiveBillTitle).FontSize(13).Bold();
                    r.RelativeItem(1).AlignRight().Text(copyLabel).FontSize(8).FontColor(Colors.Grey.Darken2);
                });
                hdr.Item().PaddingTop(2).AlignCenter().Text(m.CompanyName).FontSize(13).Bold();
                // Blank parts are dropped before joining, so an empty city gives just the address
                // with no trailing comma. If both parts are blank, the line is omitted.
                var addrLine = string.Join(", ", new[] { m.CompanyAddress, m.CompanyCity }.Where(x => !string.IsNullOrWhiteSpace(x)));
                if (addrLine.Length > 0) hdr.Item().AlignCenter().Text(addrLine).FontSize(8.5f);
                if (!string.IsNullOrWhiteSpace(m.CompanyPhone))
                    hdr.Item().AlignCenter().Text("Ph No:- " + m.CompanyPhone).FontSize(8);
                if (m.IsCancelled)
                    hdr.Item().AlignCenter().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                hdr.Item().PaddingTop(3).Row(r =>
                {
                    // At a 2:1 ratio, the party block takes two thirds of the width and the number
                    // and date take the last third.
                    r.RelativeItem(2).Column(c =>
                    {
                        c.Item().Text("Party :-").FontSize(8.5f).SemiBold();
                        c.Item().Text(m.PartyName).FontSize(10).Bold();
                        var pFull = string.Join(", ", new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        if (pFull.Length > 0) c.Item().Text(pFull).FontSize(8.5f);
                        if (!string.IsNullOrEmpty(m.PartyGstin)) c.Item().Text("GSTIN:- " + m.PartyGstin).FontSize(8.5f);
                    });
                    r.RelativeItem(1).AlignMiddle().Column(c =>
                    {
                        // The fixed 64-point label column makes the No and Date values start at
                        // the same x position.
                        c.Item().Row(x => { x.ConstantItem(64).Text("No:").Bold(); x.RelativeItem().Text(m.DocNo); });
                        c.Item().PaddingTop(3).Row(x => { x.ConstantItem(64).Text("Date:").Bold(); x.RelativeItem().Text(m.DocDate); });
                    });
                });
            });

            // Info bar
            col.Item().PaddingTop(3).Border(0.8f).BorderColor(black).Row(r =>
            {
                // Each cell except the last gets a right border as a divider, while the bar's
                // outer border closes the right edge.
                void InfoCell(string label, string val, bool last = false) =>
                    (last ? r.RelativeItem(1) : r.RelativeItem(1).BorderRight(0.8f).BorderColor(black))
                     .PaddingVertical(3).PaddingHorizontal(6)
                     .Text(t => { t.Span(label).FontSize(8).SemiBold(); t.Span(val).FontSize(8); });
                InfoCell("Vehicle No.: ", m.VehicleNo);
                InfoCell("G.R.: ", m.GrNo);
                InfoCell("G.R. Date: ", m.GrDate, true);
            });

            // Lines table
            col.Item().Row(body =>
            {
                // Goods columns
                if (io)
                {
                    // Each call builds a whole vertical column, with a header and then one cell
                    // per line, placed side by side. Rows line up across columns only because each
                    // cell is clamped to one line of text.
                    Col(2.6f, "Particulars", 'L', l => l.Item);
                    Col(1.0f, "Units", 'R', l => l.Bags);
                    Col(1.0f, "Pack", 'R', l => l.Pack);
                    Col(1.2f, "Loss/Gain", 'R', l => l.LossGain);
                    Col(1.2f, "Qty", 'R', l => l.Qty);
                    Col(1.1f, "Rate", 'R', l => l.Rate);
                    Col(1.1f, "Moisture", 'R', l => l.Moisture);
                }
                else
                {
                    Col(2.8f, "Commodity", 'L', l => l.Item);
                    Col(0.9f, "Units", 'R', l => l.Bags);
                    Col(0.9f, "Pack", 'R', l => l.Pack);
                    Col(0.9f, "Extra", 'R', l => l.Extra);
                    Col(1.1f, "Qty", 'R', l => l.Qty);
                    Col(1.0f, "Rate", 'R', l => l.Rate);
                    Col(1.3f, "Amount", 'R', l => l.Amount);
                    Col(1.8f, "Remark", 'L', l => l.Remark);
                }

                // An alignment of 'R' means right and 'C' means centre, and any other character
                // means left. The function uses body and m from the enclosing scope.
                void Col(float w, string head, char al, Func<DocumentPrintModel.LineRow, string> val)
                {
                    body.RelativeItem(w).BorderRight(1).BorderColor(black).Column(c =>
                    {
                        var headCell = c.Item().BorderBottom(1).BorderColor(black).PaddingVertical(3).PaddingHorizontal(3);
                        (al == 'R' ? headCell.AlignRight() : al == 'C' ? headCell.AlignCenter() : headCell).Text(head).FontSize(8).Bold();
                        // With no lines, each column shows only its header.
                        foreach (var l in m.Lines)
                        {
                            var cell = c.Item().PaddingHorizontal(3).PaddingVertical(1);
                            (al == 'R' ? cell.AlignRight() : al == 'C' ? cell.AlignCenter() : cell).Text(val(l)).ClampLines(1).FontSize(8);
                        }
                    });
                }
            });

            // Totals row
            col.Item().Row(tr =>
            {
                // These widths mirror the inward/outward table: 2.6, 1.0, 1.0, 1.2, 1.2, 1.1 and
                // 1.1, for a sum of 9.2. Totals appear only under Units and Qty, and the other
                // items are empty spacers.
                if (io)
                {
                    tr.RelativeItem(2.6f);
                    tr.RelativeItem(1.0f).AlignRight().PaddingRight(3).Text(m.TotalBags).FontSize(8).Bold();
                    tr.RelativeItem(1.0f);
                    tr.RelativeItem(1.2f);
                    tr.RelativeItem(1.2f).AlignRight().PaddingRight(3).Text(m.TotalQty).FontSize(8).Bold();
                    tr.RelativeItem(1.1f);
                    tr.RelativeItem(1.1f);
                }
                else
                {
                    // These widths mirror the other table: 2.8, 0.9, 0.9, 0.9, 1.1, 1.0, 1.3 and
                    // 1.8, for a sum of 10.7. Totals fall under Units, Extra, Qty and Amount.
                    tr.RelativeItem(2.8f);
                    tr.RelativeItem(0.9f).AlignRight().PaddingRight(3).Text(m.TotalBags).FontSize(8).Bold();
                    tr.RelativeItem(0.9f);
                    tr.RelativeItem(0.9f).AlignRight().PaddingRight(3).Text(m.TotalExtra).FontSize(8).Bold();
                    tr.RelativeItem(1.1f).AlignRight().PaddingRight(3).Text(m.TotalQty).FontSize(8).Bold();
                    tr.RelativeItem(1.0f);
                    tr.RelativeItem(1.3f).AlignRight().PaddingRight(3).Text(m.GoodsTotal).FontSize(8).Bold();
                    tr.RelativeItem(1.8f);
                }
            });

            // Words + amount
            col.Item().Row(r =>
            {
                r.RelativeItem(1).PaddingLeft(4).Text(t =>
                {
                    t.Span("Rupees :- ").Bold();
                    t.Span(m.AmountInWords).Bold();
                });
                // A fixed 200-point block holds the net amount. Its value cell is PpBookNoX wide,
                // and the label takes the rest.
                r.ConstantItem(200).Row(x =>
                {
                    x.RelativeItem().AlignRight().Text("Net Amount").Bold();
                    x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text("₹ " + m.GrandTotal).Bold();
                });
            });

            // Footer
            col.Item().Row(r =>
            {
                // Two equal halves put the receiver's line on the left and the company sign-off on
                // the right.
                r.RelativeItem().Text("Receiver's Signature");
                r.RelativeItem().AlignRight().Text("For " + m.CompanyName);
            });
        });
    }
}
