/*
 * Lays out one bill as a single A4 QuestPDF page from a DocumentPrintModel, printing every figure
 * as the model supplies it with no sums computed here. Inside one bordered outer column the
 * sections stack top to bottom: for sales, a masthead and a buyer block beside the number and
 * date; then the goods body, the total row, for sales a type and round-off row, the net amount
 * row, and for sales a signature row. The body's column widths and the total row's widths are two
 * parallel lists that must stay in step.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>TDL bill view on a PDF canvas — real ink borders on one A4.</summary>
public static partial class DocumentPdf
{
    /// <summary>
    /// isSales switches on the masthead, buyer block, round-off row and signature row, and raises
    /// the body's minimum height from 150 to 470 points so a sales bill keeps a fixed, mostly empty
    /// goods area; copyLabel is printed only in the sales masthead.
    /// </summary>
    public static void Render(IDocumentContainer container, DocumentPrintModel m, bool isSales, string copyLabel)
    {
        var black = Colors.Black;

        container.Page(page =>
        {
            // 595 by 842 points is A4 portrait; with the 20-point margin, content is 555 points
            // wide.
            page.Size(new PageSize(595, 842, Unit.Point));
            page.Margin(20, Unit.Point);
            page.DefaultTextStyle(TextStyle.Default.FontSize(9).FontFamily("Arial"));

            page.Content().Column(outer =>
            {
                // The outer frame and the main section rules are 1.2 points, while the lighter
                // separators inside the sales sections are 1 point.
                outer.Item().Border(1.2f).BorderColor(black).Column(col =>
                {
                    if (isSales)
                    {
                        // ───── masthead ─────
                        Masthead(col, m, head =>
                        {
                            head.Item().Row(r =>
                            {
                                // The GSTIN text is indented 78 points only when LogoBytes is set.
                                r.RelativeItem().PaddingLeft(m.LogoBytes != null ? 78 : 0)
                                    .Text("GSTIN :- " + m.CompanyGstin).FontSize(8).SemiBold();
                                r.RelativeItem().AlignCenter().Text(m.EffectiveBillTitle).FontSize(8).Italic();
                                r.RelativeItem().AlignRight().Text(copyLabel).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                            });
                            head.Item().AlignCenter().PaddingTop(6).Text(m.CompanyName).FontSize(17).Bold();
                            // Address and city lines are skipped only when exactly empty, so a
                            // whitespace value still adds a line.
                            if (m.CompanyAddress != "") head.Item().AlignCenter().PaddingTop(3).Text(m.CompanyAddress).FontSize(9);
                            if (m.CompanyCity != "") head.Item().AlignCenter().PaddingTop(1).Text(m.CompanyCity).FontSize(9);
                            head.Item().AlignCenter().PaddingTop(3)
                                .Text("Ph No:- " + m.CompanyPhone + (m.CompanyEmail != "" ? "   Email:- " + m.CompanyEmail : "")).FontSize(8);
                            if (m.IsCancelled) head.Item().AlignCenter().PaddingTop(2).Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                            // An empty item whose only content is 9 points of bottom padding,
                            // leaving a gap before the buyer block's top rule.
                            head.Item().PaddingBottom(9);
                        });

                        // ───── party | meta ─────
                        col.Item().BorderTop(1).BorderColor(black).Row(row =>
                        {
                            row.RelativeItem(2f).PaddingHorizontal(6).PaddingVertical(10).Column(c =>
                            {
                                c.Item().Text("Buyer (Bill to) :-").FontSize(8).SemiBold();
                                c.Item().PaddingTop(3).Text(m.PartyName).Bold().Italic();
                                // Blank or whitespace parts are dropped before joining, so address
                                // "A", a blank city and state "S" give "A, S", and an all-blank
                                // set prints no line.
                                var line = string.Join(", ", new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(x => !string.IsNullOrWhiteSpace(x)));
                                if (line.Length > 0) c.Item().PaddingTop(2).Text(line).FontSize(8);
                                if (!string.IsNullOrEmpty(m.PartyGstin)) c.Item().PaddingTop(2).Text("GSTIN:- " + m.PartyGstin).FontSize(8);
                            });
                            // Relative widths 2 and 1.5 give the buyer block 4/7 of the row and
                            // the number/date block 3/7.
                            row.RelativeItem(1.5f).BorderLeft(1).BorderColor(black).PaddingHorizontal(8).PaddingVertical(12).Column(c =>
                            {
                                BigField(c, "No", m.DocNo);
                                c.Item().PaddingTop(4);
                                BigField(c, "Date", m.DocDate);
                            });
                        });
                    }

                    // Body opens FULL HEIGHT — a fixed A4 canvas, as the TDL renders it
                    col.Item().BorderTop(1.2f).BorderColor(black).MinHeight(isSales ? 470 : 150).Row(body =>
                    {
                        // Goods columns — each header over its lines
                        DataCol(2.4f, "Commodity", 'L', l => l.Item);
                        // The body's relative widths (2.4, 0.85, 0.85, 1.1, 1.05, 1.4, 2 and 3.6
                        // for the amount column) total 13.25 units; the total row repeats them in
                        // the same order, so a change here must be made there too.
                        DataCol(0.85f, "Units", 'R', l => l.Unit);
                        DataCol(0.85f, "Pack", 'R', l => l.Pack);
                        DataCol(1.1f, "Qty", 'R', l => l.Qty);
                        DataCol(1.05f, "Rate", 'R', l => l.Rate);
                        DataCol(1.4f, "Amount", 'R', l => l.Amount);
                        DataCol(2f, "Remark", 'L', l => l.Remark);

                        // Amount column — Goods · taxes
                        body.RelativeItem(3.6f).Padding(4).Column(amt =>
                        {
                            amt.Item().Row(x =>
                            {
                                x.RelativeItem().Text("Goods Amount");
                                // The goods total sits right-aligned in a fixed box LogoBox points
                                // wide, and each tax row below uses the same box so the values
                                // line up.
                                x.ConstantItem(LogoBox).AlignRight().Text(m.GoodsTotal).Bold();
                            });
                            // One row per tax entry; with no taxes only the Goods Amount line
                            // appears.
                            foreach (var tx in m.Taxes)
                                amt.Item().Row(x =>
                                {
                                    x.RelativeItem().Text(tx.Label).FontSize(8.5f);
                                    x.ConstantItem(LogoBox).AlignRight().Text(tx.Amount);
                                });
                        });

                        // DataCol adds its column to body when called, so the order of the calls
                        // above sets the left-to-right order of the columns.
                        void DataCol(float w, string head, char al, System.Func<DocumentPrintModel.LineRow, string> val)
                        {
                            // Each data column is its own stacked column, so a line only aligns
                            // across columns while every cell stays one line high; each cell is
                            // therefore clamped to one line, and longer text ends in an ellipsis.
                            body.RelativeItem(w).BorderRight(1).BorderColor(black).Column(c =>
                            {
                                // The header cell carries the column's bottom rule; 'R'
                                // right-aligns, 'C' centres and any other character leaves text
                                // left-aligned.
                                var cell = c.Item().BorderBottom(1).BorderColor(black).PaddingVertical(3).PaddingHorizontal(3);
                                (al == 'R' ? cell.AlignRight() : al == 'C' ? cell.AlignCenter() : cell).Text(head).Bold().FontSize(8);
                                // With no lines a column shows only its header, and the body still
                                // stretches to its minimum height.
                                foreach (var l in m.Lines)
                                {
                                    var cell2 = c.Item().PaddingHorizontal(3).PaddingVertical(1);
                                    (al == 'R' ? cell2.AlignRight() : al == 'C' ? cell2.AlignCenter() : cell2).Text(val(l)).ClampLines(1).FontSize(8);
                                }
                            });
                        }
                    });

                    // Total row
                    col.Item().BorderTop(1.2f).BorderColor(black)
                        .PaddingVertical(2).Row(tr =>
                        {
                            // Empty items keep the total row's cells aligned with the body
                            // columns; the bag total falls under Units, the quantity total under
                            // Qty and the goods total under Amount.
                            tr.RelativeItem(2.4f);
                            tr.RelativeItem(0.85f).AlignRight().PaddingRight(3).Text(m.TotalBags).Bold().FontSize(8);
                            tr.RelativeItem(0.85f);
                            tr.RelativeItem(1.1f).AlignRight().PaddingRight(3).Text(m.TotalQty).Bold().FontSize(8);
                            tr.RelativeItem(1.05f);
                            tr.RelativeItem(1.4f).AlignRight().PaddingRight(3).Text(m.GoodsTotal).Bold().FontSize(8);
                            tr.RelativeItem(2f);
                            tr.RelativeItem(3.6f);
                        });

                    // Bill type & round off row
                    if (isSales)
                    {
                        // When Subtitle is empty the text block gets no spans, and the row still
                        // keeps its height from the right-hand side.
                        var subLabel = m.Subtitle;
                        col.Item().BorderTop(1).BorderColor(black)
                        .PaddingVertical(3).Row(r =>
                        {
                            r.RelativeItem().PaddingLeft(4).Text(t =>
                            {
                                if (subLabel != "")
                                {
                                    t.Span("Type: ").Bold();
                                    t.Span(subLabel);
                                }
                            });
                            // The 200-point right block and the PpBookNoX value width match the
                            // Net Amount row, so Round Off and Net Amount values align vertically.
                            r.ConstantItem(200).Row(x =>
                            {
                                // A null or whitespace RoundOff leaves the right block empty
                                // instead of printing a label with no value.
                                if (!string.IsNullOrWhiteSpace(m.RoundOff))
                                {
                                    x.RelativeItem().AlignRight().Text("Round Off");
                                    x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text(m.RoundOff);
                                }
                            });
                        });
                    }

                    // Net Amount row
                    col.Item().BorderTop(1.2f).BorderColor(black)
                        .PaddingTop(28).PaddingHorizontal(6).PaddingBottom(6).Row(r =>
                        {
                            // The 28 points of top padding leave open space above the amount in
                            // words and the net total.
                            r.RelativeItem().PaddingLeft(4).Text(t =>
                            {
                                t.Span("Rupees :- ").Bold();
                                t.Span(m.AmountInWords).Bold();
                            });
                            r.ConstantItem(200).Row(x =>
                            {
                                x.RelativeItem().AlignRight().Text("Net Amount").Bold();
                                // The rupee sign is prepended to GrandTotal as it is given, so
                                // GrandTotal should come already formatted.
                                x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text("₹ " + m.GrandTotal).Bold();
                            });
                        });

                    // Signature row
                    if (isSales)
                    {
                        // The receiver's signature label sits on the left, with the company name
                        // on the right after "For".
                        col.Item().BorderTop(1).BorderColor(black)
                        .PaddingVertical(2).PaddingHorizontal(3).Row(r =>
                        {
                            r.RelativeItem().Text("Receiver's Signature");
                            r.RelativeItem().AlignRight().Text("For " + m.CompanyName);
                        });
                    }
                });
            });
        });
    }
}
