/*
 * Draws a bill's heading and its FORM-J slip body with QuestPDF. The heading uses the shared
 * masthead, then adds either the recipient strips or the party and reference block, depending on
 * UseMandiHeaderFooter. In the slip, one list of column tuples drives the item grid, its footer
 * totals and the font sizing, so headings, cells and totals line up by the same relative shares. A
 * charges panel of share 3.4 sits to the right of both the grid and the totals row. StackIf prints
 * a labelled block only when it has something to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineZo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>
    /// Bill heading: the masthead with the bill title centred and the copy label on the right,
    /// the firm block below it, then the recipient strips or the party and reference block.
    /// </summary>
    private static void ComposeBillHead(ColumnDescriptor head, DocumentPrintModel m, string copyLabel)
    {
        Masthead(head, m, h =>
        {
            h.Item().Row(r =>
            {
                // This empty fixed-width item mirrors the copy label's item on the right, so the
                // title stays centred across the row.
                r.ConstantItem(SignatureWidth);
                r.RelativeItem().AlignCenter()
                    .Text(m.IsPurchaseDoc ? "Purchase Bill" : m.EffectiveBillTitle).Italic().FontSize(9);
                r.ConstantItem(SignatureWidth).AlignRight()
                    .Text(copyLabel).SemiBold().FontSize(8).FontColor(Colors.Grey.Darken2);
            });
            FirmBlock(h, m);
            h.Item().PaddingBottom(9);
        });
        // The early return means a mandi-style heading never also gets the party and reference
        // block.
        if (m.UseMandiHeaderFooter)
        {
            RecipientAndStrips(head, m);
            return;
        }
        PartyAndRefs(head, m);
    }

    /// <summary>
    /// FORM-J slip body: title, supplier and farmer block, the item columns with the amount
    /// stack beside them, the totals row, round-off, net amount in words and the signature row.
    /// </summary>
    private static void ComposeFormJSlip(ColumnDescriptor col, DocumentPrintModel m, Color black)
    {
        col.Item().PaddingHorizontal(6).PaddingVertical(4).Column(h =>
        {
            h.Item().AlignCenter().Text("FORM-J").Bold().FontSize(13).Underline();
            h.Item().AlignCenter().Text("See Rule 24(4)");

            h.Item().PaddingTop(3).Row(r =>
            {
                r.RelativeItem(2).Column(c =>
                {
                    // Blank parts are dropped before joining, so address "X" with a blank city
                    // gives "X" with no stray comma, and an all-blank address adds no line.
                    var paddr = string.Join(",", new[] { m.CompanyAddress, m.CompanyCity }
                            .Where(x => !string.IsNullOrWhiteSpace(x)));
                    var saddr = string.Join(",", new[] { m.PartyAddress, m.PartyCity, m.PartyState }
                            .Where(x => !string.IsNullOrWhiteSpace(x)));
                    var supplier = new List<string>();
                    if (paddr.Length > 0) { supplier.Add(paddr); }
                    var receiver = new List<string>();
                    if (saddr.Length > 0) { receiver.Add(saddr); }
                    // StackIf leaves out the whole supplier or farmer block when both the name and
                    // the address are empty.
                    StackIf(c, "Kaccha Aadhti :-", m.CompanyName,
                        supplier, 10f);
                    c.Item().PaddingTop(2);
                    StackIf(c, "Farmer's Name :-", m.PartyName,
                        receiver, 9f);
                });
                r.RelativeItem(1).AlignMiddle().Column(b =>
                {
                    b.Item().Row(row =>
                    {
                        row.ConstantItem(40).Text("No:").Bold();
                        row.RelativeItem().Text(m.DocNo);
                    });
                    b.Item().PaddingTop(4).Row(row =>
                    {
                        row.ConstantItem(40).Text("Date:").Bold();
                        row.RelativeItem().Text(m.DocDate);
                    });
                });
            });
        });

        // the gate-pass column only appears when a line carries one
        var hasGatePass = m.Lines.Any(r => !string.IsNullOrWhiteSpace(r.GatePassNo));
        // Each tuple holds the heading, relative share, alignment ('L', 'C' or 'R'), a selector
        // for the line value, and the footer text. An empty footer leaves that totals cell blank.
        // List order is the left-to-right column order.
        var cols = new List<(string Head, float Share, char Align, Func<DocumentPrintModel.LineRow, string> Val, string Foot)>
        {
            ("Commodity", hasGatePass ? 1.7f : 2f, 'L', r => r.Item, ""),
            ("Purchaser", hasGatePass ? 2.1f : 2.4f, 'L', r => r.Buyer, ""),
        };
        if (hasGatePass)
        {
            cols.Add(("GP.No.", 1.2f, 'L', r => r.GatePassNo, ""));
        }
        cols.Add(("Unit", 0.75f, 'C', r => r.Bags, m.TotalBags));
        cols.Add(("Pack", 0.75f, 'C', r => r.Pack, ""));
        cols.Add(("Extra", 0.8f, 'C', r => r.Extra, ""));
        cols.Add(("Quantity", 1.15f, 'R', r => r.Qty, m.TotalQty));
        cols.Add(("Rate", 1.1f, 'R', r => r.Rate, ""));
        cols.Add(("Amount", 1.4f, 'R', r => r.Amount, m.GoodsTotal));

        // The extra 3.4 matches the charges panel's RelativeItem(3.4f), so share / weight is a
        // column's fraction of the row width.
        var weight = cols.Sum(c => c.Share) + 3.4f;
        var gridW = PageSizes.A4.Width - 36f - 2.4f;
        // Takes the column's width, subtracts 7 points, divides by the character count, and treats
        // each character as 0.56 of the font size wide. The result is clamped to between 6 and
        // max. For example, Quantity without gate pass: weight 13.75, width about 557 × 1.15 /
        // 13.75 ≈ 46.6, minus 7 ≈ 39.6, divided by 8 characters and by 0.56 ≈ 8.8 pt.
        float FlexFont(string text, float share, float max) => Math.Clamp(
            (gridW * share / weight - 7f) / Math.Max(text.Length, 1) / 0.56f, 6f, max);

        col.Item().BorderTop(1.2f).BorderColor(black).MinHeight(SignatureWidth).Row(body =>
        {
            foreach (var c in cols)
            {
                var head = FlexFont(c.Head, c.Share, 9f);
                // With no lines the cell size stays at 9. Otherwise every cell in the column uses
                // the size that fits its longest value.
                var cell = m.Lines.Count == 0 ? 9f : FlexFont(
                    m.Lines.Select(c.Val).OrderByDescending(s => s.Length).First() ?? "", c.Share, 9f);
                body.RelativeItem(c.Share).BorderRight(1f).BorderColor(black).Column(cc =>
                {
                    var hd = cc.Item().BorderBottom(1f).BorderColor(black)
                        .PaddingVertical(3).PaddingHorizontal(3);
                    (c.Align == 'R' ? hd.AlignRight() : c.Align == 'C' ? hd.AlignCenter() : hd)
                        .Text(c.Head).Bold().FontSize(head);
                    foreach (var r in m.Lines)
                    {
                        var g = cc.Item().PaddingHorizontal(3).PaddingVertical(1);
                        (c.Align == 'R' ? g.AlignRight() : c.Align == 'C' ? g.AlignCenter() : g)
                            .Text(c.Val(r)).FontSize(cell);
                    }
                });
            }

            // Shows the goods value, then one row per charge, beside the item columns.
            body.RelativeItem(3.4f).Padding(4).Column(p =>
            {
                p.Item().Row(x =>
                {
                    x.RelativeItem().Text("Goods Value");
                    x.ConstantItem(56).AlignRight().Text(m.GoodsTotal);
                });
                foreach (var ch in m.Charges)
                {
                    p.Item().Row(x =>
                    {
                        x.RelativeItem().Text(ch.Label).FontSize(8.5f);
                        x.ConstantItem(56).AlignRight().Text(ch.Amount);
                    });
                }
            });
        });

        // column totals under the item grid
        col.Item().BorderTop(1.2f).BorderColor(black).PaddingVertical(2).Row(tr =>
        {
            // Uses the same columns and shares as the grid, so each total sits under its own
            // column. Empty footers still take their width as spacers.
            foreach (var c in cols)
            {
                var e = tr.RelativeItem(c.Share);
                if (c.Foot.Length != 0)
                {
                    (c.Align == 'R' ? e.AlignRight().PaddingRight(3) : c.Align == 'C' ? e.AlignCenter() : e)
                        .Text(c.Foot).Bold().FontSize(FlexFont(c.Foot, c.Share, 9f));
                }
            }
            // The combined total sits under the charges panel, in the same 3.4 share.
            tr.RelativeItem(3.4f).AlignRight().PaddingRight(4).Text(m.GoodsExpCommTotal).Bold();
        });

        // The round-off row is left out entirely when RoundOff is blank.
        if (!string.IsNullOrWhiteSpace(m.RoundOff))
        {
            col.Item().BorderTop(1f).BorderColor(black).PaddingVertical(2).Row(r =>
            {
                // The flexible item pushes the 200-point block to the right edge. PpBookNoX is
                // reused as the value width so Round Off lines up with Net Amount below.
                r.RelativeItem(1);
                r.ConstantItem(200).Row(x =>
                {
                    x.RelativeItem(1).AlignRight().Text("Round Off");
                    x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text(m.RoundOff);
                });
            });
        }

        col.Item().BorderTop(1f).BorderColor(black).PaddingVertical(3).Row(r =>
        {
            r.RelativeItem(1).PaddingLeft(4).Text(text =>
            {
                text.Span("Rupees :- ").Bold();
                text.Span(m.AmountInWords).Bold();
            });
            r.ConstantItem(200).Row(x =>
            {
                x.RelativeItem(1).AlignRight().Text("Net Amount").Bold();
                x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text(m.GrandTotal).Bold();
            });
        });

        // The 28-point top padding leaves blank space above the signatory line for a signature.
        col.Item().BorderTop(1.2f).BorderColor(black).PaddingTop(28).PaddingHorizontal(6).PaddingBottom(6)
            .Row(sig =>
            {
                sig.RelativeItem().AlignRight().Text("Authorised Signatory");
            });
    }

    /// <summary>A bold label line with its value, above the value lines it trails into.</summary>
    private static void StackIf(ColumnDescriptor col, string label, string? value,
        IList<string> lines, float fontSize)
    {
        // Nothing is drawn only when both the value and the lines are empty. If lines exist, the
        // label still prints even with a blank value.
        if (string.IsNullOrWhiteSpace(value) && lines.Count == 0)
        {
            return;
        }

        col.Item().Text(text =>
        {
            text.Span(label).Bold();
            if (!string.IsNullOrWhiteSpace(value)) { text.Span(value).Bold().FontSize(fontSize); }
        });
        foreach (var line in lines)
        {
            col.Item().PaddingTop(2).Text(line).FontSize(fontSize);
        }
    }
}
