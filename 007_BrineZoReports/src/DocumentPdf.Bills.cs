/*
 * Lays out bill pages for the PDF renderer with QuestPDF. There are three page layouts: a general
 * bill with a side panel of expenses and tax, a GST sale bill whose item columns follow the
 * model's flags, and a multi-rate tax bill whose tax columns follow the data. Each layout hands
 * BillFramePage a header builder, a body builder and a footer builder. The headers go through
 * Masthead, which stacks the letterhead and lays any logo over it, and then a party block. The
 * footer builder receives a ghost flag, and BillFoot uses it to leave out the signature image
 * while keeping its space. All text and figures are read from a DocumentPrintModel, and most
 * optional text is skipped when it equals the empty string.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>
/// PDF rendering of sale, purchase and challan documents via QuestPDF.
/// </summary>
public static partial class DocumentPdf
{
    /// <summary>
    /// Shared page frame: each bill layout supplies the masthead, party boxes, repeating-header
    /// content and the footer body.
    /// </summary>
    private static void BillContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        // The three lambdas passed here are the header, the body and the footer, in that order;
        // only the footer lambda also receives the ghost flag.
        BillFramePage(page, m,
            head =>
            {
                Masthead(head, m, h =>
                {
                    // Title bar (italic) + copy label at the right edge, over the centre firm block.
                    h.Item().Row(r =>
                    {
                        // The empty first item balances the copy label in the third item, so the
                        // title in the middle third stays centred on the page.
                        r.RelativeItem();
                        // The title is chosen in order: transfer challan first, then delivery
                        // challan, then purchase, and EffectiveBillTitle only when none of these
                        // flags is set. For example, a document flagged as both delivery challan
                        // and purchase reads "Delivery Challan".
                        r.RelativeItem().AlignCenter().Text(m.IsTransferChallan ? "Transfer Challan"
                                : m.IsDeliveryChallan ? "Delivery Challan"
                                : m.IsPurchaseDoc ? "Purchase Bill"
                                : m.EffectiveBillTitle)
                            .Italic().FontSize(9);
                        r.RelativeItem().AlignRight().Text(copyLabel)
                            .SemiBold().FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                    FirmBlock(h, m);

                    // This empty item only adds 9 points of space under the letterhead, before the
                    // party section.
                    h.Item().PaddingBottom(9);
                });
                // The same UseGstHeaderFooter flag also chooses the words-and-totals block in the
                // footer, so header and footer switch styles together.
                if (m.UseGstHeaderFooter)
                {
                    PartyAndRefs(head, m);
                }
                else
                {
                    RecipientAndStrips(head, m);
                }
            },
            col =>
            {
                // Fill-to-footer: the goods column stretches, and an elastic row of column rules
                // carries the table's verticals down to the footer.
                col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                {
                    // The goods side takes 3 relative units against the fixed panel, and
                    // ExtendVertical lets it grow down to the footer.
                    r.RelativeItem(3).ExtendVertical().Column(c =>
                    {
                        c.Item().Element(x => GoodsTable(x, m));
                        // This elastic row gives one cell per GoodsColumns entry, with the same
                        // relative weights as the table columns, so its vertical lines line up
                        // with the table's column borders and carry them down to the footer.
                        c.Item().ExtendVertical().Row(g =>
                        {
                            for (var i = 0; i < GoodsColumns.Length; i++)
                            {
                                var cell = g.RelativeItem(GoodsColumns[i]);
                                // The last goods column gets no rule, because the panel's left
                                // border already draws that edge.
                                if (i < GoodsColumns.Length - 1)
                                {
                                    cell.AlignRight().LineVertical(0.8f).LineColor(LineColor);
                                }
                            }
                        });
                    });
                    // The fixed 160-point panel lists the money breakdown from goods amount down
                    // to invoice total. Every figure is a value already on the model; the panel
                    // does no arithmetic itself.
                    r.ConstantItem(160).BorderLeft(1).BorderColor(LineColor)
                        .Padding(5).Column(c =>
                    {
                        // Expenses + Commission folded in.
                        PanelRow(c, "Goods Amount", m.GoodsTotal, true);
                        // The Expenses heading, its rows and its total appear only when there is
                        // at least one charge. With none, the panel goes straight from goods
                        // amount to commission.
                        if (m.Charges.Count > 0)
                        {
                            c.Item().PaddingTop(3).Text("Expenses").SemiBold().FontSize(8);
                            foreach (var ch in m.Charges)
                            {
                                PanelRow(c, ch.Label, ch.Amount);
                            }
                            c.Item().PaddingVertical(1.5f).LineHorizontal(0.6f).LineColor(LineColor);
                            PanelRow(c, "Total Expenses", m.ChargesTotal, false, true);
                            c.Item().PaddingVertical(1.5f).LineHorizontal(0.6f).LineColor(LineColor);
                        }
                        // Commission is passed as preformatted text, and an empty string hides its
                        // row.
                        if (m.Commission != "")
                        {
                            PanelRow(c, "Commission", m.Commission, false, true);
                        }
                        c.Item().PaddingVertical(2f).LineHorizontal(0.6f).LineColor(LineColor);
                        PanelRow(c, "Total", m.GoodsExpCommTotal, false, true);
                        // The GST heading and its rows print only when Taxes has entries; the
                        // invoice total follows either way.
                        if (m.Taxes.Count > 0)
                        {
                            c.Item().PaddingTop(3).Text("GST").SemiBold().FontSize(8);
                            foreach (var tx in m.Taxes)
                            {
                                PanelRow(c, tx.Label, tx.Amount);
                            }
                        }
                        c.Item().PaddingVertical(2f).LineHorizontal(0.6f).LineColor(LineColor);
                        PanelRow(c, "Invoice Total", m.InvoiceExact, false, true);
                    });
                });
            },
            (col, ghost) =>
            {
                // The footer stacks a totals row under a heavy rule, then the words or net amount,
                // then average rate and freight, and finally the common bill foot.
                col.Item().BorderTop(1).BorderColor(RuleColor).Row(r => { TotalsRow(r, m); });
                if (m.UseGstHeaderFooter)
                {
                    WordsAndTotals(col, m, true);
                }
                else
                {
                    WordsAndNetAmount(col, m);
                }

                AvgRateAndFreight(col, m);
                // ghost is passed through so BillFoot can omit the signature image while keeping
                // its band.
                col.Item().Column(c => { BillFoot(c, m, ghost); });
            });
    }

    /// <summary>
    /// GST sale layout: the item columns follow the document's flags (unit, pack, rate
    /// including tax, discount), with Amount always last.
    /// </summary>
    private static void GstSaleBillContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        // Each tuple holds a relative width, a header caption, a right-alignment flag and a
        // selector that reads the cell text from a line row. The order of this list is the column
        // order.
        var cols = new List<(float w, string head, bool right, Func<DocumentPrintModel.LineRow, string> val)>
        {
            (4f, "Description of Goods", false, l => l.Item),
            (1.0f, "HSN/SAC", false, l => l.Hsn),
            (0.8f, "GST%", true, l => l.Gst),
        };
        // Optional columns slot in at fixed positions. For example, with Unit and Disc set and
        // Pack and Rate (Inc. Tax) off, the columns are Description, HSN/SAC, GST%, Unit, Qty,
        // Rate, Per, Disc% and Amount, nine in all.
        if (m.ShowUnitCol)
        {
            cols.Add((0.8f, "Unit", true, l => l.Bags));
        }
        if (m.ShowPackCol)
        {
            cols.Add((0.8f, "Pack", true, l => l.Pack));
        }
        cols.Add((1.0f, "Qty", true, l => l.Qty));
        if (m.ShowRateIncTaxCol)
        {
            cols.Add((1.2f, "Rate (Inc. Tax)", true, l => l.RateIncTax));
        }
        cols.Add((1.1f, "Rate", true, l => l.Rate));
        cols.Add((0.7f, "Per", false, l => l.Unit));
        if (m.ShowDiscCol)
        {
            cols.Add((0.7f, "Disc%", true, l => l.DiscPct));
        }
        cols.Add((1.5f, "Amount", true, l => l.Amount));

        // Each line row below emits exactly nCols cells. That keeps every goods line on one table
        // row of the column definitions.
        var nCols = cols.Count;
        var amountCol = nCols - 1;

        BillFramePage(page, m,
            head =>
            {
                Masthead(head, m, h =>
                {
                    // The copy label line is added only when the label is non-empty, so an empty
                    // label takes no vertical space.
                    if (copyLabel != "")
                        h.Item().AlignRight().Text(copyLabel).SemiBold().FontSize(8).FontColor(Colors.Grey.Darken2);
                    h.Item().PaddingTop(6).AlignCenter().Text(m.CompanyName).Bold().FontSize(17);
                    // The address line appears only when at least one of address, city, district
                    // or state is non-empty; a pincode on its own does not bring it out.
                    if (!string.IsNullOrEmpty(m.CompanyAddress) || !string.IsNullOrEmpty(m.CompanyCity)
                        || !string.IsNullOrEmpty(m.CompanyDistrict) || !string.IsNullOrEmpty(m.CompanyState))
                    {
                        // With a pincode, city and pincode are joined by " - " into a single
                        // address part. Without one, the city alone fills that slot.
                        var pin = m.CompanyPincode != ""
                            ? $"{Join(" - ", m.CompanyCity, m.CompanyPincode)}"
                            : m.CompanyCity;
                        var addr = Join(", ", m.CompanyAddress, pin, m.CompanyDistrict, m.CompanyState);
                        h.Item().PaddingTop(3).PaddingHorizontal(80).AlignCenter().Text(addr).FontSize(9);
                    }
                    // A label prefix is added only when its value exists. Missing entries reach
                    // Join as empty strings.
                    var contact = Join("   ",
                        m.CompanyPhone != "" ? "Ph No:- " + m.CompanyPhone : "",
                        m.CompanyEmail != "" ? "Email:- " + m.CompanyEmail : "");
                    if (contact != "")
                    {
                        h.Item().PaddingTop(3).AlignCenter().Text(contact).FontSize(8);
                    }
                    var regs = Join("   ",
                        m.CompanyGstin != "" ? "GSTIN:- " + m.CompanyGstin : "",
                        m.CompanyPan != "" ? "PAN:- " + m.CompanyPan : "");
                    if (regs != "")
                    {
                        h.Item().PaddingTop(2).AlignCenter().Text(regs).SemiBold().FontSize(8.5f);
                    }
                    if (m.IsCancelled)
                    {
                        h.Item().PaddingTop(2).AlignCenter()
                            .Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                    }
                });
                // The header ends with the same party and reference block that the GST variant of
                // the general layout uses.
                PartyAndRefs(head, m);
            },
            col =>
            {
                // The goods table takes its columns from cols; the description cell is GoodsTable's.
                col.Item().Table(table =>
                {
                    // Widths, header captions and row cells all come from cols, so adding a column
                    // to that list updates all three together.
                    table.ColumnsDefinition(cd => { foreach (var c in cols) cd.RelativeColumn(c.w); });
                    table.Header(h =>
                    {
                        foreach (var c in cols)
                        {
                            // Header cells carry a full 0.8-point border, while body cells draw
                            // only their right and bottom edges.
                            var cell = h.Cell().BorderColor(LineColor).Border(0.8f).PaddingVertical(4).PaddingHorizontal(2);
                            (c.right ? cell.AlignRight() : cell).Text(c.head).FontSize(7.5f).SemiBold();
                        }
                    });
                    foreach (var line in m.Lines)
                    {
                        for (int i = 0; i < nCols; i++)
                        {
                            var cell = table.Cell().BorderRight(0.8f).BorderBottom(0.8f).BorderColor(LineColor).PaddingVertical(4).PaddingHorizontal(2);
                            // Column 0 is built by DescriptionCell, so the Item selector in the
                            // first tuple is never used for body rows.
                            if (i > 0)
                            {
                                (cols[i].right ? cell.AlignRight() : cell).Text(cols[i].val(line)).FontSize(9);
                            }
                            else
                            {
                                cell.Column(c => DescriptionCell(c, m, line));
                            }
                        }
                    }
                });

                // Under the table, the left side shows a labelled tail text. A fixed 250-point
                // right column holds the totals summary above a box that stretches to the footer.
                col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                {
                    r.RelativeItem().Padding(6).Column(c =>
                    {
                        c.Item().Text(m.TotalsTailLeftLabel).Underline().SemiBold().FontSize(8);
                        c.Item().PaddingTop(3).Text(m.TotalsTailLeftValue).FontSize(8);
                    });
                    r.ConstantItem(250).BorderLeft(1).BorderColor(RuleColor).Column(c =>
                    {
                        c.Item().BorderTop(1).BorderColor(RuleColor)
                            .Element(x => TotalsSummary(x, m));
                        // The right-hand tail box stretches to the footer.
                        c.Item().ExtendVertical().BorderTop(1).BorderColor(RuleColor)
                            .Padding(6).Column(b => TotalsTailRight(b, m));
                    });
                });
            },
            (col, ghost) =>
            {
                // This footer draws only the signature row; it does not call BillFoot, so no
                // declaration or bank details print and ghost goes unused. The 250-point right
                // cell matches the body's right column, so the borders align.
                col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
                {
                    r.RelativeItem().Padding(6).AlignBottom().Text("Customer's Seal and Signature")
                        .FontSize(7.5f);
                    r.ConstantItem(250).BorderLeft(1).BorderColor(RuleColor).Padding(6).AlignBottom()
                        .Column(c =>
                        {
                            c.Item().AlignRight().Text("for " + m.CompanyName).SemiBold().FontSize(8.5f);
                            // A fixed 36-point gap is left for a handwritten signature.
                            c.Item().Height(36);
                            c.Item().AlignRight().Text("Authorised Signatory").FontSize(7.5f);
                        });
                });
            });
    }

    /// <summary>Buyer and optional consignee blocks, then the place of supply.</summary>
    private static void PartyDetailBlocks(ColumnDescriptor col, DocumentPrintModel m)
    {
        // The consignee block is added only when ShipTo is not null, set off by a thin rule above
        // it.
        col.Item().Element(c => PartyBlockFrom(c, "Buyer (Bill to)", m.BillTo));
        if (m.ShipTo != null)
        {
            col.Item().PaddingTop(4).BorderTop(0.6f).BorderColor(LineColor).PaddingTop(4)
                .Element(c => PartyBlockFrom(c, "Consignee (Ship to)", m.ShipTo));
        }

        // PartyDetailPlaceOfSupply takes precedence and PlaceOfSupply is the fallback; when both
        // are empty, no place-of-supply line prints.
        var pos = m.PartyDetailPlaceOfSupply != "" ? m.PartyDetailPlaceOfSupply : m.PlaceOfSupply;
        if (pos != "")
        {
            col.Item().PaddingTop(4).BorderTop(0.6f).BorderColor(LineColor).PaddingTop(3).Text(t =>
            {
                t.Span("Place of Supply : ").SemiBold().FontSize(9);
                t.Span(pos).Bold().FontSize(9);
            });
        }
    }

    /// <summary>Centred firm letterhead: the big company name, then the address, contact and
    /// registration lines, and a red cancelled marker when the voucher is cancelled.</summary>
    private static void FirmBlock(ColumnDescriptor head, DocumentPrintModel m)
    {
        // This prints the same letterhead text as the GST sale masthead, but here the address line
        // shows whenever the joined address string is non-empty, not by testing the parts one by
        // one.
        head.Item().PaddingTop(6).AlignCenter().Text(m.CompanyName).Bold().FontSize(17);
        var pin = m.CompanyPincode != ""
            ? Join(" - ", m.CompanyCity, m.CompanyPincode)
            : m.CompanyCity;
        var addr = Join(", ", m.CompanyAddress, pin, m.CompanyDistrict, m.CompanyState);
        if (addr != "")
        {
            head.Item().PaddingTop(3).PaddingHorizontal(80).AlignCenter().Text(addr).FontSize(9);
        }

        var contact = Join("   ",
            m.CompanyPhone != "" ? "Ph No:- " + m.CompanyPhone : "",
            m.CompanyEmail != "" ? "Email:- " + m.CompanyEmail : "");
        if (contact != "")
        {
            head.Item().PaddingTop(3).AlignCenter().Text(contact).FontSize(8);
        }

        var regs = Join("   ",
            m.CompanyGstin != "" ? "GSTIN:- " + m.CompanyGstin : "",
            m.CompanyPan != "" ? "PAN:- " + m.CompanyPan : "");
        if (regs != "")
        {
            head.Item().PaddingTop(2).AlignCenter().Text(regs).SemiBold().FontSize(8.5f);
        }

        if (m.IsCancelled)
        {
            head.Item().PaddingTop(2).AlignCenter()
                .Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
        }
    }

    /// <summary>Shared masthead: the body column, with the firm logo (if any) overlaid at the
    /// top left in a fixed square box.</summary>
    private static void Masthead(ColumnDescriptor col, DocumentPrintModel m, Action<ColumnDescriptor> body)
    {
        // Layers let the logo sit over the body without taking layout space. The body column is
        // the primary layer, so it alone decides the masthead's height.
        col.Item().PaddingHorizontal(6).PaddingTop(9).Layers(layers =>
        {
            layers.PrimaryLayer().Column(body);
            var logo = m.LogoBytes;
            // The pattern needs a non-null array with at least one byte, so a null or empty array
            // means no logo.
            if (logo is { Length: > 0 })
            {
                // The logo is fitted inside a LogoBox-sized square at the top left.
                layers.Layer().AlignTop().AlignLeft().Width(LogoBox).Height(LogoBox).Image(logo).FitArea();
            }
        });
    }

    /// <summary>
    /// Multi-rate tax template: the tax columns follow the data — an IGST pair when
    /// inter-state tax outweighs CGST + SGST, otherwise CGST and SGST pairs.
    /// </summary>
    private static void MultitaxBillContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        // Intra-state (CGST/SGST) vs inter-state (IGST): majority of the total tax
        // decides the column layout.
        decimal cg = 0, sg = 0, ig = 0;
        // Dec parses the line's tax text. The totals only decide the column layout and are never
        // printed.
        foreach (var l in m.Lines)
        {
            cg += Dec(l.CgstAmt); sg += Dec(l.SgstAmt); ig += Dec(l.IgstAmt);
        }
        // Additional costs carry their own tax amounts, so they count towards the same split.
        foreach (var ch in m.Charges)
        {
            cg += Dec(ch.CgstAmt); sg += Dec(ch.SgstAmt); ig += Dec(ch.IgstAmt);
        }
        // The comparison is strict. For example, CGST 90 and SGST 90 against IGST 200 chooses
        // IGST, since 200 > 180; IGST of exactly 180 keeps the CGST and SGST columns.
        var useIgst = ig > cg + sg;
        // Six leading widths are shared by both layouts. Then come two IGST widths or four
        // CGST/SGST widths, then one final width: 9 columns for IGST and 11 otherwise.
        var w = new List<float> { 1f, 2.0f, 0.8f, 1f, 1f, 1.4f };
        if (useIgst) { w.Add(1f); w.Add(1.6f); } else { w.Add(1f); w.Add(1.5f); w.Add(1f); w.Add(1.5f); }
        w.Add(1.5f);

        var nCols = w.Count;
        // Only the purchase flag overrides the model's title here; this layout has no challan
        // titles.
        var title = m.IsPurchaseDoc ? "Purchase Bill" : m.EffectiveBillTitle;
        BillFramePage(page, m,
            head => Masthead(head, m, h =>
            {
                h.Item().PaddingTop(2).AlignCenter().Text(m.CompanyName).Bold().FontSize(14);
                // The title and the number/date row go into the outer head column, while the
                // company name and the cancelled marker go into the masthead's body column.
                head.Item().AlignCenter().Text(title).Underline().Bold().FontSize(14);
                head.Item().PaddingTop(2).Row(r =>
                {
                    // When there is no document number, only the date prints.
                    r.RelativeItem().AlignLeft().Text(m.DocNo == ""
                        ? $"DATE:{m.DocDate}"
                        : $"INV No:{m.DocNo}        DATE:{m.DocDate}")
                        .SemiBold().FontSize(9);
                    r.RelativeItem().AlignRight().Text(copyLabel)
                        .SemiBold().FontSize(8);
                });
                // The buyer (or supplier) with address and GSTIN, as on the GST bill.
                PartyAndRefs(head, m);
                if (m.IsCancelled)
                {
                    h.Item().PaddingTop(2).AlignCenter()
                        .Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                }
            }),
            col =>
            {
                // Here GoodsTable receives the column count and callbacks indexed by column; the
                // caption is picked by matching that column's width in w.
                col.Item().Element(c => GoodsTable(c, m, nCols,
                    cw => w[cw] switch
                    {
                        >= 3 => "Description of Goods and Packing",
                        2.0f => "HSN/SAC Code",
                        >= 1.3f => "          Taxable           ",
                        _ => "CGST+SGST",
                    },
                    isRight: cw => cw != 1,
                    headTexts: cw => (!m.IsPurchaseDoc || cw == 0) ? null
                        : (cw == 2 ? ["Quantity"] : ["Packing", "Ltr/KG/Mtr/SFt."])));
                // The same useIgst decision is passed on, so the lines table uses the same tax
                // layout as the header row.
                col.Item().Element(c => Multitax(c, m, useIgst));
            },
            (col, ghost) =>
            {
                col.Item().Column(c => { BillFoot(c, m, ghost); });
            });
    }

    /// <summary>
    /// The column headings of a goods table, one a column: a caption, or the lines given for it,
    /// right-aligned where asked.
    /// </summary>
    private static void GoodsTable(IContainer container, DocumentPrintModel m, int columns, Func<int, string> caption,
        Func<int, bool> isRight, Func<int, string[]?> headTexts)
    {
        // The headings use equal-weight relative items, so each takes the same width whatever the
        // widths in w are.
        container.BorderBottom(0.8f).BorderColor(LineColor).Row(r =>
        {
            for (int cw = 0; cw < columns; cw++)
            {
                var cell = r.RelativeItem().PaddingVertical(2).PaddingHorizontal(3);
                if (isRight(cw)) cell = cell.AlignRight();
                // Given lines take precedence. Otherwise the caption is trimmed, which strips
                // padding spaces such as those around "Taxable".
                var lines = headTexts(cw) ?? [caption(cw).Trim()];
                cell.Column(c => { foreach (var line in lines) c.Item().Text(line).SemiBold().FontSize(8); });
            }
        });
    }

    /// <summary>The multi-tax lines table with its totals, charges, amount in words and foot.</summary>
    private static void Multitax(IContainer container, DocumentPrintModel m, bool useIgst)
    {
        // MultitaxBill carries the model, the IGST choice and the widths, and its methods are
        // handed to QuestPDF as builder callbacks below.
        var bill = new MultitaxBill
        {
            m = m,
            useIgst = useIgst,
            widths = useIgst ? [1f, 2.0f, 0.8f, 1f, 1.2f, 1.4f, 1f, 1.6f, 1.5f] : [1f, 2.0f, 0.8f, 1f, 1.2f, 1.4f, 1f, 1.5f, 1f, 1.5f, 1.5f]
        };
        // The page's own footer prints the bill's foot, so only the table, its totals, the
        // charges and the amount in words are drawn here.
        container.Column(col =>
        {
            col.Item().Table(bill.BuildLinesTable);
            col.Item().BorderTop(1f).BorderColor(RuleColor).Row(bill.BuildTotalsRow);
            // The charges table appears only when charges exist. GST-style documents then use
            // WordsAndTotals with false, and the others use the bill's own words and net row.
            if (m.Charges.Count > 0) col.Item().BorderTop(1f).BorderColor(RuleColor).Table(bill.ChargesTable);
            if (m.UseGstHeaderFooter) WordsAndTotals(col, m, false);
            else col.Item().BorderTop(1f).BorderColor(RuleColor).PaddingHorizontal(6f).PaddingVertical(4f).Row(bill.WordsAndNetRow);
        });
    }

    private static void BillFoot(ColumnDescriptor col, DocumentPrintModel m, bool ghost = false)
    {
        // Non-empty Terms replace the default declaration text entirely.
        var declaration = m.Terms != ""
            ? m.Terms
            : "We declare that this invoice shows the actual price of the goods described and that all particulars are true and correct.";
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            r.RelativeItem().PaddingVertical(2.5f).PaddingHorizontal(6).Column(c =>
            {
                c.Item().Text("Declaration").Underline().FontSize(7.5f);
                c.Item().PaddingTop(1).Text(declaration).FontSize(7);
            });
            r.ConstantItem(250).BorderLeft(1).BorderColor(RuleColor)
                .PaddingVertical(2.5f).PaddingHorizontal(6)
                .Column(c =>
                {
                    // The bank block prints only when there are bank lines. Each row has a label
                    // column PpPartyTop wide, an 8-point colon column, then the bold value.
                    if (m.BankLines.Count > 0)
                    {
                        c.Item().Text("Company's Bank Details").FontSize(7.5f);
                        foreach (var (label, value) in m.BankLines)
                        {
                            c.Item().Row(x =>
                            {
                                x.ConstantItem(PpPartyTop).Text(label).FontSize(7.5f);
                                x.ConstantItem(8).Text(":").FontSize(7.5f);
                                x.RelativeItem().Text(value).Bold().FontSize(7.5f);
                            });
                        }
                    }
                });
        });
        col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
        {
            r.RelativeItem().AlignBottom().PaddingVertical(2.5f).PaddingHorizontal(6)
                .Text("Customer's Seal and Signature").FontSize(7.5f);
            r.ConstantItem(250).BorderLeft(1).BorderColor(RuleColor)
                .PaddingVertical(2.5f).PaddingHorizontal(6)
                .AlignBottom()
                .Column(c =>
                {
                    c.Item().AlignRight().Text("for " + m.CompanyName).SemiBold().FontSize(8.5f);
                    // The firm's signature band, bottom-right under the company line;
                    // the image is left out when ghost is set.
                    if (m.SignatureBytes is { Length: > 0 } sig)
                    {
                        // The band reserves SignatureWidth by SignatureHeight even when ghost is
                        // set, so a ghost copy lays out exactly like a signed one.
                        var band = c.Item().PaddingTop(1).AlignRight()
                            .Width(SignatureWidth).Height(SignatureHeight);
                        if (!ghost)
                        {
                            band.Image(sig).FitArea();
                        }
                    }
                    else
                    {
                        // Without a signature image, a 10-point gap stands in for the band above
                        // the signatory line.
                        c.Item().PaddingTop(10);
                    }
                    c.Item().AlignRight().Text("Authorised Signatory").FontSize(7.5f);
                });
        });
    }
}
