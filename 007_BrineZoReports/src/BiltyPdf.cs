/*
 * Writes one A4 PDF page holding two identical copies of a freight document built from a single
 * BiltyModel, with a dashed cut line between them. Generate sets up the page and calls Copy twice.
 * Copy lays out each copy top to bottom: transporter heading, route, parties beside GR details, a
 * one-row commodity table, invoice fields beside freight totals, and signatures. RRow, Field,
 * HeaderCell and BodyCell are shared layout helpers. Model values are printed as given, with no
 * arithmetic done here, and optional lines are skipped when their string equals "".
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static class BiltyPdf
{
    /// <summary>
    /// Sets QuestPDF's process-wide license setting on every call before building the document,
    /// then renders straight to filePath.
    /// </summary>
    public static void Generate(BiltyModel m, string filePath)
    {
        QuestPDF.Settings.License = LicenseType.Professional;
        Document.Create(container => {
            container.Page(page => {
                page.Size(PageSizes.A4);
                // Each copy is at least 348 high, so two copies (696) plus the cut line with 36
                // above and below (73) and margins of 16 top and bottom (32) total 801 of A4's
                // roughly 842-point height. That leaves little slack before the column no longer
                // fits on one page.
                page.Margin(16);
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI"));

                page.Content().Column(stack => {
                    // Two copies per page, with a dashed cut-line between them
                    stack.Item().Element(c => Copy(c, m));
                    // The dash pattern alternates 3 points drawn with 3 points blank.
                    stack.Item().PaddingVertical(36)
                        .LineHorizontal(1)
                        .LineColor(Colors.Grey.Medium)
                        .LineDashPattern(new float[] { 3f, 3f });
                    stack.Item().Element(c => Copy(c, m));
                });
            });
        }).GeneratePdf(filePath);
    }

    private static void Copy(IContainer container, BiltyModel m)
    {
        // MinHeight keeps a copy from shrinking when optional lines are skipped, so the cut line
        // stays at a steady position.
        container.MinHeight(348)
            .Border(1).BorderColor(Colors.Grey.Darken1)
            .Padding(5)
            .Column(col => {
                // ---- Title ----
                col.Item().AlignCenter().Text(m.TransporterName).Bold().FontSize(14);
                // When the address is empty the whole item is left out, so the GSTIN line moves up
                // instead of leaving a blank gap.
                if (m.TransporterAddress != "")
                    col.Item().PaddingTop(2).AlignCenter().Text(m.TransporterAddress).FontSize(8);
                // Printed unconditionally, so empty values still show both labels with nothing
                // after them.
                col.Item().PaddingTop(1).AlignCenter()
                    .Text("GSTIN :- " + m.TransporterTin + "    PAN :- " + m.TransporterPan).FontSize(8);

                col.Item().PaddingVertical(3)
                    .LineHorizontal(1).LineColor(Colors.Grey.Darken1);

                // ---- Route ----
                col.Item().AlignCenter().Text(t => {
                    t.Span(m.FromStation).Bold();
                    t.Span("  To  ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(m.ToStation).Bold();
                });

                col.Item().PaddingTop(4)
                    .LineHorizontal(1).LineColor(Colors.Grey.Darken1);

                // ---- Buyer & Seller (left) | GR details (right) ----
                col.Item().PaddingTop(4).Row(r => {
                    // Weights 1.15 to 1 give the parties column about 53% of the row width (1.15 /
                    // 2.15). Its right border divides it from the GR details.
                    r.RelativeItem(1.15f).BorderRight(1).BorderColor(Colors.Grey.Medium)
                        .PaddingRight(8).Column(c => {
                            c.Item().Text("Buyer :-").FontColor(Colors.Grey.Darken2).SemiBold();
                            c.Item().Text(m.BuyerName).Bold();
                            if (m.BuyerAddress != "")
                                c.Item().PaddingTop(3).Text(m.BuyerAddress).FontSize(8);

                            c.Item().PaddingVertical(5)
                                .LineHorizontal(1).LineColor(Colors.Grey.Lighten1);

                            c.Item().Text("Seller/Agent :-").FontColor(Colors.Grey.Darken2).SemiBold();
                            c.Item().Text(m.SellerName).Bold();
                            if (m.SellerAddress != "")
                                c.Item().PaddingTop(3).Text(m.SellerAddress).FontSize(8);
                            if (m.SellerGstin != "")
                                c.Item().PaddingTop(2).Text("Tin : " + m.SellerGstin).FontSize(8);
                        });

                    // Each RRow splits its row in half, so the labels and values line up in two
                    // columns down this side.
                    r.RelativeItem(1).PaddingLeft(8).Column(c => {
                        RRow(c.Item(), "GR. No.", m.GrNo);
                        RRow(c.Item().PaddingTop(2), "GR. Date", m.GrDate);
                        RRow(c.Item().PaddingTop(2), "GR Time", m.GrTime);
                        RRow(c.Item().PaddingTop(2), "Vehicle No", m.TruckNo);
                        RRow(c.Item().PaddingTop(2), "Driver Name", m.DriverName);
                        // A gap of 3 instead of 2 sets the container fields a little apart from
                        // the vehicle fields above.
                        RRow(c.Item().PaddingTop(3), "Container No.", m.ContainerNo);
                        RRow(c.Item().PaddingTop(2), "Marka", m.ShippingMarka);
                        RRow(c.Item().PaddingTop(2), "Seal No.", m.SealNo);
                        RRow(c.Item().PaddingTop(2), "Sale Type", m.SaleType);
                    });
                });

                col.Item().PaddingVertical(3)
                    .LineHorizontal(1).LineColor(Colors.Grey.Medium);

                // ---- Commodity table ----
                col.Item().Table(t => {
                    // Column weights sum to 7.9, so Particulars gets about 38% of the width (3 /
                    // 7.9) and each numeric column between 13% and 19%.
                    t.ColumnsDefinition(cd => {
                        cd.RelativeColumn(3); cd.RelativeColumn(1);
                        cd.RelativeColumn(1.2f); cd.RelativeColumn(1.2f); cd.RelativeColumn(1.5f);
                    });
                    t.Header(h => {
                        h.Cell().Element(HeaderCell).Text("Particulars / Commodity").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Units").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Quantity").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Freight Rate").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Freight Amount").SemiBold();
                    });
                    // The table has exactly one body row. Cells fill left to right in declaration
                    // order, so these five calls must stay in the same order as the header cells.
                    BodyCell(t.Cell()).Text(m.Commodity);
                    BodyCell(t.Cell()).AlignRight().Text(m.Bags);
                    BodyCell(t.Cell()).AlignRight().Text(m.Quantity);
                    BodyCell(t.Cell()).AlignRight().Text(m.FreightRate);
                    BodyCell(t.Cell()).AlignRight().Text(m.FreightAmount);
                });

                // ---- Values: Invoice (left) | Totals (right) ----
                col.Item().PaddingTop(4).Row(r => {
                    r.RelativeItem(1).Column(c => {
                        Field(c.Item(), "Bill/Invoice No.", m.BillNos, labelWidth: 95, boxWidth: 150);
                        Field(c.Item().PaddingTop(3), "Invoice Value", m.InvoiceValue, labelWidth: 95, boxWidth: 150, rightAlign: true);
                        Field(c.Item().PaddingTop(3), "Remarks", m.Remarks, labelWidth: 95);
                    });
                    // Fixed 20-point gutter between the invoice block and the totals block.
                    r.ConstantItem(20);
                    r.RelativeItem(1).Column(c => {
                        // Label 130 plus box 120 makes each totals row 250 wide. AlignRight on the
                        // item pushes that fixed-width row against the right edge, so the boxes
                        // line up with the table's right side.
                        Field(c.Item().AlignRight(), "ADD Kanta", m.AddKanta, labelWidth: 130, boxWidth: 120, rightAlign: true);
                        Field(c.Item().PaddingTop(3).AlignRight(), "Total Freight", m.TotalFreight, labelWidth: 130, boxWidth: 120, rightAlign: true);
                        Field(c.Item().PaddingTop(3).AlignRight(), "Advance Paid", m.AdvancePaid, labelWidth: 130, boxWidth: 120, rightAlign: true);
                        Field(c.Item().PaddingTop(3).AlignRight(), "Net Balance Freight", m.NetBalanceFreight, labelWidth: 130, boxWidth: 120, rightAlign: true);
                        // The amount-in-words line appears only when the model supplies text,
                        // wrapped in parentheses.
                        if (m.TotalFreightWords != "") {
                            c.Item().PaddingTop(2).AlignRight()
                                .Text("(" + m.TotalFreightWords + ")").Italic().FontSize(8).FontColor(Colors.Grey.Darken1);
                        }
                    });
                });

                // ---- Signatures ----
                col.Item().PaddingTop(6).Row(r => {
                    // Two equal halves: receiver's signature on the left and the transporter's
                    // signature line on the right.
                    r.RelativeItem().AlignLeft().Text("Receiver's Signature").FontSize(8);
                    r.RelativeItem().AlignRight().Text("For " + m.TransporterName).FontSize(8);
                });
            });
    }

    /// <summary>
    /// Right-aligns the label in the left half and left-aligns the value in the right half, with a
    /// 6-point gap. All the colons therefore fall in one vertical line.
    /// </summary>
    private static void RRow(IContainer c, string label, string value)
    {
        c.Row(r => {
            r.RelativeItem(1).AlignRight().Text(label + " :").SemiBold().FontColor(Colors.Grey.Darken2);
            r.ConstantItem(6);
            r.RelativeItem(1).AlignLeft().Text(value);
        });
    }

    /// <summary>
    /// Draws a fixed-width label followed by a bordered value box. Styling is applied in order:
    /// border, then padding, then the optional background and alignment. The background therefore
    /// fills the area inside the border, and right alignment applies within the padded box.
    /// </summary>
    private static void Field(IContainer c, string label, string value,
        bool highlight = false, float labelWidth = 95, float? boxWidth = null, bool rightAlign = false)
    {
        c.Row(r => {
            r.ConstantItem(labelWidth).Text(label + " :").SemiBold().FontColor(Colors.Grey.Darken2);
            // With boxWidth set, the box has that fixed width. When it is null, the box takes
            // whatever width remains in the row.
            IContainer b = boxWidth.HasValue ? r.ConstantItem(boxWidth.Value) : r.RelativeItem();
            b = b.Border(1).BorderColor(Colors.Grey.Lighten1)
                 .PaddingVertical(2).PaddingHorizontal(4);
            if (highlight) b = b.Background(Colors.Orange.Lighten4);
            if (rightAlign) b = b.AlignRight();
            b.Text(value);
        });
    }

    /// <summary>
    /// HeaderCell styles table header cells and BodyCell styles body cells. They match Element's
    /// Func&lt;IContainer, IContainer&gt; shape, so they can be chained in place.
    /// </summary>
    internal static IContainer HeaderCell(IContainer c) => c.Background(Colors.Grey.Lighten3).BorderBottom(1).BorderColor(Colors.Grey.Medium).PaddingVertical(3).PaddingHorizontal(4);
    /// <summary>
    /// Body cells use a lighter bottom border than the header and no background, with the same
    /// padding so the columns line up.
    /// </summary>
    internal static IContainer BodyCell(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(4);
}
