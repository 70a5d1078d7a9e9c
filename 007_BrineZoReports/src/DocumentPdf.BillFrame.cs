/*
 * Lays out a bordered bill or challan page with QuestPDF and fills it from one DocumentPrintModel.
 * BillFramePage places caller-supplied column builders into the repeating header, the flowing
 * content and a footer, and side borders on all three join into one continuous frame. The other
 * helpers each append one bordered row or block to a ColumnDescriptor, so the caller chooses which
 * ones appear and in what order. Several of them end in a right rail 210 points wide, so their
 * totals line up one above another. Colors and the panel font size come from shared members of the
 * partial class.
 */
using System;
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>
    /// The header takes left, right and top borders and the content takes only left and right, so
    /// the sides join without a seam; the header and footer repeat on every page while the body
    /// flows between them. The tail builder is handed on to the footer untouched.
    /// </summary>
    private static void BillFramePage(
        PageDescriptor page,
        DocumentPrintModel m,
        Action<ColumnDescriptor> header,
        Action<ColumnDescriptor> body,
        Action<ColumnDescriptor, bool> tail)
    {
        page.Header()
            .BorderLeft(1.5f)
            .BorderRight(1.5f)
            .BorderTop(1.5f)
            .BorderColor(FrameColor)
            .Column(header);
        // ExtendVertical stretches the content to the footer, so the side borders reach the bottom
        // on short pages.
        page.Content()
            .ExtendVertical()
            .BorderLeft(1.5f)
            .BorderRight(1.5f)
            .BorderColor(FrameColor)
            .Column(body);
        BillFrameFooter(page, m, tail);
    }

    private static void BillFrameFooter(
        PageDescriptor page,
        DocumentPrintModel m,
        Action<ColumnDescriptor, bool> tail)
    {
        // Either challan flag switches the closing line from "Invoice" to the more general
        // "Document" wording.
        bool challan = m.IsDeliveryChallan || m.IsTransferChallan;
        page.Footer().Column(f =>
        {
            // The tail builder runs inside a dynamic component, which is built separately on each
            // page; its bool argument is supplied by BillTailOnLastPage.
            f.Item().Dynamic(new BillTailOnLastPage(tail));
            f.Item().PaddingTop(5).Column(note =>
            {
                // An empty Jurisdiction leaves out the whole line, so no bare "SUBJECT TO
                // JURISDICTION" is printed.
                if (m.Jurisdiction != "")
                {
                    note.Item().AlignCenter()
                        .Text("SUBJECT TO " + m.Jurisdiction.ToUpperInvariant() + " JURISDICTION")
                        .FontSize(8.5f);
                }

                note.Item().PaddingTop(3).AlignCenter()
                    .Text(challan
                        ? "This is a Computer Generated Document"
                        : "This is a Computer Generated Invoice")
                    .FontSize(8);
            });
        });
    }

    /// <summary>
    /// Writes the same jurisdiction and computer-generated lines as BillFrameFooter, but with no
    /// dynamic tail above them.
    /// </summary>
    private static void BillFooterNote(PageDescriptor page, DocumentPrintModel m)
    {
        bool challan = m.IsDeliveryChallan || m.IsTransferChallan;
        page.Footer().PaddingTop(5).Column(f =>
        {
            if (m.Jurisdiction != "")
            {
                f.Item().AlignCenter()
                    .Text("SUBJECT TO " + m.Jurisdiction.ToUpperInvariant() + " JURISDICTION")
                    .FontSize(8.5f);
            }

            f.Item().PaddingTop(3).AlignCenter()
                .Text(challan
                    ? "This is a Computer Generated Document"
                    : "This is a Computer Generated Invoice")
                .FontSize(8);
        });
    }

    /// <summary>
    /// Left block (2.3 of 4 relative parts, 57.5% of the width) holds the party and the right block
    /// (1.7 parts) holds a two-column grid of document references.
    /// </summary>
    private static void PartyAndRefs(ColumnDescriptor col, DocumentPrintModel m)
    {
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            r.RelativeItem(2.3f).Padding(6).Column(c =>
            {
                // If either structured address is present, PartyDetailBlocks draws the party
                // section; otherwise the flat party fields are used.
                if (m.BillTo != null || m.ShipTo != null)
                {
                    PartyDetailBlocks(c, m);
                }
                else
                {
                    c.Item().Text(m.IsPurchaseDoc ? "Supplier :-" : "Buyer (Bill to) :-")
                        .SemiBold().FontSize(9);
                    c.Item().Text(m.PartyName).Bold().Italic().FontSize(10);
                    if (m.PartyAddress != "")
                    {
                        c.Item().Text(m.PartyAddress).FontSize(9);
                    }

                    // State and state code share one text line; the code and its label are only
                    // added when the code is non-empty.
                    c.Item().Text(t =>
                    {
                        t.Span(m.PartyState).FontSize(9);
                        if (m.PartyStateCode != "")
                        {
                            t.Span("      State Code : ").SemiBold().FontSize(9);
                            t.Span(m.PartyStateCode).FontSize(9);
                        }
                    });

                    if (!string.IsNullOrEmpty(m.PartyGstin))
                    {
                        c.Item().Text("GSTIN:- " + m.PartyGstin).FontSize(9);
                    }

                    // The party-level place of supply wins and the document-level one is the
                    // fallback; when both are empty, the spacer and the field are both skipped.
                    string place = m.PartyDetailPlaceOfSupply != ""
                        ? m.PartyDetailPlaceOfSupply
                        : m.PlaceOfSupply;
                    if (place != "")
                    {
                        // An empty item with top padding acts as a 4-point spacer before the
                        // field.
                        c.Item().PaddingTop(4);
                        Field(c, "Place of Supply : ", place, 9);
                    }
                }
            });
            r.RelativeItem(1.7f).BorderLeft(1).BorderColor(RuleColor).Column(c =>
            {
                // PiNo may be null and is coalesced to empty before joining with the P.O. number
                // in one cell. The list order sets the grid: entries pair up left and right.
                List<(string L, string V)> refs =
                [
                    ("No", m.DocNo),
                    ("Date", m.DocDate),
                    ("Ref.No. / P.O.No.", Join(" / ", m.PiNo ?? "", m.PoNo)),
                    ("Due Date", m.DueDate),
                    ("Vehicle No.", m.VehicleNo),
                    ("G.R. No.", m.GrNo),
                    ("G.R. Date", m.GrDate),
                    ("Time", m.PrintTime),
                    ("e-Way Bill No.", m.EwayBillNo),
                    ("Deliver at", m.DeliveryAddress),
                ];
                // Steps two at a time, so the ten entries give five rows: (No, Date), (Ref/P.O.,
                // Due Date), (Vehicle, G.R. No.), (G.R. Date, Time), (e-Way, Deliver at).
                for (int i = 0; i < refs.Count; i += 2)
                {
                    bool hasRight = i + 1 < refs.Count;
                    c.Item().Row(cells =>
                    {
                        // Only the left cell gets a divider, which separates the two halves of the
                        // row.
                        RefCell(cells.RelativeItem(1f), refs[i].L, refs[i].V, divider: true);
                        if (hasRight)
                        {
                            RefCell(cells.RelativeItem(1f), refs[i + 1].L, refs[i + 1].V, divider: false);
                        }
                        else
                        {
                            // If the count were odd, the last row's right half is an empty cell
                            // that keeps the bottom rule running across the full width.
                            cells.RelativeItem(1f).BorderBottom(0.8f).BorderColor(LineColor);
                        }
                    });
                }
            });
        });
    }

    /// <summary>
    /// Builds a recipient card beside a large-type reference card, then a five-cell vehicle strip,
    /// then an e-Way/IRN strip only when either value is present.
    /// </summary>
    private static void RecipientAndStrips(ColumnDescriptor col, DocumentPrintModel m)
    {
        // Recipient + reference card.
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            r.RelativeItem(2f).Padding(6).Column(c =>
            {
                c.Item().Text(m.IsPurchaseDoc ? "Seller Detail :-" : "Buyer (Bill to) :-").SemiBold()
                    .FontSize(9);
                c.Item().Text(m.PartyName).Bold().Italic().FontSize(10);
                if (m.PartyAddress != "")
                {
                    c.Item().Text(m.PartyAddress).FontSize(9);
                }

                c.Item().Text(t =>
                {
                    t.Span(m.PartyState).FontSize(9);
                    if (m.PartyStateCode != "")
                    {
                        t.Span("      State Code : ").SemiBold().FontSize(9);
                        t.Span(m.PartyStateCode).FontSize(9);
                    }
                });
                if (!string.IsNullOrEmpty(m.PartyGstin))
                {
                    c.Item().Text("GSTIN:- " + m.PartyGstin).FontSize(9);
                }

                string place = m.PartyDetailPlaceOfSupply != ""
                    ? m.PartyDetailPlaceOfSupply
                    : m.PlaceOfSupply;
                // One shared spacer is added when either the place of supply or the delivery
                // address will print, so the gap appears once above both.
                bool hasMeta = place != "" || m.DeliveryAddress != "";
                if (hasMeta)
                {
                    c.Item().PaddingTop(4);
                }

                if (place != "")
                {
                    Field(c, "Place of Supply : ", place, 9);
                }

                if (m.DeliveryAddress != "")
                {
                    Field(c, "Delivery Address : ", m.DeliveryAddress, 9);
                }
            });
            // Relative widths 2 to 1.5 give the recipient card 4/7 of the row and the reference
            // card 3/7.
            r.RelativeItem(1.5f).BorderLeft(1).BorderColor(RuleColor).Padding(8)
                .Column(c =>
                {
                    BigField(c, "No", m.DocNo);
                    // The Ref No line needs a PiNo that is neither null nor empty; the Due Date
                    // line only skips an empty string.
                    if (!string.IsNullOrEmpty(m.PiNo))
                    {
                        BigField(c, "Ref No", m.PiNo);
                    }

                    BigField(c, "Date", m.DocDate);
                    if (m.DueDate != "")
                    {
                        BigField(c, "Due Date", m.DueDate);
                    }
                });
        });

        // Vehicle / GR strip.
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            // Local helper that captures the row: each call adds an equal-width cell, and every
            // cell except the last gets a right divider so nothing doubles the frame edge.
            void Cell(string l, string v, bool last)
            {
                var c = r.RelativeItem(1f);
                if (!last)
                {
                    c = c.BorderRight(0.8f).BorderColor(LineColor);
                }

                c.Padding(4).Column(cc => Field(cc, l, v, 8f));
            }

            Cell("Vehicle No.: ", m.VehicleNo, false);
            Cell("G.R.: ", m.GrNo, false);
            Cell("G.R. Date : ", m.GrDate, false);
            Cell("Time: ", m.PrintTime, false);
            Cell("P.O.No. ", m.PoNo, true);
        });
        // The strip appears when either value is set, and both cells are drawn even if one of them
        // is empty.
        if (m.EwayBillNo != "" || m.Irn != "")
        {
            col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
            {
                void Cell(string l, string v, bool last)
                {
                    var c = r.RelativeItem(1f);
                    if (!last)
                    {
                        c = c.BorderRight(0.8f).BorderColor(LineColor);
                    }

                    c.Padding(4).Column(cc => Field(cc, l, v, 8f));
                }

                Cell("e-Way Bill No.: ", m.EwayBillNo, false);
                Cell("e-Invoice IRN: ", m.Irn, true);
            });
        }
    }


    private static void AvgRateAndFreight(ColumnDescriptor col, DocumentPrintModel m)
    {
        // Average rate / freight settlement strip.
        if (!m.ShowAvgRate && !m.ShowFreightDetail)
        {
            return;
        }
        col.Item().BorderTop(1).BorderColor(RuleColor).PaddingHorizontal(6).PaddingVertical(4)
            .Row(r =>
            {
                if (m.ShowAvgRate)
                {
                    r.ConstantItem(170).Column(cc =>
                    {
                        cc.Item().Text("Average Rate").SemiBold().FontSize(9);
                        PanelRow(cc, "Without Exp.", m.AvgWithoutExp);
                        PanelRow(cc, "With Exp.", m.AvgWithExp);
                    });
                }
                else
                {
                    // An empty 170-point placeholder keeps the freight panel in the same place
                    // when the average rate is hidden.
                    r.ConstantItem(170);
                }

                r.ConstantItem(20);
                if (m.ShowFreightDetail)
                {
                    r.ConstantItem(170).Column(cc =>
                    {
                        PanelRow(cc, "Total Freight", m.FreightTotal, bold: true);
                        PanelRow(cc, "Advance Paid", m.FreightAdvance);
                        PanelRow(cc, "Net Balance", m.FreightNetBalance, bold: true);
                    });
                }

                // The fixed parts take 170 + 20 + 170 = 360 points, and this relative item soaks
                // up the rest so the panels stay left-aligned.
                r.RelativeItem(1f);
            });
    }

    private static void WordsAndNetAmount(ColumnDescriptor col, DocumentPrintModel m)
    {
        // Amount in words / Net Amount row.
        col.Item().BorderTop(1).BorderColor(RuleColor).PaddingHorizontal(6).PaddingVertical(4)
            .Row(r =>
            {
                r.RelativeItem(1f).Text(t =>
                {
                    t.Span("Rupees :- ").SemiBold().FontSize(8);
                    t.Span(m.AmountInWords).Italic().FontSize(8);
                });
                // Fixed 210-point rail that lines up with the rails in TaxRows and WordsAndTotals;
                // the amount gets 110 points and the label takes what remains.
                r.ConstantItem(210).Row(x =>
                {
                    x.RelativeItem(1f).AlignRight().PaddingRight(8).Text("Net Amount").Bold()
                        .FontSize(11);
                    x.ConstantItem(110).AlignRight().Text("₹ " + m.GrandTotal).Bold().FontSize(12);
                });
            });
    }

    private static void TaxRows(ColumnDescriptor col, DocumentPrintModel m)
    {
        // Taxable value + tax rows on the right rail.
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            // An empty relative item pushes the 210-point tax rail against the right edge.
            r.RelativeItem(1f);
            r.ConstantItem(210).BorderLeft(1).BorderColor(LineColor).PaddingHorizontal(6)
                .PaddingVertical(5).Column(c =>
                {
                    // Row order is taxable value, then each charge, then each tax, then round-off
                    // only when it is non-empty.
                    PanelRow(c, "Taxable Value", m.GoodsTotal, true, false, TaxPanelFontSize);
                    foreach (var x in m.Charges)
                    {
                        PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
                    }

                    foreach (var x in m.Taxes)
                    {
                        PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
                    }

                    if (m.RoundOff != "")
                    {
                        PanelRow(c, "Round Off", m.RoundOff, false, false, TaxPanelFontSize);
                    }
                });
        });
    }

    private static void WordsAndTotals(ColumnDescriptor col, DocumentPrintModel m, bool itemise)
    {
        // Amount-in-words row, plus a right rail holding the charges/taxes stack (only
        // when itemise is true) and the grand total.
        col.Item().ShowEntire().BorderTop(1)
            .BorderColor(RuleColor).Row(r =>
            {
                r.RelativeItem(1f).PaddingHorizontal(6).PaddingVertical(5).Column(c =>
                    c.Item().Text(t =>
                    {
                        t.Span("Rupees :- ").SemiBold().FontSize(8);
                        t.Span(m.AmountInWords).Italic().FontSize(8);
                    }));
                r.ConstantItem(210).BorderLeft(1).BorderColor(LineColor)
                    .PaddingHorizontal(6).PaddingVertical(5).Column(c =>
                    {
                        // When itemise is false, only the Net Amount line is drawn and the
                        // separator rule is left out.
                        if (itemise)
                        {
                            PanelRow(c, "Taxable Value", m.GoodsTotal, true, false, TaxPanelFontSize);
                            foreach (var x in m.Charges)
                            {
                                PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
                            }

                            foreach (var x in m.Taxes)
                            {
                                PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
                            }

                            if (m.RoundOff != "")
                            {
                                PanelRow(c, "Round Off", m.RoundOff, false, false, TaxPanelFontSize);
                            }

                            c.Item().PaddingVertical(2).LineHorizontal(0.6f)
                                .LineColor(LineColor);
                        }

                        c.Item().Row(x =>
                        {
                            x.RelativeItem(1f).Text("Net Amount").Bold().FontSize(10.5f);
                            // The total sits in an 84-point column; the label's relative item
                            // takes the rest of the rail's inner width.
                            x.ConstantItem(84).AlignRight().Text("₹ " + m.GrandTotal).Bold()
                                .FontSize(11);
                        });
                    });
            });
    }

    /// <summary>Goods value, charges, taxes, round-off and the net amount, one row each.</summary>
    private static void TotalsSummary(IContainer container, DocumentPrintModel m)
    {
        // Takes a bare IContainer instead of a column, so the caller decides where the summary
        // sits and which borders it has.
        container.PaddingHorizontal(6).PaddingVertical(4).Column(c =>
        {
            PanelRow(c, "Taxable Value", m.GoodsTotal, true, false, TaxPanelFontSize);
            foreach (var x in m.Charges) PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
            foreach (var x in m.Taxes) PanelRow(c, x.Label, x.Amount, false, false, TaxPanelFontSize);
            if (m.RoundOff != "") PanelRow(c, "Round Off", m.RoundOff, false, false, TaxPanelFontSize);
            // The net amount row uses a font one point larger than the other panel rows, and its
            // boolean flags differ from the Taxable Value row.
            PanelRow(c, "Net Amount", m.GrandTotal, false, true, TaxPanelFontSize + 1);
        });
    }

    /// <summary>The bank details and terms under the totals.</summary>
    private static void TotalsTailRight(ColumnDescriptor c, DocumentPrintModel m)
    {
        // Each bank pair becomes one line formatted as "label : value" with a semibold label; an
        // empty BankLines prints nothing.
        foreach (var (label, value) in m.BankLines)
            c.Item().Text(t => { t.Span(label + " : ").SemiBold().FontSize(8); t.Span(value).FontSize(8); });
        // Terms are skipped when empty, and otherwise follow the bank lines after a 3-point gap in
        // smaller type.
        if (m.Terms != "") c.Item().PaddingTop(3).Text(m.Terms).FontSize(7.5f);
    }
}
