using System.Runtime.CompilerServices;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>
/// The generic (plain-paper) document layout — memo / debit note / credit note / challan /
/// Form I / Form J — plus the calc-detail companion sheet and the Form I/J pre-printed
/// overlay.
/// </summary>
public static partial class DocumentPdf
{
    /// <summary>
    /// Converts millimetres to PDF points at 72 points per inch and 25.4 millimetres per inch,
    /// doing the arithmetic in decimal before the single cast to float. For 25.4 mm the result is
    /// exactly 72 points; for 10 mm it is 720 / 25.4 ≈ 28.35 points.
    /// </summary>
    public static float MmToPoints(decimal mm) => (float)(mm * 72m / 25.4m);

    // When "Print as 2 copies" is on, each form sheet is split into two halves: sheet above the
    // cut line, sheet below it.
    private static void HalfPageSheet(
        PageDescriptor page, bool twice, Action<IContainer> block)
    {
        // Both copies go into one outer column so they stack on the same page; with twice off the
        // block is drawn once at its natural height and nothing else is added.
        page.Content().Column(outer =>
        {
            if (!twice)
            {
                block(outer.Item());
                return;
            }

            // MinHeight reserves at least HalfSheet points for the first copy, so the cut line and
            // second copy start no higher than that even when the first copy is short; a taller
            // first copy still pushes them further down.
            outer.Item().MinHeight(HalfSheet).Column(c =>
            {
                // The block callback runs once per copy, so anything it does to the model, such as
                // padding the charge list, happens on the first call and must be harmless when
                // repeated on the second.
                block(c.Item());
            });

            // This thin grey rule between the two copies is the cut line.
            outer.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

            // Eight points of padding keep the second copy clear of the cut line.
            outer.Item().PaddingTop(8).Column(c =>
            {
                block(c.Item());
            });
        });
    }

    /// <summary>
    /// The calc-detail companion sheet — one presentation detailing every figure on the
    /// document. It figures nothing; the recorded trace is re-presented here exactly as recorded.
    /// </summary>
    private static void CalcDetailContent(PageDescriptor page, DocumentPrintModel m,
        string copyLabel)
    {
        // QuestPDF repeats a page header on every page, so the title, document identity and copy
        // label stay visible when the detail table runs onto further pages.
        page.Header().Column(h =>
        {
            h.Item().Row(r =>
            {
                r.RelativeItem().Text("Calculation Detail").FontSize(13).Bold();
                // The copy label marks which copy of this sheet the operator is holding.
                if (!string.IsNullOrWhiteSpace(copyLabel))
                    r.ConstantItem(160).AlignRight().Text(copyLabel).FontSize(8).Italic();
            });
            // Type, number and date print as one line joined by middle dots; a blank value still
            // leaves its separators in place.
            h.Item().Text($"{m.TypeLabel}   ·   {m.DocNo}   ·   {m.DocDate}").FontSize(9);
            // When PartyName is blank the party line is left out entirely and the rule below moves
            // up.
            if (!string.IsNullOrWhiteSpace(m.PartyName))
                h.Item().Text(m.PartyName).FontSize(9).SemiBold();
            h.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Black);
        });

        // The three relative columns share the content width 1.5 : 2.6 : 1; on a 510-point width,
        // for example, Working gets 510 × 2.6 ÷ 5.1 = 260 points.
        page.Content().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1.5f); // Particulars
                c.RelativeColumn(2.6f); // Working
                c.RelativeColumn(1f);   // Amount
            });

            // The table header is repeated at the top of each page the table continues onto.
            table.Header(h =>
            {
                h.Cell().Element(CalcHdr).Text("Particulars").FontSize(8).SemiBold();
                h.Cell().Element(CalcHdr).Text("Working").FontSize(8).SemiBold();
                h.Cell().Element(CalcHdr).AlignRight().Text("Amount").FontSize(8).SemiBold();
            });

            // Rows print in the order they appear in m.CalcDetail; nothing is sorted, recomputed
            // or totalled here.
            foreach (var row in m.CalcDetail)
            {
                // A banner replaces the usual three cells with one shaded cell spanning all three
                // columns; continue skips the normal cells so each table row still takes exactly
                // three columns.
                if (row.IsBanner)
                {
                    table.Cell().ColumnSpan(3).Background(Colors.Grey.Lighten3)
                        .PaddingVertical(3).PaddingHorizontal(4)
                        .Text(row.Particulars).FontSize(9).Bold();
                    continue;
                }

                // The bold flag affects the particulars and amount cells only; the working text is
                // always drawn in the smaller grey style.
                bool bold = row.IsBold;
                table.Cell().Element(CalcCell).Text(row.Particulars).FontSize(8.5f)
                    .Style(bold ? TextStyle.Default.SemiBold() : TextStyle.Default);
                table.Cell().Element(CalcCell).Text(row.Working).FontSize(8).FontColor(Colors.Grey.Darken2);
                table.Cell().Element(CalcCell).AlignRight().Text(row.Amount).FontSize(8.5f)
                    .Style(bold ? TextStyle.Default.SemiBold() : TextStyle.Default);
            }

            // Local helpers: header cells get a black rule beneath them, body cells only padding,
            // both with 4 points on the right so adjacent columns do not touch.
            static IContainer CalcHdr(IContainer container) => container
                .BorderBottom(0.8f).BorderColor(Colors.Black)
                .PaddingVertical(2).PaddingRight(4);

            static IContainer CalcCell(IContainer container) => container
                .PaddingVertical(1.5f).PaddingRight(4);
        });

        // The footer is drawn on every page of this sheet.
        page.Footer().PaddingTop(6).Text(
            "This sheet explains the figures on the document; it is not a tax invoice.")
            .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken1);
    }

    /// <summary>
    /// The tax sheet on a PRE-PRINTED form (Form I / Form J): only the values are typed, at the
    /// preprinted boxes' fixed positions.
    /// </summary>
    private static void PrePrintedFormContent(PageDescriptor page, DocumentPrintModel m,
        bool twice)
    {
        // TranslateX and TranslateY shift what is drawn by the model's offsets without changing
        // the space the layout takes, so every typed value moves together by these two numbers.
        page.Content().TranslateX(m.PrePrintOffsetX).TranslateY(m.PrePrintOffsetY).Column(col =>
        {
            // Copy 1: the sheet above the cut line.
            col.Item().MinHeight(PpSecondForm).Element(c => PrePrintedBlock(c, m));

            // Copy 2 when "Print as 2 copies" is on: the second sheet below the cut line.
            if (twice)
                col.Item().Element(c => PrePrintedBlock(c, m));
        });
    }

    /// <summary>
    /// Typed values within one pre-printed sheet: the date row, then the party (M/s.) +
    /// document number row above the items table.
    /// </summary>
    private static void PrePrintedBlock(IContainer host, DocumentPrintModel m)
    {
        var bookPartyName = m.IsFormICredit ? m.CompanyName : m.PartyName;
        // Address and city are joined with ", " after blank parts are dropped, so a party with
        // only a city yields just the city and a party with neither yields an empty string.
        var bookParty = string.Join(", ", new[] { m.PartyAddress, m.PartyCity }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        var bookParty2 = m.IsFormICredit || bookParty.Length == 0 ? bookPartyName : bookPartyName + ", " + bookParty;

        // The same PpLeft inset is applied on both sides, so every typed row below shares one
        // horizontal margin.
        host.PaddingLeft(PpLeft).PaddingRight(PpLeft).Column(col =>
        {
            // Date row — a constant-height line.
            col.Item().PaddingTop(PpBookNoTop)
                .Height(PpLine).Row(r =>
                {
                    // An empty 455-point item pushes the date into whatever width remains at the
                    // right of the row.
                    r.ConstantItem(455);
                    r.RelativeItem().Text(m.DocDate).FontSize(TaxPanelFontSize).Bold();
                });

            // M/s. + document number row.
            col.Item().PaddingTop(17)
                .Height(PpLine).Row(r =>
                {
                    r.ConstantItem(75); // indent below the date row
                    // The party text gets a fixed 383 points after the 75-point indent; the
                    // document number takes the rest of the row.
                    r.ConstantItem(383).Text(bookParty2).FontSize(TaxPanelFontSize).Bold();
                    // TranslateY(-7) draws the number 7 points higher than the party text on the
                    // same row without moving the row itself.
                    r.RelativeItem().TranslateY(-7).Text(m.DocNo).FontSize(TaxPanelFontSize).Bold();
                });

            // Items / HSN / tax grid.
            col.Item().PaddingTop(2)
                .MinHeight(226)
                .Element(c => PrePrintedBody(c, m));
        });
    }

    /// <summary>
    /// Items / Unit / Quantity / Rate / Amount grid — row height and font shrink with the
    /// number of lines so they fit the blank panel.
    /// </summary>
    private static void PrePrintedBody(IContainer host, DocumentPrintModel m)
    {
        var black = QuestPDF.Helpers.Colors.Black;
        // The line area below the 12-point heading is gridH − 13 = 183 points high, followed by a
        // 13-point totals row.
        const float gridH = 196f;
        // The purchaser column appears only on Form J and only when at least one line has a buyer;
        // the gate-pass column appears whenever any line has a gate-pass number.
        var printDisplayLr = m.IsFormJ && m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Buyer));
        var printGpNo = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.GatePassNo));
        // Charges with a blank amount are dropped; each remaining charge becomes one
        // label-and-amount row under the grid.
        var charges = m.Charges.Where(c => !string.IsNullOrWhiteSpace(c.Amount)).ToList();

        // Each column is a tuple of heading, relative width, right-alignment flag, per-line value
        // selector, totals-row text and font size. A font of 0 means the line-count-driven font
        // computed below, and list order is the printed left-to-right order.
        var cols = new List<(string Heading, float Width, bool Right,
            Func<DocumentPrintModel.LineRow, string> Value, string Sum, float Font)>
        {
            ("Commodity", 2f, false, l => l.Item, "Total", 0f),
        };

        // Optional columns are inserted straight after Commodity, before the numeric columns, and
        // always use a fixed 7.5-point font.
        if (printDisplayLr)
            cols.Add(("Purchaser", 1.9f, false, l => l.Buyer, "", 7.5f));
        if (printGpNo)
            cols.Add(("GP.No.", 1.0f, false, l => l.GatePassNo, "", 7.5f));

        // Only Unit, Quantity and Amount carry totals; every other column prints an empty totals
        // cell, and Commodity prints the word "Total".
        cols.Add(("Unit", 0.7f, true, l => l.Bags, m.TotalBags, 0f));
        cols.Add(("Pack", 0.7f, true, l => l.Pack, "", 0f));
        cols.Add(("Extra", 0.7f, true, l => l.Extra, "", 0f));
        cols.Add(("Quantity", 1.0f, true, l => l.Qty, m.TotalQty, 0f));
        cols.Add(("Rate", 1.0f, true, l => l.Rate, "", 0f));
        cols.Add(("Amount", 1.5f, true, l => l.Amount, m.GoodsTotal, 0f));

        // gridW is the fixed width shared out among the columns in proportion to their widths.
        const float gridW = 402f; // 469 (right) - 67 (left)
        // Sum of the relative widths: 2 + 0.7 + 0.7 + 0.7 + 1 + 1 + 1.5 = 7.6 with neither
        // optional column, rising to 10.5 when both purchaser and gate-pass columns are present.
        var weight = cols.Sum(c => c.Width);
        // Row height is the line area divided by the line count, clamped to 7–13.5 points;
        // Math.Max keeps an empty list from dividing by zero. Ten lines give 18.3 → 13.5; twenty
        // give 9.15; thirty give 6.1 → 7.
        var rowH = Math.Clamp((gridH - 13f) / Math.Max(m.Lines.Count, 1), 7f, 13.5f);
        // The font is 60% of the row height, clamped to 5–8.5 points: 13.5 gives 8.1, 9.15 gives
        // about 5.49, and 7 gives 4.2, which is raised to 5.
        var font = Math.Clamp(rowH * 0.6f, 5f, 8.5f);
        host.Border(0.8f).BorderColor(black).Column(col =>
        {
            // Headings sit in a fixed 12-point row, bold at 7.5 points and allowed to break
            // anywhere so that long captions fit narrow columns.
            col.Item().Height(12).Row(r =>
            {
                // A narrow leading cell of 2% of gridW (about 8 points) starts the heading, every
                // line and the totals row alike, so the column borders line up down the grid.
                r.ConstantItem(gridW * 0.02f)
                    .BorderRight(0.8f).BorderColor(black).Text("");

                foreach (var c in cols)
                {
                    // Columns use ConstantItem, so each one is exactly gridW × width ÷ weight
                    // points; with weight 7.6 the Amount column is 402 × 1.5 ÷ 7.6 ≈ 79.3 points.
                    var cell = r.ConstantItem(gridW * c.Width / weight)
                        .BorderRight(0.8f).BorderColor(black)
                        .Padding(1);
                    (c.Right ? cell.AlignRight() : cell)
                        .Text(c.Heading)
                        .FontSize(7.5f).Bold().WrapAnywhere();
                }
            });

            // The line area keeps its fixed height whatever the line count; only rowH and the font
            // adapt to the number of lines.
            col.Item().BorderTop(0.8f).BorderColor(black).Height(gridH - 13f).Column(rows =>
            {
                foreach (var line in m.Lines)
                {
                    // Every line row has the same height rowH, so n lines take n × rowH points of
                    // the area.
                    rows.Item().Height(rowH).Row(r =>
                    {
                        r.ConstantItem(gridW * 0.02f).BorderRight(0.8f).BorderColor(black);

                        foreach (var c in cols)
                        {
                            // Each line cell uses the column's own font when set, otherwise the
                            // computed one.
                            var cell = r.ConstantItem(gridW * c.Width / weight)
                                .BorderRight(0.8f).BorderColor(black)
                                .PaddingHorizontal(1);
                            (c.Right ? cell.AlignRight() : cell)
                                .Text(c.Value(line)).FontSize(c.Font > 0 ? c.Font : font);
                        }
                    });
                }
            });

            // The totals row is 13 points high and prints each column's Sum text in bold at the
            // computed font.
            col.Item().BorderTop(0.8f).BorderColor(black).Height(13).Row(r =>
            {
                r.ConstantItem(gridW * 0.02f).BorderRight(0.8f).BorderColor(black);

                foreach (var c in cols)
                {
                    var cell = r.ConstantItem(gridW * c.Width / weight)
                        .BorderRight(0.8f).BorderColor(black)
                        .PaddingHorizontal(1);
                    (c.Right ? cell.AlignRight() : cell)
                        .Text(c.Sum).FontSize(font).Bold();
                }
            });

            // Charge rows follow the totals row in the order of m.Charges, each separated by a
            // thinner 0.5-point rule.
            foreach (var charge in charges)
            {
                col.Item().BorderTop(0.5f).BorderColor(black).PaddingHorizontal(2).Row(r =>
                {
                    r.RelativeItem().Text(charge.Label).FontSize(font);
                    // The charge amount is given the Amount column's width, gridW × 1.5 ÷ weight,
                    // and right-aligned within it.
                    r.ConstantItem(gridW * 1.5f / weight).AlignRight().Text(charge.Amount).FontSize(font);
                });
            }
        });
    }

    /// <summary>
    /// Form I sheet — a 1.2pt black-bordered rectangle holding, in fixed order, a top block
    /// (Book No. + Date), the items grid, and the "Description of Supply" and totals at full
    /// content width below the table.
    /// </summary>
    private static void FormIContent(PageDescriptor page, DocumentPrintModel m, string copyLabel, bool twice) => HalfPageSheet(page, twice, host => FormIBlock(host, m, copyLabel));

    private static void FormIBlock(IContainer host, DocumentPrintModel m, string copyLabel)
    {
        var black = QuestPDF.Helpers.Colors.Black;
        // The deductions panel reads Charges[0..4]: a document with fewer charge rows prints them blank.
        while (m.Charges.Count < 5) m.Charges.Add(new DocumentPrintModel.AmountRow());

        // A 1.2-point black border encloses the top block, item grid and supply/totals block in
        // that fixed order.
        host.Border(1.2f).BorderColor(black).Column(col =>
        {
            // Top block: the party (left), the number + Date (right column).
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Row(r =>
                {
                    // The party name takes one third of the row and sits at its bottom edge, level
                    // with the lower of the two boxes beside it.
                    r.RelativeItem(1.0f).AlignBottom().Text(m.PartyName).Bold().FontSize(8f);

                    // The right two-thirds hold the number box above the date box, each 7 mm high,
                    // with the date box indented 4 mm.
                    r.RelativeItem(2.0f).PaddingRight(4, Unit.Millimetre).Column(c =>
                    {
                        c.Item().Border(0.5f).BorderColor(black).Height(7, Unit.Millimetre).Text(m.DocNo).FontSize(8f);
                        c.Item().PaddingLeft(4, Unit.Millimetre).Border(0.5f).BorderColor(black).Height(7, Unit.Millimetre).Text(m.DocDate).FontSize(8f);
                    });
                });

            // Items block.
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Table(table =>
                {
                    // toMemo is the inward/outward flag; when it is off the grid gains an extra
                    // Gate Pass column.
                    var toMemo = m.IsInwardOutward;
                    var printDisplayLr = m.IsFormJ && m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Buyer));
                    var printGpNo = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.GatePassNo));

                    // Column definitions, header calls and DetailRow calls must add the same
                    // optional columns in the same order, because each DetailRow call takes the
                    // next column number. With a gate-pass column and toMemo off but no purchaser,
                    // Unit is column 4: Commodity 1, GP.No. 2, Gate Pass 3.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(2f);

                        if (printDisplayLr)
                            c.RelativeColumn(1.9f);

                        if (printGpNo)
                            c.RelativeColumn(1.0f);

                        if (!toMemo)
                            c.RelativeColumn(1.4f);

                        c.RelativeColumn(1.0f); // Unit
                        c.RelativeColumn(0.7f); // Pack
                        c.RelativeColumn(0.8f); // Extra
                        c.RelativeColumn(1.0f); // Quantity
                        c.RelativeColumn(1.0f); // Rate
                        c.RelativeColumn(1.5f); // Amount
                    });

                    // Header cells are placed left to right in call order, one per defined column.
                    table.Header(h =>
                    {
                        HeaderCell(h.Cell(), "Commodity");

                        if (printDisplayLr)
                            HeaderCell(h.Cell(), "Purchaser");

                        if (printGpNo)
                            HeaderCell(h.Cell(), "GP.No.");

                        if (!toMemo)
                            HeaderCell(h.Cell(), "Gate Pass");

                        HeaderCell(h.Cell(), "Unit", right: true);
                        HeaderCell(h.Cell(), "Pack", right: true);
                        HeaderCell(h.Cell(), "Extra", right: true);
                        HeaderCell(h.Cell(), "Quantity", right: true);
                        HeaderCell(h.Cell(), "Rate", right: true);
                        HeaderCell(h.Cell(), "Amount", right: true);
                    });

                    // Each DetailRow fills one column downward: row 1 holds the first value (here
                    // the company name under Commodity), rows 2 onward the lines, and the totals
                    // cell, when given, goes just below. With three lines the column fills rows
                    // 1–4 and "Total" lands in row 5.
                    DetailRow(table,
                        [m.CompanyName, .. m.Lines.Select(l => l.Item)], cell => cell.Text("Total").FontSize(8.5f));

                    // Optional columns start with "" so their first row is blank and their line
                    // values stay level with the other columns.
                    if (printDisplayLr)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.Buyer)]);

                    if (printGpNo)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.GatePassNo)]);

                    // This Gate Pass column is filled from each line's GatePassNo.
                    if (!toMemo)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.GatePassNo)]);

                    // The Unit column's first row carries m.Series and its totals cell
                    // m.TotalBags; columns without a totals lambda leave that cell empty.
                    DetailRow(table,
                        [m.Series, .. m.Lines.Select(l => l.Bags)], cell => cell.Text(m.TotalBags).FontSize(8.5f));
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Pack)]);
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Extra)]);
                    // The Quantity column's first row carries the company GSTIN above the line
                    // quantities.
                    DetailRow(table,
                        [m.CompanyGstin, .. m.Lines.Select(l => l.Qty)], cell => cell.Text(m.TotalQty).FontSize(8.5f));
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Rate)]);
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Amount)], cell => cell.Text(m.GoodsTotal).FontSize(8.5f));
                });

            // Description of Supply + totals — full content width.
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Column(supply =>
                {
                    // The description box prints its caption and then one line per segment of
                    // GoodsDescription.
                    supply.Item().Border(0.5f).BorderColor(black).Padding(1, Unit.Millimetre)
                        .Column(c =>
                        {
                            c.Item().Text("Description of Supply").Bold().FontSize(8f);

                            // Segments are split on " | ", trimmed, and blank ones dropped, so
                            // "Salt | Brine" prints two lines and an empty GoodsDescription prints
                            // only the caption.
                            foreach (var seg in m.GoodsDescription.Split(" | ",
                                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                c.Item().Text(seg).FontSize(8f);
                        });

                    supply.Item().Border(0.5f).BorderColor(black).Padding(1, Unit.Millimetre)
                        .Column(c =>
                        {
                            // F is the panel's base size; the net row uses F − 0.8 for its label
                            // and F − 0.6 for its figures.
                            const float F = 7.8f;

                            // The deductions panel and its total appear only when the document is
                            // not inward/outward.
                            if (!m.IsInwardOutward)
                            {
                                c.Item().Row(r =>
                                {
                                    // The first row pairs PoNo with m.Commission; rows two to five
                                    // pair the next fields with Charges[1] to Charges[4], so
                                    // Charges[0] is not shown in this right-hand column.
                                    r.RelativeItem().Text(m.PoNo.BlankWhenEmpty()).FontSize(F);
                                    // With blankWhenZero on, a blank value or one that parses to
                                    // zero, such as "0.00", prints nothing.
                                    r.RelativeItem().Text(t => FormatAmount(m.Commission, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text(m.BuyerOrderDate.BlankWhenEmpty()).FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[1].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    // The purchase date stands out at 10 points, bold and
                                    // underlined, unlike the other left-hand values.
                                    r.RelativeItem().Text(m.PurchaseDate.BlankWhenEmpty())
                                        .Bold().FontSize(10).Underline();

                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[2].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    // An empty left cell keeps the amount in the right half,
                                    // aligned with the rows above.
                                    r.RelativeItem().Text("").FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[3].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("").FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[4].Amount, true, false, F, t));
                                });

                                // Each charge parses to its decimal value, or 0 when blank or
                                // unparsable; decimal.TryParse reads the text in the current
                                // culture.
                                decimal mandi = decimal.TryParse(m.Charges[0].Amount, out var v0) ? v0 : 0m;
                                decimal marketFee = decimal.TryParse(m.Charges[1].Amount, out var v1) ? v1 : 0m;
                                decimal others = decimal.TryParse(m.Charges[2].Amount, out var v2) ? v2 : 0m;
                                decimal serviceCharge = decimal.TryParse(m.Charges[3].Amount, out var v3) ? v3 : 0m;
                                decimal commission = decimal.TryParse(m.Charges[4].Amount, out var v4) ? v4 : 0m;
                                decimal papersDropped = 0m;

                                // When IsFormJPaperDrop is set an extra 18.60 per hundred of the
                                // Charges[4] value is added: 100 gives 18.60, 250 gives 46.50.
                                if (m.IsFormJPaperDrop)
                                    papersDropped = (commission * 18.60m) / 100;

                                // With charges 10, 5, 0, 2 and 100 and the flag set, the total is
                                // 10 + 5 + 0 + 2 + 100 + 18.60 = 135.60.
                                decimal totalDeductions = mandi + marketFee + others + serviceCharge + commission + papersDropped;

                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Total Deductions").Bold().FontSize(8.8f);

                                    // The total is formatted "0.00" and drawn bold at 9.5 points;
                                    // because blankWhenZero is on, a document with no deductions
                                    // shows nothing here.
                                    r.RelativeItem().Text(t => FormatAmount(totalDeductions.ToString("0.00"), true, true, 9.5f, t));
                                });
                            }

                            // Goods total, right-aligned and bold, and never blanked when zero.
                            c.Item().AlignRight().Text(t => FormatAmount(m.GoodsTotal, false, true, F, t));

                            // Every charge whose amount text is not blank follows in list order,
                            // including amounts that read zero, since blankWhenZero is off here.
                            foreach (var amt in m.Charges.Where(c => !string.IsNullOrWhiteSpace(c.Amount)))
                                c.Item().AlignRight().Text(t => FormatAmount(amt.Amount, false, false, F, t));
                            if (!m.IsInwardOutward)
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Net Amount").Bold().FontSize(F - 0.8f);

                                    // GrandTotal is parsed and reformatted to two decimals; text
                                    // that does not parse prints as 0.00.
                                    decimal netAmount = decimal.TryParse(m.GrandTotal, out var v) ? v : 0m;
                                    decimal mandi = decimal.TryParse(m.Charges[0].Amount, out var v0) ? v0 : 0m;
                                    decimal marketFee = decimal.TryParse(m.Charges[1].Amount, out var v1) ? v1 : 0m;
                                    decimal others = decimal.TryParse(m.Charges[2].Amount, out var v2) ? v2 : 0m;
                                    decimal serviceCharge = decimal.TryParse(m.Charges[3].Amount, out var v3) ? v3 : 0m;
                                    decimal commission = decimal.TryParse(m.Charges[4].Amount, out var v4) ? v4 : 0m;
                                    decimal papersDropped = 0m;

                                    if (m.IsFormJPaperDrop)
                                    {
                                        papersDropped = (commission * 18.6m) / 100;
                                    }

                                    // The row shows the net amount and then, on a light grey
                                    // background, the same deductions sum recomputed from
                                    // Charges[0..4].
                                    if (m.IsFormJPaperDrop)
                                    {
                                        r.RelativeItem().AlignRight().Text(netAmount.ToString("0.00")).Bold().FontSize(F - 0.6f);
                                        r.RelativeItem().AlignRight().Text((mandi + marketFee + others + serviceCharge + commission + papersDropped).ToString("0.00")).BackgroundColor(Colors.Grey.Lighten3).Bold().FontSize(F - 0.6f);
                                    }
                                    else
                                    {
                                        r.RelativeItem().AlignRight().Text(netAmount.ToString("0.00")).Bold().FontSize(F - 0.6f);
                                        r.RelativeItem().AlignRight().Text((mandi + marketFee + others + serviceCharge + commission + papersDropped).ToString("0.00")).BackgroundColor(Colors.Grey.Lighten3).Bold().FontSize(F - 0.6f);
                                    }
                                });
                            }
                            else
                            {
                                // On inward/outward documents GrandTotal prints exactly as
                                // recorded, without parsing or reformatting.
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("NET AMT").Bold().FontSize(F - 0.8f);
                                    r.RelativeItem().AlignRight().Text(m.GrandTotal).Bold().FontSize(F - 0.6f);
                                });
                            }
                        });
                });
        });
    }

    // The memo-layout renderer: a body panel centred across the page, label-anchored rows
    // for the document fields, then the item block and the delivery/element fields.
    private static void MemoContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        var black = QuestPDF.Helpers.Colors.Black;
        var purchase = m.IsPurchaseDoc;

        page.Content().Column(outer =>
        {
            outer.Item().Column(col =>
            {
                // The band is at least 150 points tall, and its row is aligned to the bottom with
                // 8 points of space beneath.
                col.Item().MinHeight(150).AlignBottom().PaddingBottom(8).Row(r =>
                {
                    r.RelativeItem(); // left 25% empty
                    // The empty relative items on either side weigh 1 each against the body's 2,
                    // so the body takes half the width and is centred.
                    r.RelativeItem(2).ExtendVertical().AlignTop().Column(body =>
                    {
                        // An empty label with no bottom rule gives a boxed row, and the value
                        // "BrillMark" draws the mark instead of text.
                        MemoRow(body, "", "BrillMark", black);
                        body.Item().AlignCenter().Text(m.CompanyName).FontSize(10).Bold();

                        // The city row appears when either the city or the state code is present.
                        if (!string.IsNullOrWhiteSpace(m.PartyCity) || !string.IsNullOrWhiteSpace(m.PartyStateCode))
                        {
                            body.Item().Padding(2).Border(0.5f).BorderColor(black).Row(cityRow =>
                            {
                                cityRow.RelativeItem().Text("FromCity").FontSize(8).Bold();
                                // A state code that does not parse as a number becomes 0.
                                decimal v = decimal.TryParse(m.PartyStateCode, out var n) ? n : 0m;
                                // Only the letters of PartyCity are kept; spaces, digits and
                                // punctuation are dropped.
                                var numerical = new string((from ch in m.PartyCity where char.IsLetter(ch) select ch).ToArray());
                                // The state code is formatted with two digits: city "Pune 1" and
                                // state code "7" print "Pune-07"; a blank city with "27" prints
                                // "-27".
                                cityRow.ConstantItem(22).AlignRight().Text($"{numerical}-{v:00}").FontSize(8).Bold();
                            });
                        }

                        // The memo-number row is left out when DocNo is blank, while the date row
                        // always prints.
                        if (!string.IsNullOrWhiteSpace(m.DocNo))
                            MemoRow(body, "DocNoMemo", m.DocNo, black);

                        MemoRow(body, "DateMemo", m.DocDate, black);

                        // The vehicle row appears when either the transporter or the vehicle
                        // number is present, but its value is always VehicleNo, so a transporter
                        // alone gives a row with a blank value.
                        if (!string.IsNullOrWhiteSpace(m.TransporterName) || !string.IsNullOrWhiteSpace(m.VehicleNo))
                            MemoRow(body, "VehicleMemo", m.VehicleNo, black);

                        MemoRow(body, "PartyMemo", m.PartyName, black);
                        // Rows with an empty label and a bottom rule continue the party block:
                        // only a 0.5-point rule under each, no box.
                        if (!string.IsNullOrWhiteSpace(m.PartyAddress))
                            MemoRow(body, "", m.PartyAddress, black, bottom: 0.5f);

                        if (!string.IsNullOrWhiteSpace(m.PartyCity))
                            MemoRow(body, "", m.PartyCity, black, bottom: 0.5f);

                        // The party GSTIN is printed only on purchase documents.
                        if (m.IsPurchaseDoc && !string.IsNullOrWhiteSpace(m.PartyGstin))
                            MemoRow(body, "", m.PartyGstin, black, bottom: 0.5f);

                        // The item table — every cell is a data point.
                        body.Item().Column(items =>
                        {
                            // blockH is the unit for every height in the item table, heading and
                            // cells alike.
                            const int blockH = 13;
                            // There are six weights, and the heading list and value columns zip
                            // against them by position, so all three must stay the same length.
                            float[] weights = [1f, 0.80f, 3f, 0.80f, 1.2f, 1.45f];

                            // One 13-point heading row, each caption with a top rule; the local
                            // MemoIBorder supplies that rule.
                            items.Item().Height(blockH).Row(row =>
                            {
                                foreach (var (weight, heading) in weights.Zip<float, string>(
                                ["Qty", "Unit", "Description", "Pack", "Rate", "Amount"]))
                                    row.RelativeItem(weight).Element(MemoIBorder).Element(DetailCell).Text(heading).FontSize(8).Bold();

                                IContainer MemoIBorder(IContainer container) => container.BorderTop(0.5f).BorderColor(black);
                            });

                            // The value box is 12 blocks = 156 points high, ruled left and right
                            // at 0.8 points and closed by a heavier 1.5-point bottom rule.
                            items.Item().BorderLeft(0.8f).BorderRight(0.8f).BorderBottom(1.5f).BorderColor(black).Height(blockH * 12).Row(row =>
                            {
                                // Each column lists its lines' values, then its total: the first
                                // two fill the top two cells and any further values split the
                                // third cell. Missing values print blank.
                                foreach (var (weight, vals, bold) in weights.Zip<float, string[], bool>(
                                [
                                    [.. m.Lines.Select(l => l.Qty), m.TotalQty],
                                    [.. m.Lines.Select(l => l.Unit), distinctUnit(m.Lines)],
                                    [.. m.Lines.Select(l => l.Item)],
                                    [.. m.Lines.Select(l => l.Pack)],
                                    [.. m.Lines.Select(l => l.Rate)],
                                    [.. m.Lines.Select(l => l.Amount), m.GoodsTotal],
                                ],
                                [true, true, false, false, false, true]))
                                    row.RelativeItem(weight).Column(cell =>
                                    {
                                        // ElementAtOrDefault returns null past the end, which
                                        // becomes "" and then a single space, so a missing value
                                        // still prints a blank line. Qty "5", "3" with total "8"
                                        // fills the first two cells with 5 and 3 and puts 8 alone
                                        // in the third.
                                        cell.Item().Height(blockH).Element(MemoBorderTop).Element(MemoBorderBottom).Element(DetailCell).AlignCenter().Text((vals.ElementAtOrDefault(0) ?? "").BlankWhenEmpty())
                                            .FontSize(6.7f).SemiBold().Style(bold ? TextStyle.Default.SemiBold() : TextStyle.Default).WrapAnywhere();

                                        cell.Item().Height(blockH).Element(MemoBorderBottom).Element(DetailCell).AlignCenter().Text((vals.ElementAtOrDefault(1) ?? "").BlankWhenEmpty())
                                            .FontSize(6.7f).SemiBold().Style(bold ? TextStyle.Default.SemiBold() : TextStyle.Default).WrapAnywhere();

                                        // The third cell holds every value after the first two
                                        // side by side; with three lines, Qty "5", "3", "2" and
                                        // total "10" put 5 and 3 above and split "2" and "10"
                                        // across the third cell.
                                        cell.Item().Height(blockH).Element(MemoBorderTop).Element(MemoBorderBottom).Element(MemoBorderClear).Element(DetailCell)
                                            .Row(row =>
                                            {
                                                const int count = 2;

                                                // Each extra value gets the same relative weight
                                                // 1/count = 0.5, so however many there are they
                                                // share the cell equally; count does not limit them.
                                                foreach (var item in vals.Skip(2))
                                                    row.RelativeItem(1f / count).Element(MemoBorderBottom).Element(c => c.Element(DetailCell).AlignCenter().Text((item ?? "").BlankWhenEmpty())
                                                    .FontSize(6.7f).SemiBold().Style(bold ? TextStyle.Default.SemiBold() : TextStyle.Default));
                                            });

                                        // Five filler cells follow the three value cells, so each
                                        // column uses 8 × 13 = 104 points of the 156-point box.
                                        for (var i = 0; i < 5; i++)
                                            cell.Item().Height(blockH).Element(c => blockH == m.Lines.Count * 5 ? MemoBorderTopBottom(c) : MemoBorderTop(c)).Element(DetailCell);
                                    });
                            });

                            // Delivery + the village (Station), state code, nearest mandi and elements.
                            const int TotalMemoFields = 5;
                            // Element(s) lists every charge as "Label: Amount", one per line,
                            // joined with the platform newline.
                            var fields = new[] { ("Delivery", ""), ("Station", m.PartyCity), ("State Code", m.PartyStateCode), ("Mandi Code", m.MandiCode), ("Element(s)", string.Join(Environment.NewLine, m.Charges.Select(c => $"{c.Label}: {c.Amount}"))) };

                            // Each field prints only its value, centred and bold; the MinHeight
                            // keeps a blank value, such as Delivery's, one block high.
                            foreach (var (title, value) in fields)
                            {
                                items.Item().Element(c => blockH == m.Lines.Count * TotalMemoFields ? MemoBorderTop(c) : MemoBorderBottom(MemoBorderTopBottom(c)))
                                    .MinHeight(blockH).AlignCenter().Text(value).FontSize(7).Bold();
                            }
                        });
                    });
                    r.RelativeItem(); // right 25% empty
                });
            });
        });
    }

    // Debit / credit note — titled by purchase (debit) or sale (credit).
    private static void NoteContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        var black = QuestPDF.Helpers.Colors.Black;
        var purchase = m.IsPurchaseDoc;
        // Purchase documents print as a debit note, all others as a credit note.
        var title = purchase ? "Debit Note" : "Credit Note";

        page.Content().Column(col =>
        {
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(title).FontSize(13).Bold();
                // The copy label sits at the top right, in a 160-point slot, only when it has
                // text.
                if (!string.IsNullOrWhiteSpace(copyLabel))
                    r.ConstantItem(160).AlignRight().Text(copyLabel).FontSize(8).Italic();
            });
            col.Item().Text($"{m.DocNo}   ·   {m.DocDate}").FontSize(9);
            if (!string.IsNullOrWhiteSpace(m.PartyName))
                col.Item().Text(m.PartyName).FontSize(9).SemiBold();
            // The GSTIN line is printed whenever the party has one, on debit and credit notes
            // alike.
            if (!string.IsNullOrWhiteSpace(m.PartyGstin))
                col.Item().Text(m.PartyGstin).FontSize(8);
            col.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(black);

            // Four relative columns, 3 : 1 : 1 : 1.5, give Item half the width.
            col.Item().PaddingTop(6).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(3f);   // Item
                    c.RelativeColumn(1f);   // Qty
                    c.RelativeColumn(1f);   // Rate
                    c.RelativeColumn(1.5f); // Amount
                });

                table.Header(h =>
                {
                    h.Cell().BorderBottom(0.8f).BorderColor(black).Text("Item").FontSize(8).SemiBold();
                    h.Cell().BorderBottom(0.8f).BorderColor(black).AlignRight().Text("Qty").FontSize(8).SemiBold();
                    h.Cell().BorderBottom(0.8f).BorderColor(black).AlignRight().Text("Rate").FontSize(8).SemiBold();
                    h.Cell().BorderBottom(0.8f).BorderColor(black).AlignRight().Text("Amount").FontSize(8).SemiBold();
                });

                // Each line adds four cells, placed left to right into the four columns, so one
                // line makes one table row.
                foreach (var line in m.Lines)
                {
                    table.Cell().PaddingVertical(1.5f).Text(line.Item).FontSize(8.5f);
                    table.Cell().PaddingVertical(1.5f).AlignRight().Text(line.Qty).FontSize(8.5f);
                    table.Cell().PaddingVertical(1.5f).AlignRight().Text(line.Rate).FontSize(8.5f);
                    table.Cell().PaddingVertical(1.5f).AlignRight().Text(line.Amount).FontSize(8.5f);
                }
            });

            // Net Amount is GrandTotal printed as recorded, under a 0.8-point rule.
            col.Item().PaddingTop(4).BorderTop(0.8f).BorderColor(black).Row(r =>
            {
                r.RelativeItem().Text("Net Amount").Bold().FontSize(9);
                r.RelativeItem().AlignRight().Text(m.GrandTotal).Bold().FontSize(9);
            });
        });
    }

    // Challan (in/out) — the item table drops the rate/amount columns the tax books show.
    private static void ChallanContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        // The layout reads Charges[0..1]: a document with fewer charge rows prints them blank.
        while (m.Charges.Count < 2) m.Charges.Add(new DocumentPrintModel.AmountRow());
        var black = QuestPDF.Helpers.Colors.Black;
        // io is the inward/outward flag; it adds a city row, can replace the item table with a
        // note, and blanks the InOut column.
        var io = m.IsInwardOutward;
        // Item names are de-duplicated in first-seen order and joined: lines "Salt", "Brine",
        // "Salt" give "Salt, Brine".
        var items = string.Join(", ", m.Lines.Select(l => l.Item).Distinct());

        page.Content().Column(col =>
        {
            // The company name heads the challan, centred above the bordered detail box.
            col.Item().AlignCenter().Text(m.CompanyName).FontSize(12).Bold();
            col.Item().PaddingTop(2, Unit.Millimetre)
                .Border(0.8f).BorderColor(black)
                .Column(detail =>
                {
                    // First detail row: city at the left, document number at the right.
                    detail.Item().BorderBottom(0.8f).BorderColor(black)
                        .PaddingHorizontal(1.5f, Unit.Millimetre)
                        .Row(r =>
                        {
                            r.RelativeItem().Text(m.PartyCity);
                            r.RelativeItem().AlignRight().Text(m.DocNo);
                        });

                    // Party name with TranCode beside it; TranCode is centred unless it contains
                    // '/'.
                    detail.Item().BorderBottom(0.8f).BorderColor(black)
                        .Element(c => StationCell(c, m.PartyName, m.TranCode));

                    detail.Item().BorderBottom(0.8f).BorderColor(black)
                        .Row(r =>
                        {
                            r.RelativeItem().Element(c => StationCell(c, m.PartyGstin));
                            // Number with date; a date containing '/' is right-aligned.
                            r.RelativeItem().Element(c => StationCell(c, m.DocNo, m.DocDate));
                        });

                    if (io)
                    {
                        detail.Item().BorderBottom(0.8f).BorderColor(black)
                            .Row(r =>
                            {
                                r.RelativeItem().Border(0.8f).BorderColor(black).PaddingHorizontal(1.5f, Unit.Millimetre)
                                    .Text(m.PartyCity);
                                // Passing "BrillMark" as third makes the GSTIN right-aligned after
                                // the state code; if the state code is "" only the GSTIN prints,
                                // right-aligned.
                                r.RelativeItem().Border(0.8f).BorderColor(black)
                                    .Element(c => StationCell(c, m.PartyStateCode, m.PartyGstin, "BrillMark"));
                            });
                    }

                    // Kachcha notes get no item table; the disclosure line stands alone.
                    if (io && m.IsUnregistered)
                    {
                        // For inward/outward documents of an unregistered party the note alone
                        // fills the box, centred at 7 points bold.
                        detail.Item().PaddingHorizontal(1.5f, Unit.Millimetre).PaddingVertical(3, Unit.Millimetre)
                            .AlignCenter().Text(m.Note)
                            .FontSize(7f).Bold();
                    }
                    else
                    {
                        // Cells are auto-placed left to right, so each of the table's rows must
                        // make exactly 11 ChallanCell calls or every later cell shifts one place.
                        detail.Item().Table(t =>
                        {
                            // "Item" takes the slack the dropped rate/amount columns free up.
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2.4f); // Item
                                c.RelativeColumn(0.8f); // Bags
                                c.RelativeColumn(1.1f); // Challan
                                c.RelativeColumn(0.9f); // Qty
                                c.RelativeColumn(0.9f); // Unit
                                c.RelativeColumn(0.8f); // HSN
                                c.RelativeColumn(1.3f); // Course
                                c.RelativeColumn(1.0f); // Fuel
                                c.RelativeColumn(1.0f); // Toll
                                c.RelativeColumn(0.8f); // InOut
                                c.RelativeColumn(0.7f); // Gate GST
                            });

                            ChallanCell(t.Cell(), "Item", header: true);
                            ChallanCell(t.Cell(), "Bags", header: true);
                            ChallanCell(t.Cell(), "Challan", header: true);
                            ChallanCell(t.Cell(), "Qty", header: true);
                            ChallanCell(t.Cell(), "Unit", header: true);
                            // The sixth column is HSN when ShowHsn is set, otherwise PAN; the
                            // eighth and ninth are headed by the first two charges.
                            ChallanCell(t.Cell(), m.ShowHsn ? "HSN" : "PAN", header: true);
                            ChallanCell(t.Cell(), "Course", header: true);
                            ChallanCell(t.Cell(), m.Charges[0].Label, header: true);
                            ChallanCell(t.Cell(), m.Charges[1].Label, header: true);
                            // On inward/outward documents the InOut heading and its value are both
                            // blank.
                            ChallanCell(t.Cell(), io ? "" : "InOut", header: true);
                            ChallanCell(t.Cell(), m.ShowHsn ? "Gate GST" : "GSTIN", header: true);

                            // The value row prints document-level figures, not per-line values:
                            // joined item names, total bags, challan, total quantity and the
                            // single unit distinctUnit returns.
                            ChallanCell(t.Cell(), items);
                            ChallanCell(t.Cell(), m.TotalBags);
                            ChallanCell(t.Cell(), m.Challan);
                            ChallanCell(t.Cell(), m.TotalQty);
                            ChallanCell(t.Cell(), distinctUnit(m.Lines));
                            ChallanCell(t.Cell(), m.ShowHsn ? m.Hsn : m.PanNo);
                            ChallanCell(t.Cell(), m.CourseCode);
                            // The two charge columns show Charges[0] and Charges[1], whose labels
                            // head them; the padding above guarantees both exist.
                            ChallanCell(t.Cell(), m.Charges[0].Amount);
                            ChallanCell(t.Cell(), m.Charges[1].Amount);
                            // Outside inward/outward the challan value repeats here, as a single
                            // space when blank.
                            ChallanCell(t.Cell(), io ? "" : m.Challan.BlankWhenEmpty());
                            ChallanCell(t.Cell(), m.ShowHsn ? m.GateGst : m.PartyGstin);

                            // A third row is added when HSN is shown or the document is not
                            // inward/outward.
                            if (m.ShowHsn || !io)
                            {
                                ChallanCell(t.Cell(), m.ShowHsn ? "Sale" : "");
                                ChallanCell(t.Cell(), m.ShowHsn ? "Purchase" : "");
                                // With ShowHsn set this cell holds InString for inward/outward
                                // documents and the joined item names otherwise; without ShowHsn
                                // it holds the challan.
                                ChallanCell(t.Cell(), m.ShowHsn ? io ? m.InString : items : m.Challan);
                                ChallanCell(t.Cell(), "");
                                ChallanCell(t.Cell(), "");
                                // Without ShowHsn this branch only runs outside inward/outward, so
                                // the cell holds the challan.
                                ChallanCell(t.Cell(), m.ShowHsn ? "" : io ? "" : m.Challan);
                                ChallanCell(t.Cell(), "");
                                ChallanCell(t.Cell(), "");
                                ChallanCell(t.Cell(), "");
                                ChallanCell(t.Cell(), "");
                                ChallanCell(t.Cell(), "");
                            }
                        });
                    }
                });

            // The copy label prints under the box in the 7.5-point DetailStyle; a blank label
            // becomes a space so the line keeps its height.
            col.Item().PaddingHorizontal(1.5f, Unit.Millimetre).PaddingTop(1, Unit.Millimetre)
                .DefaultTextStyle(DetailStyle)
                .Text(copyLabel.BlankWhenEmpty());
        });

        // A bordered cell: an empty first shows second right-aligned alone, "BrillMark" as first
        // draws the mark, and anything else prints first with an optional second beside it. third
        // is read only as an alignment flag.
        void StationCell(IContainer container, string? first = null, string? second = null, string third = "") => container.Border(0.8f).BorderColor(black).PaddingHorizontal(1.5f, Unit.Millimetre)
                .Element(c =>
                {
                    if (first == "")
                        c.AlignRight().Text(second);
                    else if (first == "BrillMark")
                        MiniBrillMark(c);
                    else
                        c.Row(r =>
                        {
                            r.RelativeItem().Text(first);

                            if (!string.IsNullOrWhiteSpace(second))
                            {
                                // second is right-aligned when third is non-empty or it contains
                                // '/', otherwise centred: "D-12" is centred, "12/4" right-aligned.
                                bool date = third != "" || second.Contains('/');

                                if (date)
                                    r.RelativeItem().AlignRight().Text(second);
                                else
                                    r.RelativeItem().AlignCenter().Text(second);
                            }
                        });
                });
    }

    private static void FormJContent(PageDescriptor page, DocumentPrintModel m, string copyLabel, bool twice) => HalfPageSheet(page, twice, host => FormJBlock(host, m, copyLabel));

    /// <summary>
    /// Builds one Form J sheet with the same structure as FormIBlock: party and number/date top
    /// block, column-filled item grid, then the description, deductions and net panel. copyLabel is
    /// accepted but not printed.
    /// </summary>
    private static void FormJBlock(IContainer host, DocumentPrintModel m, string copyLabel)
    {
        var black = QuestPDF.Helpers.Colors.Black;
        // The deductions panel reads Charges[0..4]: a document with fewer charge rows prints them blank.
        while (m.Charges.Count < 5) m.Charges.Add(new DocumentPrintModel.AmountRow());

        // A 1.2-point outer border encloses all three blocks in fixed order.
        host.Border(1.2f).BorderColor(black).Column(col =>
        {
            // Top block: the party (left), the number + Date (right column).
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Row(r =>
                {
                    r.RelativeItem(1.0f).AlignBottom().Text(m.PartyName).Bold().FontSize(8f);

                    r.RelativeItem(2.0f).PaddingRight(4, Unit.Millimetre).Column(c =>
                    {
                        c.Item().Border(0.5f).BorderColor(black).Height(7, Unit.Millimetre).Text(m.DocNo).FontSize(8f);
                        c.Item().PaddingLeft(4, Unit.Millimetre).Border(0.5f).BorderColor(black).Height(7, Unit.Millimetre).Text(m.DocDate).FontSize(8f);
                    });
                });

            // Items block.
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Table(table =>
                {
                    // When the document is not inward/outward the grid gains the Gate Pass column,
                    // so column definitions, header and DetailRow calls each add it at the same
                    // position.
                    var toMemo = m.IsInwardOutward;
                    // The purchaser column needs both a Form J document and a line with a buyer.
                    var printDisplayLr = m.IsFormJ && m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Buyer));
                    var printGpNo = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.GatePassNo));

                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(2f);

                        if (printDisplayLr)
                            c.RelativeColumn(1.9f);

                        if (printGpNo)
                            c.RelativeColumn(1.0f);

                        if (!toMemo)
                            c.RelativeColumn(1.4f);

                        c.RelativeColumn(1.0f); // Unit
                        c.RelativeColumn(0.7f); // Pack
                        c.RelativeColumn(0.8f); // Extra
                        c.RelativeColumn(1.0f); // Quantity
                        c.RelativeColumn(1.0f); // Rate
                        c.RelativeColumn(1.5f); // Amount
                    });

                    table.Header(h =>
                    {
                        HeaderCell(h.Cell(), "Commodity");

                        if (printDisplayLr)
                            HeaderCell(h.Cell(), "Purchaser");

                        if (printGpNo)
                            HeaderCell(h.Cell(), "GP.No.");

                        if (!toMemo)
                            HeaderCell(h.Cell(), "Gate Pass");

                        HeaderCell(h.Cell(), "Unit", right: true);
                        HeaderCell(h.Cell(), "Pack", right: true);
                        HeaderCell(h.Cell(), "Extra", right: true);
                        HeaderCell(h.Cell(), "Quantity", right: true);
                        HeaderCell(h.Cell(), "Rate", right: true);
                        HeaderCell(h.Cell(), "Amount", right: true);
                    });

                    // The first DetailRow call takes column 1; each later call takes the next
                    // column, whatever the column definitions say.
                    DetailRow(table,
                        [m.CompanyName, .. m.Lines.Select(l => l.Item)], cell => cell.Text("Total").FontSize(8.5f));

                    if (printDisplayLr)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.Buyer)]);

                    if (printGpNo)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.GatePassNo)]);

                    // The Gate Pass column that the header and column list add outside the memo.
                    if (!toMemo)
                        DetailRow(table, ["", .. m.Lines.Select(l => l.GatePassNo)]);

                    DetailRow(table,
                        [m.Series, .. m.Lines.Select(l => l.Bags)], cell => cell.Text(m.TotalBags).FontSize(8.5f));
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Pack)]);
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Extra)]);
                    DetailRow(table,
                        [m.CompanyGstin, .. m.Lines.Select(l => l.Qty)], cell => cell.Text(m.TotalQty).FontSize(8.5f));
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Rate)]);
                    DetailRow(table,
                        ["", .. m.Lines.Select(l => l.Amount)], cell => cell.Text(m.GoodsTotal).FontSize(8.5f));
                });

            // Description of Supply + totals — full content width.
            col.Item().PaddingLeft(3, Unit.Millimetre).PaddingRight(3, Unit.Millimetre)
                .PaddingTop(1, Unit.Millimetre).PaddingBottom(2, Unit.Millimetre)
                .Column(supply =>
                {
                    supply.Item().Border(0.5f).BorderColor(black).Padding(1, Unit.Millimetre)
                        .Column(c =>
                        {
                            c.Item().Text("Description of Supply").Bold().FontSize(8f);

                            // Blank segments of GoodsDescription are dropped, and each remaining
                            // one is trimmed and printed on its own line.
                            foreach (var seg in m.GoodsDescription.Split(" | ",
                                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                c.Item().Text(seg).FontSize(8f);
                        });

                    supply.Item().Border(0.5f).BorderColor(black).Padding(1, Unit.Millimetre)
                        .Column(c =>
                        {
                            const float F = 7.8f;

                            // The deductions rows and their total are skipped on inward/outward
                            // documents, leaving only the goods total, the charge amounts and NET
                            // AMT.
                            if (!m.IsInwardOutward)
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text(m.PoNo.BlankWhenEmpty()).FontSize(F);
                                    // The top right-hand figure is m.Commission; Charges[1] to
                                    // Charges[4] fill the rows beneath.
                                    r.RelativeItem().Text(t => FormatAmount(m.Commission, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text(m.BuyerOrderDate.BlankWhenEmpty()).FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[1].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text(m.PurchaseDate.BlankWhenEmpty())
                                        .Bold().FontSize(10).Underline();

                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[2].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("").FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[3].Amount, true, false, F, t));
                                });
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("").FontSize(F);
                                    r.RelativeItem().Text(t => FormatAmount(m.Charges[4].Amount, true, false, F, t));
                                });

                                // Charges that are blank or do not parse count as 0 in the total
                                // below.
                                decimal mandi = decimal.TryParse(m.Charges[0].Amount, out var v0) ? v0 : 0m;
                                decimal marketFee = decimal.TryParse(m.Charges[1].Amount, out var v1) ? v1 : 0m;
                                decimal others = decimal.TryParse(m.Charges[2].Amount, out var v2) ? v2 : 0m;
                                decimal serviceCharge = decimal.TryParse(m.Charges[3].Amount, out var v3) ? v3 : 0m;
                                decimal commission = decimal.TryParse(m.Charges[4].Amount, out var v4) ? v4 : 0m;
                                decimal papersDropped = 0m;

                                // With the flag set, a Charges[4] value of 50 adds 50 × 18.60 ÷
                                // 100 = 9.30.
                                if (m.IsFormJPaperDrop)
                                    papersDropped = (commission* 18.60m ) / 100;

                                decimal totalDeductions = mandi + marketFee + others + serviceCharge + commission + papersDropped;

                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Total Deductions").Bold().FontSize(8.8f);

                                    // A zero total, formatted "0.00", is blanked because
                                    // blankWhenZero is on.
                                    r.RelativeItem().Text(t => FormatAmount(totalDeductions.ToString("0.00"), true, true, 9.5f, t));
                                });
                            }

                            c.Item().AlignRight().Text(t => FormatAmount(m.GoodsTotal, false, true, F, t));

                            // Only charges with non-blank amount text are listed, each
                            // right-aligned in list order.
                            foreach (var amt in m.Charges.Where(c => !string.IsNullOrWhiteSpace(c.Amount)))
                                c.Item().AlignRight().Text(t => FormatAmount(amt.Amount, false, false, F, t));

                            if (!m.IsInwardOutward)
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Net Amount").Bold().FontSize(F - 0.8f);

                                    // An unparsable GrandTotal prints as 0.00 in this row.
                                    decimal netAmount = decimal.TryParse(m.GrandTotal, out var v) ? v : 0m;
                                    decimal mandi = decimal.TryParse(m.Charges[0].Amount, out var v0) ? v0 : 0m;
                                    decimal marketFee = decimal.TryParse(m.Charges[1].Amount, out var v1) ? v1 : 0m;
                                    decimal others = decimal.TryParse(m.Charges[2].Amount, out var v2) ? v2 : 0m;
                                    decimal serviceCharge = decimal.TryParse(m.Charges[3].Amount, out var v3) ? v3 : 0m;
                                    decimal commission = decimal.TryParse(m.Charges[4].Amount, out var v4) ? v4 : 0m;
                                    decimal papersDropped = 0m;

                                    if (m.IsFormJPaperDrop)
                                    {
                                        papersDropped = (commission * 18.6m) / 100;
                                    }

                                    // The row shows the net amount and then, shaded, the
                                    // deductions sum recomputed from the five charges.
                                    if (m.IsFormJPaperDrop)
                                    {
                                        r.RelativeItem().AlignRight().Text(netAmount.ToString("0.00")).Bold().FontSize(F - 0.6f);
                                        r.RelativeItem().AlignRight().Text((mandi + marketFee + others + serviceCharge + commission + papersDropped).ToString("0.00")).BackgroundColor(Colors.Grey.Lighten3).Bold().FontSize(F - 0.6f);
                                    }
                                    else
                                    {
                                        r.RelativeItem().AlignRight().Text(netAmount.ToString("0.00")).Bold().FontSize(F - 0.6f);
                                        r.RelativeItem().AlignRight().Text((mandi + marketFee + others + serviceCharge + commission + papersDropped).ToString("0.00")).BackgroundColor(Colors.Grey.Lighten3).Bold().FontSize(F - 0.6f);
                                    }
                                });
                            }
                            else
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("NET AMT").Bold().FontSize(F - 0.8f);
                                    // Inward/outward documents print GrandTotal exactly as
                                    // recorded.
                                    r.RelativeItem().AlignRight().Text(m.GrandTotal).Bold().FontSize(F - 0.6f);
                                });
                            }
                        });
                });
        });
    }

    // --- Form I/J, memo and challan cells --------------------------------------

    /// <summary>A header cell of the Form I/J grid with its caption, right-aligned for amounts.</summary>
    private static void HeaderCell(IContainer c, string text, bool right = false)
    {
        // The container first passes through the single-argument HeaderCell overload; the caption
        // is then right-aligned when asked and set at 8.5 points semi-bold.
        var cell = HeaderCell(c);
        (right ? cell.AlignRight() : cell).Text(text).SemiBold().FontSize(8.5f);
    }

    /// <summary>Column number each Form I/J grid has reached, one DetailRow a column.</summary>
    private static readonly ConditionalWeakTable<TableDescriptor, StrongBox<uint>> DetailColumns = new();

    /// <summary>
    /// Fills the next column of the grid top to bottom: the label, one value a line, then the
    /// optional totals cell.
    /// </summary>
    private static void DetailRow(TableDescriptor table, string[] values, Action<IContainer>? total = null)
    {
        // GetOrCreateValue gives each table its own StrongBox starting at 0, so the first
        // DetailRow on a table writes column 1, the next column 2, and so on. ConditionalWeakTable
        // holds the counter without keeping the table descriptor alive.
        uint column = ++DetailColumns.GetOrCreateValue(table).Value;
        // values[i] goes to row i + 1 of this column, explicitly placed, so columns filled in any
        // order still line up row by row.
        for (int i = 0; i < values.Length; i++)
            table.Cell().Row((uint)i + 1).Column(column).PaddingVertical(1.5f).PaddingHorizontal(2)
                .Text(values[i]).FontSize(8.5f);
        // The totals cell goes directly below the last value, at row values.Length + 1, with a
        // 0.5-point rule above; three lines plus a label put it in row 5.
        if (total != null)
            total(table.Cell().Row((uint)values.Length + 1).Column(column).BorderTop(0.5f).BorderColor(Colors.Black)
                .PaddingVertical(1.5f).PaddingHorizontal(2));
    }

    /// <summary>An amount in the deductions panel: blank when zero where asked, bold where asked.</summary>
    private static void FormatAmount(string amount, bool blankWhenZero, bool bold, float size, TextDescriptor t)
    {
        // A value counts as zero when blank or when it parses to 0, so "0", "0.00" and "" all
        // qualify; text that does not parse is never zero.
        bool zero = string.IsNullOrWhiteSpace(amount) || (decimal.TryParse(amount, out var d) && d == 0);
        // Only when both blankWhenZero and zero hold is an empty span written; otherwise the text
        // is printed unchanged, not reformatted.
        var span = t.Span(blankWhenZero && zero ? "" : amount).FontSize(size);
        if (bold) span.Bold();
    }

    /// <summary>A space for an empty value, so that its line keeps its height.</summary>
    internal static string BlankWhenEmpty(this string? value) => string.IsNullOrWhiteSpace(value) ? " " : value;

    /// <summary>Captions of the memo's labelled rows.</summary>
    private static readonly Dictionary<string, string> MemoCaptions = new()
    {
        ["DocNoMemo"] = "Memo No.", ["DateMemo"] = "Date", ["VehicleMemo"] = "Vehicle No.", ["PartyMemo"] = "M/s"
    };

    /// <summary>
    /// A boxed row of the memo: its caption and value; "BrillMark" as the value draws the mark.
    /// Rows without a caption continue the one above, with a rule of <paramref name="bottom"/> under them.
    /// </summary>
    private static void MemoRow(ColumnDescriptor body, string label, string value, Color black, float bottom = 0)
    {
        // An empty label with a positive bottom gives a continuation row with only a bottom rule;
        // every other row, including an empty label with bottom 0, gets a full 0.5-point box.
        var box = label == "" && bottom > 0
            ? body.Item().PaddingHorizontal(2).BorderBottom(bottom).BorderColor(black)
            : body.Item().Padding(2).Border(0.5f).BorderColor(black);
        box.PaddingHorizontal(1.5f, Unit.Millimetre).Element(c =>
        {
            // The value "BrillMark" draws the mark and skips the caption and value entirely.
            if (value == "BrillMark") MiniBrillMark(c);
            else c.Row(r =>
            {
                // Labels not in MemoCaptions print as they are, so an empty label prints no
                // caption while its value still takes the right two-thirds.
                r.RelativeItem().Text(MemoCaptions.GetValueOrDefault(label, label)).FontSize(8).Bold();
                r.RelativeItem(2).AlignRight().Text(value).FontSize(8);
            });
        });
    }

    /// <summary>The mark's place on the memo; there is no art for it, so it is left blank.</summary>
    private static void MiniBrillMark(IContainer c) => c.Height(10);

    /// <summary>
    /// Body cells get 2 points of horizontal padding and are centred vertically in their
    /// fixed-height row.
    /// </summary>
    private static IContainer DetailCell(IContainer c) => c.PaddingHorizontal(2).AlignMiddle();
    private static IContainer MemoBorderTop(IContainer c) => c.BorderTop(0.5f).BorderColor(Colors.Black);
    private static IContainer MemoBorderBottom(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Black);
    private static IContainer MemoBorderTopBottom(IContainer c) => c.BorderTop(0.5f).BorderBottom(0.5f).BorderColor(Colors.Black);
    /// <summary>
    /// Returns the container unchanged, adding no border.
    /// </summary>
    private static IContainer MemoBorderClear(IContainer c) => c;

    /// <summary>
    /// The 7.5-point style used for the challan's copy label line.
    /// </summary>
    private static readonly TextStyle DetailStyle = TextStyle.Default.FontSize(7.5f);

    /// <summary>A boxed cell of the challan grid; header cells are bold.</summary>
    private static void ChallanCell(IContainer c, string text, bool header = false)
    {
        // Every challan cell is boxed with a 0.5-point black border; header cells use 7.5 points,
        // body cells 8.
        var t = c.Border(0.5f).BorderColor(Colors.Black).PaddingVertical(1.5f).PaddingHorizontal(2).Text(text).FontSize(header ? 7.5f : 8);
        // Bold is applied to header cells only, after the size is set.
        if (header) t.Bold();
    }
}
