/*
 * Builds a one-page A4 PDF of a tax invoice or bill of supply from a DocumentPrintModel and
 * returns the rendered bytes. Everything sits inside one bordered column, stacked top to bottom: a
 * header with company, party and document numbers; a body row of item strips beside a 200-wide
 * totals panel; a footer row; an optional sub-type and round-off row; the amount in words with the
 * net amount; and the signature line. Every printed value arrives as a ready string on the model,
 * and the method only places it. ScreenType decides whether the party and signature wording is for
 * a supplier or a buyer.
 */
using BrineZo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    public static byte[] Generate(DocumentPrintModel m)
    {
        var black = Colors.Black;
        // The heading text and the copy label are built separately, so the copy label carries its
        // own spelling. For a tax invoice with CopyLabel "Original", copyLabel becomes "TAX
        // INVOICE (ORIGINAL)".
        string title = m.IsBillOfSupply ? "BILL OF SUPPLY" : "TAX  INVOICE";
        string copyLabel = (m.IsBillOfSupply ? "BILL OF SUPPLY" : "TAX INVOICE")
            + " (" + m.CopyLabel.ToUpperInvariant() + ")";
        // The comparison is exact and case-sensitive, so "Purchase" or "PURCHASE" gets the buyer
        // and receiver wording rather than the supplier and seller wording.
        bool purchase = m.ScreenType == "purchase";

        // All content goes into a single page definition, and GeneratePdf renders the finished
        // document straight to a byte array with no file written.
        return Document.Create(d => d.Page(p =>
        {
            p.Size(PageSizes.A4);
            p.Margin(24);
            p.DefaultTextStyle(s => s.FontSize(9));

            p.Content().Column(outer =>
            {
                outer.Item().Border(1.2f).BorderColor(black).Column(col =>
                {
                    col.Item().PaddingHorizontal(6).PaddingVertical(4).Column(h =>
                    {
                        // The three RelativeItems have equal weights, so GSTIN, the centred title
                        // and the right-aligned copy label each take a third of the header width.
                        h.Item().Row(r =>
                        {
                            r.RelativeItem().Text(x => { x.Span("GSTIN   "); x.Span(m.CompanyGstin); });
                            r.RelativeItem().AlignCenter().Text(title).FontSize(13).Bold();
                            r.RelativeItem().AlignRight().Text(copyLabel).FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        h.Item().PaddingTop(2).AlignCenter().Text(m.CompanyName).FontSize(13).Bold();
                        // Blank or null parts are dropped before joining, so no stray commas
                        // appear. With address "12 Main Rd" and a blank city the line reads "12
                        // Main Rd"; if both are blank the result is empty and the line is skipped.
                        var addrLine = string.Join(", ",
                            new[] { m.CompanyAddress, m.CompanyCity }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        if (addrLine.Length > 0) h.Item().AlignCenter().Text(addrLine).FontSize(8.5f);
                        if (!string.IsNullOrWhiteSpace(m.CompanyPhone))
                            h.Item().AlignCenter().Text("Ph No:- " + m.CompanyPhone).FontSize(8);
                        // The cancelled banner only adds a red line under the company details; the
                        // rest of the document still prints in full.
                        if (m.IsCancelled)
                            h.Item().AlignCenter().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                        h.Item().PaddingTop(3).Row(r =>
                        {
                            // The party block gets two of the three relative shares and the
                            // number/date block gets one, so the party details take two thirds of
                            // the row.
                            r.RelativeItem(2).Column(c =>
                            {
                                c.Item().Text(purchase ? "Supplier Detail :-" : "Buyer (Bill to) :-")
                                    .FontSize(8.5f).SemiBold();
                                c.Item().Text(m.PartyName).FontSize(10).Bold();
                                var party = string.Join(", ",
                                    new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(x => !string.IsNullOrWhiteSpace(x)));
                                if (party.Length > 0) c.Item().Text(party).FontSize(8.5f);
                                // This check uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so
                                // a GSTIN made only of spaces still prints its label.
                                if (!string.IsNullOrEmpty(m.PartyGstin))
                                    c.Item().Text("GSTIN:- " + m.PartyGstin).FontSize(8.5f);
                            });
                            r.RelativeItem(1).AlignMiddle().Column(c =>
                            {
                                c.Item().Row(x =>
                                {
                                    // The fixed 96-point label width is the same for No, Date and
                                    // Against Bill No, so their values start at the same x
                                    // position.
                                    x.ConstantItem(96).Text("No:").Bold();
                                    x.RelativeItem().Text(m.DocNo);
                                });
                                c.Item().PaddingTop(3).Row(x =>
                                {
                                    x.ConstantItem(96).Text("Date:").Bold();
                                    x.RelativeItem().Text(m.DocDate);
                                });
                                // The Against Bill No row exists only when a linked document
                                // number is set; otherwise the block has two rows.
                                if (!string.IsNullOrEmpty(m.LinkedDocNo))
                                    c.Item().PaddingTop(3).Row(x =>
                                    {
                                        x.ConstantItem(96).Text("Against Bill No:").Bold();
                                        x.RelativeItem().Text(m.LinkedDocNo);
                                    });
                            });
                        });
                    });

                    (float w, string title, char align, Func<DocumentPrintModel.LineRow, string> val, string show)[] cols =
                    [
                        (10f, "Sn", 'C', l => l.Sn, ""),
                        (4.5f, "Code", 'R', l => l.ItemCode, ""),
                        (22f, "Huid", 'L', l => l.Huid, ""),
                        (28f, "Items Description", 'L', l => l.Description, ""),
                        (8f, "Hsn Code", 'C', l => l.Hsn, ""),
                        (12f, "Net Wt.", 'R', l => l.NetWeight, ""),
                        (11f, "Rate", 'R', l => l.Rate, ""),
                        (8f, "Gross", 'R', l => l.GrossWeight, ""),
                        (12f, "Amount", 'R', l => l.Amount, "")
                    ];

                    // Each grid column is its own vertical strip holding its header and every
                    // line's cell; the strips stay level only while every header and cell keeps
                    // to one line. MinHeight keeps the body tall even when there are few lines.
                    col.Item().BorderTop(1.2f).BorderColor(black).MinHeight(SignatureWidth).Row(body =>
                    {
                        // Each tuple's width is a relative weight among the grid columns. The
                        // weights add up to 115.5, so Amount at 12 gets about 10.4% of the width
                        // left after the 200-wide totals panel.
                        foreach (var c in cols)
                        {
                            body.RelativeItem(c.Item1).BorderRight(1).BorderColor(black).Column(strip =>
                            {
                                var head = strip.Item().BorderBottom(1).BorderColor(black)
                                    .PaddingVertical(3).PaddingHorizontal(3);
                                // 'R' right-aligns and 'C' centres; any other letter, such as 'L',
                                // keeps the default left alignment.
                                var h = c.align switch
                                {
                                    'R' => head.AlignRight(),
                                    'C' => head.AlignCenter(),
                                    _ => head
                                };
                                h.Text(c.Item2).ClampLines(1).FontSize(8).Bold();

                                // Every strip walks the same m.Lines in the same order, which
                                // keeps the cells of one line level with each other only while
                                // each value stays on a single line, so each cell is clamped to
                                // one line and longer text ends in an ellipsis.
                                foreach (var line in m.Lines)
                                {
                                    var cell = strip.Item().PaddingHorizontal(3).PaddingVertical(1);
                                    var t = c.align switch
                                    {
                                        'R' => cell.AlignRight(),
                                        'C' => cell.AlignCenter(),
                                        _ => cell
                                    };
                                    // The tuple's selector picks the field for this column, so
                                    // adding a column only needs a new tuple whose selector reads
                                    // a LineRow string.
                                    t.Text(c.val(line)).ClampLines(1).FontSize(8);
                                }
                            });
                        }

                        // This totals panel takes the same fixed 200 width as the Round Off and
                        // Net Amount blocks below, and the grid columns share the rest of the row.
                        body.ConstantItem(200).Padding(4).Column(tot =>
                        {
                            // The panel lists Goods Amount first, then any expenses, then Sub
                            // Total, then each tax. The right-hand values share the fixed LogoBox
                            // width so they line up.
                            tot.Item().Row(r =>
                            {
                                r.RelativeItem(1).Text("Goods Amount");
                                r.ConstantItem(LogoBox).AlignRight().Text(m.GoodsTotal).Bold();
                            });
                            // The Expenses heading prints only when at least one charge exists, so
                            // an empty charge list leaves no orphan heading.
                            if (m.Charges.Count > 0)
                            {
                                tot.Item().PaddingTop(3).Text("Expenses").Bold();
                                foreach (var ch in m.Charges)
                                    tot.Item().Row(x =>
                                    {
                                        x.RelativeItem(1).Text(ch.Label).FontSize(8.5f);
                                        x.ConstantItem(LogoBox).AlignRight().Text(ch.Amount);
                                    });
                            }
                            tot.Item().PaddingTop(5).Row(r =>
                            {
                                r.RelativeItem(1).Text("Sub Total").Bold();
                                r.ConstantItem(LogoBox).AlignRight().Text(m.GoodsExpCommTotal).Bold();
                            });
                            // Taxes have no count check; an empty list simply adds no rows after
                            // Sub Total.
                            foreach (var tx in m.Taxes)
                                tot.Item().Row(x =>
                                {
                                    x.RelativeItem(1).Text(tx.Label).FontSize(8.5f);
                                    x.ConstantItem(LogoBox).AlignRight().Text(tx.Amount);
                                });
                        });
                    });

                    // This footer reuses the widths in cols plus the same 200-wide tail, so its
                    // cells line up under the grid columns. Every show value in cols is empty, so
                    // as things stand the row prints blank.
                    col.Item().BorderTop(1.2f).BorderColor(black).PaddingVertical(2).Row(tr =>
                    {
                        foreach (var c in cols)
                        {
                            var cell = tr.RelativeItem(c.Item1).PaddingHorizontal(3);
                            if (c.show != "")
                            {
                                var t = c.align switch
                                {
                                    'R' => cell.AlignRight(),
                                    'C' => cell.AlignCenter(),
                                    _ => cell
                                };
                                t.Text(c.show).FontSize(8).Bold();
                            }
                        }
                        // The empty 200-wide tail mirrors the totals panel in the body row, so the
                        // relative cells get the same leftover width and sit under their grid
                        // columns.
                        tr.ConstantItem(200);
                    });

                    // Only these four codes get a label. Any other value, null included, falls to
                    // the discard and yields "".
                    var subLabel = m.SubType switch
                    {
                        "RETURN" => "Goods Return",
                        "SHORTAGE" => "Shortage",
                        "GAIN" => "Gain",
                        "GENERAL" => "General",
                        _ => ""
                    };
                    // The row prints when either part is present. For example, SubType "GAIN" with
                    // a blank RoundOff shows "Gain" on the left and an empty 200-wide right side.
                    if (subLabel != "" || !string.IsNullOrWhiteSpace(m.RoundOff))
                        col.Item().BorderTop(1).BorderColor(black).PaddingVertical(2).Row(r =>
                        {
                            r.RelativeItem(1).Text(subLabel).SemiBold();
                            r.ConstantItem(200).Row(x =>
                            {
                                if (!string.IsNullOrWhiteSpace(m.RoundOff))
                                {
                                    x.RelativeItem(1).AlignRight().Text("Round Off").Bold();
                                    x.ConstantItem(PpBookNoX)
                                        .PaddingRight(4).AlignRight().Text(m.RoundOff);
                                }
                            });
                        });

                    // The net amount sits in the same 200-wide tail as Round Off and uses the same
                    // PpBookNoX value width, so both figures right-align in one column.
                    col.Item().BorderTop(1).BorderColor(black).PaddingVertical(3).Row(r =>
                    {
                        r.RelativeItem(1).PaddingLeft(4).Text(t =>
                        {
                            t.Span("Rupees :- ").Bold();
                            t.Span(m.AmountInWords).Bold();
                        });
                        r.ConstantItem(200).Row(x =>
                        {
                            x.RelativeItem(1).AlignRight().Text("Net Amount").Bold();
                            x.ConstantItem(PpBookNoX)
                                .AlignRight().PaddingRight(4)
                                .Text("₹ " + m.GrandTotal).Bold();
                        });
                    });

                    // The 28-point top padding leaves blank space above both labels for a
                    // handwritten signature.
                    col.Item().BorderTop(1.2f).BorderColor(black).PaddingTop(28).PaddingHorizontal(6).PaddingBottom(6)
                        .Row(r =>
                        {
                            // A purchase asks for the seller's signature and anything else for the
                            // receiver's, with the company name always on the right.
                            r.RelativeItem(1).Text(purchase ? "Seller's Signature" : "Receiver's Signature");
                            r.RelativeItem(1).AlignRight().Text("For " + m.CompanyName);
                        });
                });
            });
        })).GeneratePdf();
    }
}
