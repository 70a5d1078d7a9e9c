/*
 * Turns a ReportPdfModel into a QuestPDF document and writes it out as a PDF file, as page images,
 * or as several models merged into one PDF. Every public entry point calls Build. Build picks one
 * of two layouts: a general grid driven by the model's Columns, Rows, Totals and FooterLines, or a
 * fixed-column declaration form from BuildStatutory when StatutoryForm is set. Both layouts size
 * all text through Fs, so EffectiveScale multiplies every point size. Both take their page default
 * font, bold and italic from BaseStyle. Rows are string dictionaries keyed by column key, and in
 * the general grid some reserved keys starting with "__" control banners and bolding.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineZo.Reports;

/// <summary>QuestPDF renderer for the shared print templates. Generates the report straight to PDF
/// (and page images for the in-app preview).</summary>
public static class ReportPdf
{
    /// <summary>
    /// Nominal point size for grid cells. It is the page default in the general layout and the size
    /// of the two fill-in lines in the statutory header, and it is always passed through Fs before
    /// use.
    /// </summary>
    public const double CellPoints = 8.5; // FONT_PT

    /// <summary>
    /// Scales a nominal size by the model's EffectiveScale, so one factor shrinks or grows the
    /// whole report; for example, scale 0.9 with 8.5 points gives 7.65. The cast is needed because
    /// QuestPDF font sizes are floats.
    /// </summary>
    private static float Fs(ReportPdfModel m, double points) => (float)(points * m.EffectiveScale);

    /// <summary>
    /// Builds the page-wide default style from a scaled size and the model's font. When FontBold or
    /// FontItalic is set, every piece of text on the page inherits it. Explicit FontSize calls on
    /// items replace only the size.
    /// </summary>
    private static TextStyle BaseStyle(TextStyle t, ReportPdfModel m, double points)
    {
        var b = t.FontSize(Fs(m, points)).FontFamily(m.EffectiveFont);
        if (m.FontBold) b = b.Bold();
        if (m.FontItalic) b = b.Italic();
        return b;
    }

    /// <summary>
    /// Builds the document for one model and writes it straight to filePath.
    /// </summary>
    public static void Generate(ReportPdfModel m, string filePath) => Build(m).GeneratePdf(filePath);

    /// <summary>
    /// Rasterises each page at 200 DPI for the in-app preview, giving one byte array per page in
    /// page order.
    /// </summary>
    public static List<byte[]> GenerateImages(ReportPdfModel m)
        => Build(m).GenerateImages(new ImageGenerationSettings { RasterDpi = 200 }).ToList();

    /// <summary>
    /// Builds each model on its own, so each keeps its own layout (grid or statutory), then merges
    /// them into a single output file.
    /// </summary>
    public static void GenerateMany(IEnumerable<ReportPdfModel> models, string filePath)
        => Document.Merge(models.Select(Build)).GeneratePdf(filePath);

    private static IDocument Build(ReportPdfModel m)
    {
        // The licence is set on every build, so each entry point has it in place before QuestPDF
        // generates anything.
        QuestPDF.Settings.License = LicenseType.Community;
        // A statutory form takes over the whole layout, so Landscape, Columns, FooterLines and the
        // header-mode flags are not used for it.
        if (m.StatutoryForm != null) return BuildStatutory(m);
        // An explicit Landscape value wins; when it is null, more than six columns switches to
        // landscape. For example, 7 columns gives landscape A4 and 6 columns gives portrait.
        bool landscape = m.Landscape ?? m.Columns.Count > 6;
        return Document.Create(container => container.Page(page =>
        {
            page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(ReportPage.Margin, Unit.Point);
            // Set after the uniform margin, so only the left edge differs from ReportPage.Margin.
            page.MarginLeft(ReportPage.MarginLeft, Unit.Point);
            page.DefaultTextStyle(t => BaseStyle(t, m, CellPoints));

            // ── Header: company and title block ──
            page.Header().Column(col =>
            {
                // The primary layer sets the header block's height. The extra layers below are
                // drawn over it, aligned to its bottom edge, so the title can sit beside the
                // centred company lines without pushing them.
                col.Item().Layers(layers =>
                {
                    layers.PrimaryLayer().Column(c =>
                    {
                        c.Item().AlignCenter().Text(m.CompanyName).Bold().FontSize(Fs(m, 18));
                        if (!string.IsNullOrWhiteSpace(m.CompanyAddress))
                            c.Item().AlignCenter().Text(m.CompanyAddress).FontSize(Fs(m, 9)).FontColor("#1F3864");
                        if (!string.IsNullOrWhiteSpace(m.CompanyCityLine))
                            c.Item().AlignCenter().Text(m.CompanyCityLine).FontSize(Fs(m, 9)).FontColor("#1F3864");
                        // Centred mode stacks the title and subtitle under the company lines.
                        // Otherwise a 24-point spacer keeps room at the bottom of the primary
                        // layer, and an overlay layer below draws the title there.
                        if (m.TitleAlignCenter)
                        {
                            c.Item().AlignCenter().PaddingTop(8).Text(m.Title ?? "").FontSize(Fs(m, 12)).Bold();
                            if (!string.IsNullOrWhiteSpace(m.SubTitle))
                                c.Item().AlignCenter().Text(m.SubTitle).FontSize(Fs(m, 9)).FontColor("#1F4E79");
                        }
                        else c.Item().Height(24);   // room for the title block elsewhere
                    });
                    if (!m.TitleAlignCenter)
                    {
                        // Left mode puts the title and date lines bottom-left, with optional
                        // HeaderCenter and HeaderRight overlays. Without TitleOnLeft, a single
                        // right-aligned title block is drawn instead.
                        if (m.TitleOnLeft)
                        {   // hidden header-info mode: Title + date-range line bottom-left
                            layers.Layer().AlignBottom().AlignLeft().Column(c =>
                            {
                                c.Item().Text(m.Title ?? "").FontSize(Fs(m, 11)).Bold();
                                // Each non-blank line of SubTitle becomes its own text item, so a
                                // multi-line subtitle stacks upward from the bottom edge.
                                foreach (var line in (m.SubTitle ?? "").Split('\n'))
                                {
                                    if (string.IsNullOrWhiteSpace(line)) continue;
                                    c.Item().Text(text =>
                                    {
                                        // The split is on the exact, case-sensitive " to " with
                                        // its spaces. For "1 Apr 25 to 30 Jun 25" it gives two
                                        // parts, and the connector is redrawn as " TO ". A line
                                        // with no match, or with two matches (three parts), is
                                        // printed as plain text.
                                        var parts = line.Split(new[] { " to " }, StringSplitOptions.None);
                                        if (parts.Length == 2)
                                        {   // "1 Apr 25" green, connector, "30 Jun 25" red
                                            text.Span(parts[0]).SemiBold().FontSize(Fs(m, 9)).FontColor("#1F7A1F");
                                            text.Span(" TO ").SemiBold().FontSize(Fs(m, 9));
                                            text.Span(parts[1]).SemiBold().FontSize(Fs(m, 9)).FontColor("#C0392B");
                                        }
                                        else text.Span(line).FontSize(Fs(m, 9)).FontColor("#1F4E79");
                                    });
                                }
                            });
                            // Optional centre overlay, bottom-aligned on the same baseline area as
                            // the left and right blocks.
                            if (!string.IsNullOrWhiteSpace(m.HeaderCenter))
                                layers.Layer().AlignBottom().AlignCenter()
                                    .Text(m.HeaderCenter).Bold().FontSize(Fs(m, 11)).FontColor("#444444");
                            if (!string.IsNullOrWhiteSpace(m.HeaderRight))
                                layers.Layer().AlignBottom().AlignRight().Column(c =>
                                {
                                    // Each non-blank HeaderRight line is right-aligned, so several
                                    // lines form a right-justified stack.
                                    foreach (var line in (m.HeaderRight ?? "").Split('\n'))
                                        if (!string.IsNullOrWhiteSpace(line))
                                            c.Item().AlignRight().Text(line).SemiBold().FontSize(Fs(m, 9.5));
                                });
                        }
                        else layers.Layer().AlignBottom().AlignRight().Column(c =>   // visible header-info mode
                        {
                            // Right-aligned title block used when the title is neither centred nor
                            // on the left.
                            c.Item().AlignRight().Text(m.Title ?? "").Bold().FontSize(Fs(m, 12));
                            if (!string.IsNullOrWhiteSpace(m.SubTitle))
                                c.Item().AlignRight().Text(m.SubTitle).FontSize(Fs(m, 8)).FontColor("#1F4E79");
                        });
                    }
                });
                // Rule separating the header from the grid; it repeats with the header on every
                // page.
                col.Item().PaddingTop(4).LineHorizontal(1);
            });

            // ── Content: the import-result-style grid ──
            page.Content().PaddingVertical(6).Column(mainCol =>
            {
                mainCol.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // Widths are relative shares of the table width; a ratio of zero or less
                        // counts as 1. For example, ratios 2, 0 and 1 give widths in the
                        // proportion 2:1:1.
                        foreach (var (_, _, _, horizRatio, _, _, _) in m.Columns)
                            cols.RelativeColumn((float)(horizRatio <= 0 ? 1 : horizRatio));
                    });

                // Table header cells repeat on each page the table breaks onto. A left padding
                // greater than zero replaces the 2-point default, and headerPt overrides the size
                // only when it is positive.
                table.Header(h =>
                {
                    foreach (var (_, label, right, _, _, pad, headerPt) in m.Columns)
                    {
                        var cell = h.Cell().Background(Colors.Grey.Lighten3).BorderBottom(1).BorderColor(Colors.Grey.Medium)
                            .PaddingVertical(3).PaddingHorizontal(2);
                        if (pad > 0) cell = cell.PaddingLeft((float)pad);
                        var t = right ? cell.AlignRight().Text(label) : cell.Text(label);
                        t.SemiBold();
                        if (headerPt > 0) t.FontSize(Fs(m, headerPt));
                    }
                });

                foreach (var row in m.Rows)
                {
                    // A "__banner" row becomes one cell spanning every column, so the grid stays
                    // aligned. Its other keys are ignored, and continue skips the normal
                    // per-column cells.
                    if (row.TryGetValue("__banner", out var banner))
                    {
                        // day banner spanning the whole row
                        table.Cell().ColumnSpan((uint)m.Columns.Count).PaddingTop(5).PaddingBottom(1)
                            .PaddingHorizontal(2).Text(banner).Bold().FontSize(Fs(m, 9.5));
                        continue;
                    }
                    // Only the presence of these keys counts, not their values. "__bold" draws
                    // heavy top and bottom borders and bolds the row, "__boldtext" bolds without
                    // the heavy borders, and "__boldcols" bolds only the listed keys.
                    bool dateBanner = row.ContainsKey("__bold");
                    bool boldRow = dateBanner || row.ContainsKey("__boldtext");
                    // Keys are split on commas without trimming, so "qty, amt" yields " amt",
                    // which will not match a key "amt".
                    var boldCols = row.TryGetValue("__boldcols", out var bc) ? bc.Split(',') : Array.Empty<string>();
                    foreach (var col in m.Columns)  // date banner = heavy top and bottom borders; others = light bottom border
                    {
                        var (key, _, right, _, fontPt, pad, _) = col;
                        var cell = dateBanner
                            ? table.Cell().BorderTop(1.3f).BorderBottom(1.3f).BorderColor(Colors.Grey.Darken2).PaddingVertical(3).PaddingHorizontal(2)
                            : table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(2).PaddingHorizontal(2);
                        if (pad > 0) cell = cell.PaddingLeft((float)pad);
                        // A key missing from the row gives an empty cell, so rows need not carry
                        // every column.
                        var val = row.GetValueOrDefault(key, "");
                        var t = right ? cell.AlignRight().Text(val) : cell.Text(val);
                        // bold rows: all columns bold; otherwise only the listed columns
                        if (boldRow || Array.IndexOf(boldCols, key) >= 0) t.Bold();
                        if (fontPt > 0) t.FontSize(Fs(m, fontPt));
                    }
                }

                // totals row
                if (m.Totals.Count > 0)
                {
                    // The totals row is added only when Totals has entries. It emits one bold cell
                    // per column under a top rule, and any column with no total is left blank.
                    foreach (var (key, _, right, _, fontPt, pad, _) in m.Columns)
                    {
                        var cell = table.Cell().BorderTop(1).BorderColor(Colors.Grey.Medium)
                            .PaddingVertical(3).PaddingHorizontal(2);
                        if (pad > 0) cell = cell.PaddingLeft((float)pad);
                        var t = right ? cell.AlignRight().Text(m.Totals.GetValueOrDefault(key, "")) : cell.Text(m.Totals.GetValueOrDefault(key, ""));
                        t.Bold();
                        if (fontPt > 0) t.FontSize(Fs(m, fontPt));
                    }
                }
                });

                // Each footer pair is drawn as a fixed 100-point label and a 95-point
                // right-aligned value under a heavy rule, placed after the table rather than at
                // the page bottom.
                if (m.FooterLines.Count > 0)   // net-payable strip
                {
                    mainCol.Item().PaddingTop(6).LineHorizontal(1.3f).LineColor(Colors.Grey.Darken2);
                    foreach (var (label, value) in m.FooterLines)
                        mainCol.Item().PaddingTop(2).Row(r =>
                        {
                            r.ConstantItem(100).Text(label).SemiBold().FontSize(Fs(m, 9.5));
                            r.ConstantItem(95).AlignRight().Text(value).SemiBold().FontSize(Fs(m, 9.5));
                        });
                }
            });

            // Page footer showing "Page X of Y", filled in by QuestPDF as pages are laid out.
            page.Footer().AlignRight().Text(t =>
            {
                t.Span("Page ").FontSize(Fs(m, 7));
                t.CurrentPageNumber().FontSize(Fs(m, 7));
                t.Span(" of ").FontSize(Fs(m, 7));
                t.TotalPages().FontSize(Fs(m, 7));
            });
        }));
    }

    /// <summary>Statutory Form E / Form L1 declaration — the purchase-entry grid with at least
    /// 7 row slots, totals, receipt detail and the declaration footer.</summary>
    private static IDocument BuildStatutory(ReportPdfModel m)
    {
        // "E" selects Form E; any other non-null StatutoryForm value produces Form L1.
        bool isE = m.StatutoryForm == "E";
        string title = isE ? "FORM - E" : "FORM - L1";
        string rule = isE ? "See Rule 3(12)(ii)" : "See Rule 30(3)";
        // Each column is a key, a header label and a relative width. Several keys are composite
        // slots that RenderCell fills from other row fields, not row keys read directly.
        var cols = isE
            ? new (string key, string label, float w)[]
            {
                ("item", "Kind of Agriculture Produce", 1.3f),
                ("grblock", "Mode of transport with No. of Pack./Bags", 1.4f),
                ("qty", "Weight\nQuintal\nBags", 1.0f),
                ("place", "Notified Mkt. area from where purchased and mkt. Fees Paid", 1.7f),
                ("fees", "Amount of fee Paid with No. & Reciept Date", 1.4f),
                ("through", "Through Whome purchsed", 1.2f),
                ("buyer", "Name and address of Buyer or his Agent", 1.4f),
                ("remarks", "Remarks", 1.0f),
            }
            : new (string key, string label, float w)[]
            {
                ("item", "Kind of Agri. Prod. Extr. Mfg. from Agri, Prod.", 1.5f),
                ("grblock", "GR Date\nVehicle No.\nGR No.", 1.15f),
                ("qty", "Quantity\nQuintal\nBags", 1.0f),
                ("place", "Place of Purchase", 1.2f),
                ("agro", "Agro. Prod. which Mfg.", 1.0f),
                ("seller", "Name of Seller &\nBill No", 1.35f),
                ("buyer", "Name of Buyer or his Agent", 1.35f),
                ("committee", "Market Committee to which fee Paid", 1.25f),
                ("fees", "Amount of Fees Paid with No. and Receipt Date", 1.5f),
            };

        // Statutory pages are always portrait A4 with 24-point margins and an 8-point default,
        // independent of the model's page settings.
        return Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(24, Unit.Point);
            page.DefaultTextStyle(t => BaseStyle(t, m, 8));

            // Render one cell for the statutory table.
            void RenderCell(IContainer cell, string key, Dictionary<string, string> row)
            {
                // Maps each column key to the row fields it shows. Composite keys stack several
                // fields vertically, and blank optional fields are skipped so no empty lines
                // appear.
                switch (key)
                {
                    // Date and vehicle appear only when non-blank, but the "GRNo-" line is always
                    // drawn, even when grno is empty.
                    case "grblock":   // date then vehicle then GRNo-
                        cell.Column(c =>
                        {
                            var date = row.GetValueOrDefault("grdate", "");
                            if (!string.IsNullOrWhiteSpace(date))
                                c.Item().Text(date).FontSize(Fs(m, 8));
                            var veh = row.GetValueOrDefault("vehicle", "");
                            if (!string.IsNullOrWhiteSpace(veh))
                                c.Item().Text(veh).FontSize(Fs(m, 8));
                            c.Item().Text("GRNo-" + row.GetValueOrDefault("grno", "")).FontSize(Fs(m, 8));
                        });
                        break;
                    // Always two labelled lines, with an empty value after the label when the
                    // field is missing.
                    case "qty":   // Qtl. then Bags
                        cell.Column(c =>
                        {
                            c.Item().Text("Qtl.  " + row.GetValueOrDefault("qtl", "")).FontSize(Fs(m, 8));
                            c.Item().Text("Bags  " + row.GetValueOrDefault("bags", "")).FontSize(Fs(m, 8));
                        });
                        break;
                    // Form E's "through" column shows the row's seller field.
                    case "through":   // Form E: seller
                        cell.Text(row.GetValueOrDefault("seller", "")).FontSize(Fs(m, 8));
                        break;
                    // The "agro" column in Form L1 is always left blank for filling by hand.
                    case "agro":
                        cell.Text("").FontSize(Fs(m, 8));
                        break;
                    // The bill number goes below the seller name with a 4-point gap, and only when
                    // present.
                    case "seller":    // Form L1: name, then bill no
                        cell.Column(c =>
                        {
                            c.Item().Text(row.GetValueOrDefault("seller", "")).FontSize(Fs(m, 8));
                            var billNo = row.GetValueOrDefault("billno", "");
                            if (!string.IsNullOrWhiteSpace(billNo))
                                c.Item().PaddingTop(4).Text(billNo).FontSize(Fs(m, 8));
                        });
                        break;
                    // Used by both forms. It shows up to three lines (amount, remark, date); when
                    // all are blank the cell is empty but keeps its minimum height.
                    case "fees":
                        cell.Column(c =>
                        {
                            var fees = row.GetValueOrDefault("fees", "");
                            if (!string.IsNullOrWhiteSpace(fees)) c.Item().Text(fees).FontSize(Fs(m, 8));
                            var remark = row.GetValueOrDefault("feesremark", "");
                            if (!string.IsNullOrWhiteSpace(remark)) c.Item().Text(remark).FontSize(Fs(m, 8));
                            var feesDate = row.GetValueOrDefault("feesdate", "");
                            if (!string.IsNullOrWhiteSpace(feesDate)) c.Item().Text(feesDate).FontSize(Fs(m, 8));
                        });
                        break;
                    // Form E remarks show the bill number and document date, each only when
                    // present.
                    case "remarks":   // bill no + doc date
                        cell.Column(c =>
                        {
                            var billNo = row.GetValueOrDefault("billno", "");
                            if (!string.IsNullOrWhiteSpace(billNo)) c.Item().Text(billNo).FontSize(Fs(m, 8));
                            var docDate = row.GetValueOrDefault("docdate", "");
                            if (!string.IsNullOrWhiteSpace(docDate)) c.Item().Text(docDate).FontSize(Fs(m, 8));
                        });
                        break;
                    // Keys with no special case (item, place, buyer, committee) read the row field
                    // of the same name.
                    default:
                        cell.Text(row.GetValueOrDefault(key, "")).FontSize(Fs(m, 8));
                        break;
                }
            }

            // Form title, rule reference and blank register/date lines, then company details on
            // the left and HeaderRight over SubTitle in a 240-point right block.
            page.Header().Column(col =>
            {
                col.Item().AlignCenter().Text(title).Bold().FontSize(Fs(m, 14));
                col.Item().AlignCenter().Text(rule).FontSize(Fs(m, 8));
                col.Item().AlignCenter().Text("(Form of declaration and certificate)").Italic().FontSize(Fs(m, 7.5));
                col.Item().PaddingTop(6).Text("Stock register page No.").FontSize(Fs(m, CellPoints));
                col.Item().PaddingTop(2).Text("Dated..").FontSize(Fs(m, CellPoints));
                col.Item().PaddingTop(6).Row(r =>
                {
                    r.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text(m.CompanyName).Bold().FontSize(Fs(m, 11));
                        if (!string.IsNullOrWhiteSpace(m.CompanyAddress))
                            c.Item().Text(m.CompanyAddress).FontSize(Fs(m, 8)).FontColor("#1F3864");
                        if (!string.IsNullOrWhiteSpace(m.CompanyCityLine))
                            c.Item().Text(m.CompanyCityLine).FontSize(Fs(m, 8)).FontColor("#1F3864");
                    });
                    r.ConstantItem(240).AlignRight().AlignBottom().Column(cc =>
                    {
                        if (!string.IsNullOrWhiteSpace(m.HeaderRight))
                            cc.Item().AlignRight().Text(m.HeaderRight).Bold().FontSize(Fs(m, 11));
                        cc.Item().AlignRight().Text(m.SubTitle).FontSize(Fs(m, 9)).SemiBold();
                    });
                });
                // An empty item whose top padding adds space before the table.
                col.Item().PaddingTop(6);
            });

            page.Content().Table(table =>
            {
                // Widths are relative shares, so the eight Form E or nine Form L1 columns fill the
                // page width in proportion.
                table.ColumnsDefinition(c => { foreach (var (_, _, w) in cols) c.RelativeColumn(w); });
                // The bordered header row repeats on each page the table breaks onto.
                table.Header(h => { foreach (var (_, label, _) in cols)
                    h.Cell().Border(0.7f).BorderColor("#A0A0A0")
                        .Background("#F2F2F2").Padding(3)
                        .Text(label).SemiBold().FontSize(Fs(m, 7.5)); });

                // Each data row emits exactly one cell per column, so the table stays aligned row
                // by row.
                foreach (var row in m.Rows)
                    foreach (var (key, _, _) in cols)
                        RenderCell(CellStyle(table.Cell()), key, row);

                // empty slots so the grid always shows at least 7 rows
                int pad = Math.Max(0, 7 - m.Rows.Count);
                // The grid is topped up to seven rows; for example, 4 data rows add 3 blank rows,
                // and 9 data rows add none. The blank rows have vertical borders only.
                for (int r = 0; r < pad; r++)
                    foreach (var (key, _, _) in cols)
                        table.Cell().BorderVertical(0.7f).BorderColor("#A0A0A0")
                            .MinHeight(40).Text("");

                // Totals are read from the "bags" and "qty" keys, and missing values print as just
                // the unit suffix.
                var bags = m.Totals.GetValueOrDefault("bags", "");
                var qty = m.Totals.GetValueOrDefault("qty", "");
                // The three totals cells fill the first three columns of the totals row, in this
                // order.
                TotalCellStyle(table.Cell())
                    .Text("Total").Bold().FontSize(Fs(m, CellPoints));
                TotalCellStyle(table.Cell())
                    .Text(bags + " Bags").Bold().FontSize(Fs(m, CellPoints));
                TotalCellStyle(table.Cell())
                    .Text(qty + " Qtl.").Bold().FontSize(Fs(m, CellPoints));
                // The receipt-detail cell takes the remaining columns (5 for Form E, 6 for Form
                // L1) and two rows, which completes the totals row. The following 3-column cell
                // then fills the second row's first three columns beside it.
                table.Cell().ColumnSpan((uint)(cols.Length - 3)).RowSpan(2).Border(0.7f).BorderColor("#A0A0A0")
                    .MinHeight(80).Padding(5).Column(rc =>
                    {
                        rc.Item().Text("-: Reciept Detail :-").SemiBold().FontSize(Fs(m, 9));
                        foreach (var line in m.ReceiptDetailLines)
                            rc.Item().PaddingTop(3).Text(line).FontSize(Fs(m, 8));
                    });
                table.Cell().ColumnSpan(3).Border(0.7f).BorderColor("#A0A0A0")
                    .MinHeight(50).Text("");
            });

            // The address line joins only the non-blank parts, so a missing city line leaves no
            // dangling comma.
            var addr = string.Join(", ", new[] { m.CompanyAddress, m.CompanyCityLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var lic = m.CompanyLicense;
            // A blank CompanyCity leaves an underline to be filled in by hand in the declaration
            // sentence.
            var area = string.IsNullOrWhiteSpace(m.CompanyCity) ? "____________" : m.CompanyCity;

            // Declaration and signature block, followed by the page numbers.
            page.Footer().Column(fc =>
            {
                // The footer, with its declarations and signature lines, is repeated on every page
                // of the form.
                fc.Item().PaddingTop(10).Row(r =>
                {
                    r.RelativeItem(1).Text("I hereby declare that the particulars given above are correct.").FontSize(Fs(m, 8));
                    r.RelativeItem(1).AlignRight().Text("Signature of the commission agent.........").FontSize(Fs(m, 8));
                });
                // An empty left half pushes the licence and address block under the agent's
                // signature on the right.
                fc.Item().PaddingTop(6).Row(r =>
                {
                    r.RelativeItem(1).Text("");
                    r.RelativeItem(1).Column(c =>
                    {
                        c.Item().Row(fr =>
                        {
                            fr.ConstantItem(72).Text("License No.").FontSize(Fs(m, 8));
                            fr.RelativeItem(1).Text(lic).FontSize(Fs(m, 8));
                        });
                        c.Item().PaddingTop(2).Row(fr =>
                        {
                            fr.ConstantItem(72).Text("Address").FontSize(Fs(m, 8));
                            fr.RelativeItem(1).Text(addr).FontSize(Fs(m, 8));
                        });
                    });
                });
                // The area name is placed inside the declaration sentence as a semi-bold span.
                fc.Item().PaddingTop(12).Text(t =>
                {
                    t.Span("I hereby declare that the above mentioned agricultural product has been brought from notified market area and has been brought with in the limits of the notified area of ").FontSize(Fs(m, 8));
                    t.Span(area).SemiBold().FontSize(Fs(m, 8));
                    t.Span(" for the purpose of Milling/Processing and the particulars given are correct.").FontSize(Fs(m, 8));
                });
                // The dealer's licence and address repeat on the left, next to the dealer
                // signature lines on the right.
                fc.Item().PaddingTop(12).Row(r =>
                {
                    r.RelativeItem(1).Column(c =>
                    {
                        c.Item().Row(fr =>
                        {
                            fr.ConstantItem(72).Text("License No.").FontSize(Fs(m, 8));
                            fr.RelativeItem(1).Text(lic).FontSize(Fs(m, 8));
                        });
                        c.Item().PaddingTop(2).Row(fr =>
                        {
                            fr.ConstantItem(72).Text("Address").FontSize(Fs(m, 8));
                            fr.RelativeItem(1).Text(addr).FontSize(Fs(m, 8));
                        });
                    });
                    r.RelativeItem(1).AlignRight().AlignBottom().Column(c =>
                    {
                        c.Item().AlignRight().Text("Signature and address of dealer claiming").FontSize(Fs(m, 8));
                        c.Item().AlignRight().Text("exemption from the payment of the rural development fee").FontSize(Fs(m, 8));
                    });
                });
                // Page numbering closes the footer on each page.
                fc.Item().PaddingTop(6).AlignRight().Text(t =>
                {
                    t.Span("Page ").FontSize(Fs(m, 7));
                    t.CurrentPageNumber().FontSize(Fs(m, 7));
                    t.Span(" of ").FontSize(Fs(m, 7));
                    t.TotalPages().FontSize(Fs(m, 7));
                });
            });
        }));
    }

    /// <summary>
    /// Data cell style: vertical and bottom borders only, so each cell's top edge comes from the
    /// row above or the header. The 40-point minimum height keeps short rows tall enough to write
    /// in.
    /// </summary>
    private static IContainer CellStyle(IContainer cell) =>
        cell.BorderVertical(0.7f).BorderBottom(0.7f).BorderColor("#A0A0A0").MinHeight(40).Padding(3);
    /// <summary>
    /// Totals cells draw a full border so the row stands apart from the data rows above.
    /// </summary>
    private static IContainer TotalCellStyle(IContainer cell) =>
        cell.Border(0.7f).BorderColor("#A0A0A0").Padding(3);
}
