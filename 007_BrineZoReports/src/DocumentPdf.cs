/*
 * Turns a DocumentPrintModel into QuestPDF output: a PDF file, 200-DPI page images, or several
 * vouchers merged into one file. Each entry point expands the copy labels through Sheets into one
 * document per label. BuildCopy then picks exactly one layout per copy by testing the model's kind
 * flags in a fixed order, and appends the goods-details and packing-list sheets behind it. Every
 * path sets the Community license before any document is built. The packing-list layout sizes its
 * columns from the text they will hold, narrows the party and particulars columns to fit A4, and
 * prints the lines grouped by item with subtotals and a total band.
 */
using BrineZo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>PDF layouts of the vouchers, bills and forms.</summary>
public static partial class DocumentPdf
{
    /// <summary>
    /// Margin of the appended goods-details and packing-list sheets. The packing-list width math
    /// subtracts 2 × 24 = 48 pt from the A4 width, so a change here must be matched there.
    /// </summary>
    const float SheetMargin = 24f;
    /// <summary>
    /// Left and right x limits, in points, on the pre-printed Form I / Form J sheet. That sheet is
    /// laid out on a Letter page with zero margin, so these are absolute sheet coordinates.
    /// </summary>
    const float PpLeft = 34f;
    const float PpRight = 578f;
    // Pre-printed Form I / Form J sheet: field positions (pt).
    const float PpBookNoTop = 53f, PpPartyTop = 84f, PpSrNoTop = 77f;
    /// <summary>
    /// Left x positions, in points, of the book-number, party, date and serial-number fields. They
    /// pair with the top positions on the line above.
    /// </summary>
    const float PpBookNoX = 90f, PpPartyX = 109f, PpDateX = 489f, PpSrNoX = 492f;
    const float PpBodyTop = 100f, PpBodyBottom = 326f, PpSecondForm = 419.3f;
    // Bill-party label column: THE NAME is bumped to 52 pt (from the scan calibration:
    // THE NAME ends ~38.3 pt into a band and The above-named's "The" starts ~53.1 pt in,
    // so 52 pt of blank space is the tuned label width).
    const float LabelWidth = 52f;
    // Journal bands sit ~1 pt low in the scan (scan p9): head band top edge ~27.4 vs
    // the linear map's 26.5, narrow green-sub band ~57.7 vs 56.8.
    const float HeadBandBump = 1f;
    // Stock-journal GST total row is printed ~2 pt low (scan p31).
    const float GstTableBump = 2f;
    // Multi-tax rate tables are printed ~1 pt lower and ~4.5 pt narrower than the
    // linear bill-body map (scan p24).
    const float MultiTaxTableBump = 1f;
    const float LogoBox = 72f;
    const float SignatureWidth = 150f;
    const float SignatureHeight = 30.24f;
    const float TaxPanelFontSize = 9.5f;
    // Mandi bill table is printed ~1.9 pt lower (scan p18).
    const float MandiBodyBump = 2f;
    // Packing-list goods-table column sizes: header band (10pt header font) and the
    // per-row particulars cells on the main list page.
    const float GoodsHead = 10f;
    /// <summary>
    /// Font size of each goods-row cell and subtotal value in the packing list. GoodsDetail is the
    /// smaller size used for the batch number printed under the item name.
    /// </summary>
    const float GoodsCell = 10f;
    const float GoodsDetail = 6.5f;
    /// <summary>
    /// Renders one copy, labelled with the model's own CopyLabel, straight to a PDF file. Through
    /// BuildCopy it still gets the goods-details and packing-list sheets when the model asks for
    /// them.
    /// </summary>
    public static void Generate(DocumentPrintModel m, string filePath)
    {
        Build(m).GeneratePdf(filePath);
    }

    /// <summary>
    /// QuestPDF returns one image per rendered page. A copy with appended sheets therefore yields
    /// several entries, and the list does not map one-to-one onto the labels.
    /// </summary>
    public static List<byte[]> GenerateImages(DocumentPrintModel m, IReadOnlyList<string> labels)
    {
        return BuildCopies(m, labels)
            .GenerateImages(new ImageGenerationSettings { RasterDpi = 200 }).ToList();
    }

    /// <summary>
    /// Same copy expansion as GenerateImages, but written to a PDF file; with one label the
    /// document is not merged.
    /// </summary>
    public static void GenerateCopies(DocumentPrintModel m, string filePath, IReadOnlyList<string> labels)
    {
        BuildCopies(m, labels).GeneratePdf(filePath);
    }

    /// <summary>Generate several vouchers into one document, in the order of the list; each
    /// voucher gets one copy per label.</summary>
    public static void GenerateMany(IReadOnlyList<DocumentPrintModel> models,
        IReadOnlyList<string> labels, string filePath)
    {
        // Needed here too because this path calls Sheets directly and never passes through
        // BuildCopies.
        QuestPDF.Settings.License = LicenseType.Community;
        // SelectMany keeps the model order, and within each model the label order. Example: models
        // A and B with labels "Original" and "Duplicate" give A-Original, A-Duplicate, B-Original,
        // B-Duplicate.
        Document.Merge(models.SelectMany(m => Sheets(m, labels))).GeneratePdf(filePath);
    }

    /// <summary>The document to render: one copy per label, merged into one file when there
    /// are several.</summary>
    static IDocument BuildCopies(DocumentPrintModel m, IReadOnlyList<string> labels)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var copies = Sheets(m, labels);
        // A single copy is returned as-is, so no merge wrapper is built in the common one-label
        // case.
        return copies.Count == 1 ? copies[0] : Document.Merge(copies);
    }

    /// <summary>One document per copy label (a single unlabelled copy when there are none).</summary>
    static List<IDocument> Sheets(DocumentPrintModel m, IReadOnlyList<string> labels)
    {
        // An empty label list still yields one copy. Its blank label prints no copy-label text
        // where the layout skips whitespace labels, as the packing list does.
        var ls = labels.Count > 0 ? labels.ToList() : new List<string> { "" };
        // The two-per-page request is honoured only for Form I/J with lines; for every other
        // voucher kind it is dropped here.
        bool twice = m.TwoCopiesPerPage && HalfPageForm(m);
        return ls.Select(l => BuildCopy(m, l, twice)).ToList();
    }

    /// <summary>Form I and Form J with lines: the forms that can print two copies per page.</summary>
    static bool HalfPageForm(DocumentPrintModel m) =>
        (m.IsFormI || m.IsFormJ) && m.Lines.Count > 0;

    /// <summary>Form I/J printed onto pre-printed stationery.</summary>
    static bool PrePrintedForm(DocumentPrintModel m) => m.PrePrinted && HalfPageForm(m);

    /// <summary>A single copy of the voucher, with its own copy label.</summary>
    public static IDocument Build(DocumentPrintModel m)
    {
        // Goes through BuildCopy with its default of one copy per page, whatever TwoCopiesPerPage
        // says.
        return BuildCopy(m, m.CopyLabel);
    }

    /// <summary>
    /// Builds the voucher page, then merges any extra sheets behind it. The page branch order is
    /// the rule: the first matching test wins and the others are never tried.
    /// </summary>
    static IDocument BuildCopy(DocumentPrintModel m, string copyLabel, bool twice = false)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Pre-printed stationery uses a Letter page with no margin because its field
                // positions are absolute. Stock journals use landscape A4, and all other layouts
                // use A4 with an 18 pt margin.
                bool prePrinted = PrePrintedForm(m);
                page.Size(m.IsStockJournal ? PageSizes.A4.Landscape()
                    : prePrinted ? PageSizes.Letter : PageSizes.A4);
                page.Margin(prePrinted ? 0 : 18);
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI"));
                // Most line-based layouts also require Lines.Count > 0, so a GST bill with no
                // lines falls through to later tests. Example: a model flagged both IsMemo and
                // IsNote prints as a memo.
                if (m.IsStockJournal) { StockJournalContent(page, m); return; }
                if (prePrinted) { PrePrintedFormContent(page, m, twice); return; }
                if (m.IsFormI && m.Lines.Count > 0) { FormIContent(page, m, copyLabel, twice); return; }
                if (m.IsFormJ && m.Lines.Count > 0) { FormJContent(page, m, copyLabel, twice); return; }
                if (m.IsAccountingBill) { AccountingBillContent(page, m, copyLabel); return; }
                if (m.IsOpeningStock) { OpeningStockContent(page, m); return; }
                if (m.IsGstSaleBill && m.Lines.Count > 0) { GstSaleBillContent(page, m, copyLabel); return; }
                if (m.IsMultitaxBill && m.Lines.Count > 0) { MultitaxBillContent(page, m, copyLabel); return; }
                if (m.IsMemo && m.Lines.Count > 0) { MemoContent(page, m, copyLabel); return; }
                if (m.IsNote && m.Lines.Count > 0) { NoteContent(page, m, copyLabel); return; }
                if ((m.IsDeliveryChallan || m.IsInwardOutward) && m.Lines.Count > 0)
                { ChallanContent(page, m, copyLabel); return; }
                // Any model with lines that reached here prints as a plain bill. The two-sided,
                // receipt/payment and account-journal layouts below are therefore reached only by
                // vouchers without lines.
                if (m.Lines.Count > 0) { BillContent(page, m, copyLabel); return; }
                if (m.IsTwoSidedVoucher) { TwoSidedVoucherContent(page, m); return; }
                if (m.IsReceiptPayment) { VoucherContent(page, m); return; }
                AccountJournalContent(page, m);
            });
        });
        // The goods-details sheet is appended after this voucher's sheet in the same
        // document.
        var extras = new List<IDocument>();
        // The goods-details sheet goes first and the packing list second, both after the voucher's
        // own pages.
        if (m.CalcDetail.Count > 0)
            extras.Add(Sheet(page => CalcDetailContent(page, m, copyLabel)));
        // Packing list: after this voucher's sheet, in the same document.
        if (m.PackingList && m.Lines.Count > 0)
            extras.Add(Sheet(page => PackingListContent(page, m, copyLabel)));
        // Local factory for an extra sheet: a separate A4 document with SheetMargin and the same
        // default text style, filled by the given content callback.
        IDocument Sheet(Action<PageDescriptor> content) => Document.Create(container =>
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(SheetMargin);
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI"));
                content(page);
            }));
        // UseOriginalPageNumbers keeps each merged document's own page numbering instead of
        // numbering continuously across the voucher and its extra sheets.
        return extras.Count == 0
            ? doc
            : Document.Merge(extras.Prepend(doc)).UseOriginalPageNumbers();
    }

    /// <summary>Packing list: the goods of the bill for the driver, grouped by item with a
    /// subtotal per item. Same bill number and party as the tax invoice; "Packing list"
    /// replaces the GST invoice title. The copy label still prints at top-left.</summary>
    static void PackingListContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
    {
        var black = Colors.Black;
        // Each optional column appears only when at least one line has text for it, so a column
        // that would be blank on every row is dropped.
        bool showLineRef = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.FormINo));
        bool showGatePass = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.GatePassNo));
        bool showParty = m.Lines.Any(l => !string.IsNullOrWhiteSpace(LinePartyLabel(l)));
        bool showExtra = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Extra));
        bool showParticulars = m.Lines.Any(l =>
            !string.IsNullOrWhiteSpace(l.StackNo) || !string.IsNullOrWhiteSpace(l.BatchNo));
        // "leading" counts the serial column plus the optional columns in front of Unit. The five
        // fixed columns are Unit, Pack, Quantity, Rate and Amount. Example: particulars and party
        // shown give leading 3 and columns 8, or 9 when Extra is shown.
        uint leading = 1 + (showParticulars ? 1u : 0) + (showLineRef ? 1u : 0)
            + (showGatePass ? 1u : 0) + (showParty ? 1u : 0);
        uint columns = leading + 5 + (showExtra ? 1u : 0);
        // The serial column is 46 pt when it is the only leading column and 26 pt when others
        // share the left side.
        float srWidth = leading == 1 ? 46f : 26f;
        string totalUnit = distinctUnit(m.Lines);
        // Lines are grouped by trimmed item name, ignoring case, so "Salt " and "SALT" share one
        // block named after the first line's spelling. GroupBy keeps first-appearance order, and
        // each block's sums are formatted once here for both printing and width measuring.
        var blocks = m.Lines.GroupBy(l => l.Item.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Name = g.First().Item,
                Lines = g.ToList(),
                Bags = SumText(g.Select(r => r.Bags)).ToString("0.###"),
                Extra = SumText(g.Select(r => r.Extra)).ToString("0.###"),
                Qty = SumText(g.Select(r => r.Qty)).ToString("0.###"),
                Unit = distinctUnit(g),
                Amount = SumText(g.Select(r => r.Amount)).ToString("0.00")
            })
            .ToList();
        // ColumnWidthPt receives the header plus every value the column will print: line values,
        // block subtotals and the grand total where they exist. Quantity is measured with its unit
        // appended, exactly as it prints.
        float wParticulars = ColumnWidthPt("Particulars", m.Lines.Select(StackBatchLabel));
        float wLineRef = ColumnWidthPt("Form-I No", m.Lines.Select(l => l.FormINo));
        float wGatePass = ColumnWidthPt("GP.No.", m.Lines.Select(l => l.GatePassNo));
        float wParty = ColumnWidthPt("Party", m.Lines.Select(LinePartyLabel));
        float wBags = ColumnWidthPt("Unit", m.Lines.Select(l => l.Bags), blocks.Select(b => b.Bags),
            new[] { m.TotalBags });
        float wPack = ColumnWidthPt("Pack", m.Lines.Select(l => l.Pack));
        float wExtra = ColumnWidthPt("Extra", m.Lines.Select(l => l.Extra), blocks.Select(b => b.Extra),
            new[] { m.TotalExtra });
        float wQty = ColumnWidthPt("Quantity",
            m.Lines.Select(l => l.Qty + " " + l.Unit),
            blocks.Select(b => b.Qty + " " + b.Unit),
            new[] { m.TotalQty + " " + totalUnit });
        float wRate = ColumnWidthPt("Rate", m.Lines.Select(l => (string?)l.Rate));
        float wAmount = ColumnWidthPt("Amount", m.Lines.Select(l => (string?)l.Amount),
            blocks.Select(b => b.Amount), new[] { m.GoodsTotal });
        // Shrink the party and particulars columns when the table would be wider than
        // the page.
        float total = srWidth + wBags + wPack + wQty + wRate + wAmount
            + (showParticulars ? wParticulars : 0f)
            + (showLineRef ? wLineRef : 0f) + (showGatePass ? wGatePass : 0f)
            + (showParty ? wParty : 0f) + (showExtra ? wExtra : 0f);
        // A4 width less the two SheetMargin sides; this must match the margin the packing-list
        // sheet is created with.
        float pageWidth = PageSizes.A4.Width - 48; // 24 pt margins both sides
        float desired = (showParty ? wParty : 0f) + (showParticulars ? wParticulars : 0f);
        // widenCols is the width left for the party and particulars columns once every other
        // column is placed.
        float widenCols = pageWidth - (total - desired);
        float shrink = 1f;
        // Example: if the other columns take 397 pt of about 547 pt, widenCols is about 150. With
        // desired at 200, shrink is 0.75 and both columns scale to 75%. When widenCols is zero or
        // negative, the widths are left as measured.
        if (desired > widenCols && widenCols > 0)
        {
            shrink = widenCols / desired;
            wParty *= shrink;
            wParticulars *= shrink;
            // After the party and particulars columns are scaled, shrink is floored at 12/17
            // (about 0.706) and then applied only to the serial column. A factor of 0.5 halves
            // party and particulars but cuts the serial column only to about 70.6%.
            shrink = Math.Max(shrink, 12f / 17f);
        }
        page.Header().Column(h =>
        {
            // The company name prints at 26 pt on GST sale bills and at 24 pt otherwise.
            h.Item().AlignCenter().Text(m.CompanyName).FontFamily("Times New Roman")
                .FontSize(m.IsGstSaleBill ? 26 : 24).Bold().FontColor(black);
            h.Item().AlignCenter().Text(m.CompanyAddress).FontFamily("Times New Roman")
                .FontSize(11).Bold().FontColor(black);
            h.Item().AlignCenter().Text($"GSTIN NO. {m.CompanyGstin}").FontFamily("Times New Roman")
                .FontSize(10).Bold().FontColor(black);
            // Top-left: the copy label.
            if (!string.IsNullOrWhiteSpace(copyLabel))
                h.Item().AlignLeft().Text(copyLabel).FontSize(9).Bold().Underline()
                    .FontColor(Colors.Blue.Darken2);
            // A list without an invoice number is a standalone driver copy.
            string listNo = m.DocNo.Trim();
            // Because DocNo is trimmed, a number made only of spaces counts as none and gives the
            // driver-copy title.
            h.Item().PaddingTop(8).Text(listNo != "" ? $"Packing list · No. {listNo}"
                : "Packing list (Driver copy)")
                .FontSize(11).Bold().Underline().FontColor(black);
            float halfWidth = PageSizes.A4.Width - 48; // 24 pt margins each side
            // Caps the address width at the page width less the 120 pt right-hand column that
            // holds the state-code boxes.
            float partyWidth = halfWidth - 120;
            h.Item().PaddingTop(4).Row(r =>
            {
                r.RelativeItem().Text(t =>
                {
                    t.Span("Date : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.DocDate).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                    t.Span("    ");
                    t.Span("Place of Supply of Goods : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.PlaceOfSupply).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                });
                r.ConstantItem(120).AlignRight().Text(t =>
                {
                    t.Span("State Code : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.PartyStateCode).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                });
            });
            h.Item().PaddingTop(2).Text(t =>
            {
                t.Span("To : ").FontFamily("Times New Roman").FontSize(12).Bold();
                t.Span(m.PartyName).FontFamily("Times New Roman").FontSize(12).Bold().Underline();
            });
            h.Item().Width(partyWidth).Text(m.PartyAddress).FontSize(8).Italic();
            h.Item().PaddingTop(2).Row(r =>
            {
                r.RelativeItem().Text(t =>
                {
                    t.Span("GSTIN NO. : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.PartyGstin).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                    t.Span("    ");
                    t.Span("Net Amount : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.GrandTotal).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                });
                r.ConstantItem(120).AlignRight().Text(t =>
                {
                    t.Span("State Code : ").FontFamily("Times New Roman").FontSize(11).Bold();
                    t.Span(m.PartyState).FontFamily("Times New Roman").FontSize(11).Bold().Underline();
                });
            });
        });

        page.Content().Table(t =>
        {
            // This column order must match the header cell order, the ConstantItem order inside
            // each goods row and the subtotal table's columns. Adding a column means changing all
            // four places, plus leading or columns.
            t.ColumnsDefinition(c =>
            {
                // The serial width is multiplied by shrink here and again in each row and
                // subtotal, so all three stay equal.
                c.ConstantColumn(srWidth * shrink);
                if (showParticulars) c.ConstantColumn(wParticulars);
                if (showLineRef) c.ConstantColumn(wLineRef);
                if (showGatePass) c.ConstantColumn(wGatePass);
                if (showParty) c.ConstantColumn(wParty);
                c.ConstantColumn(wBags);
                c.ConstantColumn(wPack);
                if (showExtra) c.ConstantColumn(wExtra);
                c.ConstantColumn(wQty);
                c.ConstantColumn(wRate);
                c.ConstantColumn(wAmount);
            });
            // Header cells fill the columns left to right, one each. Only the first cell draws a
            // left border, and every cell draws its right border.
            t.Header(hdr =>
            {
                hdr.Cell().BorderBottom(1).BorderLeft(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("SR. NO.").FontSize(8).Bold();
                if (showParticulars)
                    hdr.Cell().BorderBottom(1).BorderRight(1).PaddingTop(4).PaddingBottom(2)
                        .AlignLeft().PaddingLeft(3).Text("Particulars").FontSize(8).Bold();
                if (showLineRef)
                    hdr.Cell().BorderBottom(1).BorderRight(1).PaddingTop(4).PaddingBottom(2)
                        .AlignLeft().PaddingLeft(3).Text("Form-I No").FontSize(8).Bold();
                if (showGatePass)
                    hdr.Cell().BorderBottom(1).BorderRight(1).PaddingTop(4).PaddingBottom(2)
                        .AlignCenter().Text("GP.No.").FontSize(8).Bold();
                if (showParty)
                    hdr.Cell().BorderBottom(1).BorderRight(1).PaddingTop(4).PaddingBottom(2)
                        .AlignLeft().PaddingLeft(3).Text("Party").FontSize(8).Bold();
                hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("Unit").FontSize(8).Bold();
                hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("Pack").FontSize(8).Bold();
                if (showExtra)
                    hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                        .AlignCenter().Text("Extra").FontSize(8).Bold();
                hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("Quantity").FontSize(8).Bold();
                hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("Rate").FontSize(8).Bold();
                hdr.Cell().BorderBottom(1).BorderRight(1).PaddingVertical(4)
                    .AlignCenter().Text("Amount").FontSize(8).Bold();
            });
            // index numbers the rows continuously across item blocks. printed drives the shading:
            // rows 0, 2, 4 are white and rows 1, 3 are light grey.
            int index = 0;
            int printed = 0;
            foreach (var block in blocks)
            {
                foreach (var l in block.Lines)
                {
                    // Each line is a single cell spanning every column, holding a Row of
                    // fixed-width items that copy the column widths so values sit under their
                    // headings.
                    IContainer row = t.Cell().ColumnSpan(columns);
                    (bool bottom, bool blankBeforeNext) = m.Boxes is { Count: > 0 }
                        // Sub-rows are the particulars of the box's shared Bags: the last
                        // one closes the box (wider gap before the next box's first row).
                        ? (l.IsLastOfGroup || l.IsFirstOfGroup, l.IsLastOfGroup)
                        : (l.IsLastOfGroup, l.IsLastOfGroup);
                    (bool bl, bool br) = m.Boxes is { Count: > 0 }
                        ? (l.IsFirstOfGroup, l.IsLast)
                        : (false, false);
                    // The 3 pt black borders outline groups. In box mode the first and last rows
                    // of a group get a bottom border and the left or right rail; otherwise only a
                    // group's last row is underlined.
                    if (bottom)
                        row = row.BorderBottom(3).BorderColor(black);
                    // When the filled total band follows, the very last line is underlined as
                    // well.
                    if (l.IsLast && m.PrintNetTotal)
                        row = row.BorderBottom(3).BorderColor(black);
                    if (bl) row = row.BorderLeft(3).BorderColor(black);
                    if (br) row = row.BorderRight(3).BorderColor(black);
                    row.Background(printed++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten5).Row(rr =>
                {
                    rr.ConstantItem(srWidth * shrink).PaddingVertical(5)
                        .AlignCenter().Text((++index).ToString()).FontSize(GoodsCell);
                    // The particulars item is null when the column is hidden, and the ?. calls
                    // below then draw nothing.
                    var itemCol = showParticulars
                        ? rr.ConstantItem(wParticulars).PaddingVertical(5).PaddingLeft(4)
                        : null;
                    // Box sub-rows carry no particulars; a box's first row holds its label.
                    string particulars = m.Boxes is { Count: > 0 }
                        ? (l.IsFirstOfGroup ? "BOX " + l.BoxNo : "")
                        : (string.IsNullOrWhiteSpace(l.StackNo) ? l.Item : l.StackNo);
                    // Without boxes, a line with a BatchNo prints the item name above the batch in
                    // the small detail size, so its StackNo is not shown in that case.
                    if (m.Boxes is { Count: > 0 } || string.IsNullOrWhiteSpace(l.BatchNo))
                        itemCol?.Text(particulars).FontSize(GoodsCell);
                    else
                        itemCol?.Column(col =>
                        {
                            col.Item().Text(l.Item).FontSize(GoodsCell);
                            col.Item().Text(l.BatchNo).FontSize(GoodsDetail);
                        });
                    if (showLineRef)
                        rr.ConstantItem(wLineRef).PaddingVertical(5).PaddingLeft(4)
                            .Text(l.FormINo).FontSize(GoodsCell);
                    if (showGatePass)
                        rr.ConstantItem(wGatePass).PaddingVertical(5)
                            .AlignCenter().Text(l.GatePassNo).FontSize(GoodsCell);
                    if (showParty)
                        rr.ConstantItem(wParty).PaddingVertical(5).PaddingLeft(4)
                            .Text(LinePartyLabel(l)).FontSize(GoodsCell);
                    rr.ConstantItem(wBags).PaddingVertical(5)
                        .AlignCenter().Text(l.Bags).FontSize(GoodsCell);
                    rr.ConstantItem(wPack).PaddingVertical(5)
                        .AlignCenter().Text(l.Pack).FontSize(GoodsCell);
                    if (showExtra)
                        rr.ConstantItem(wExtra).PaddingVertical(5)
                            .AlignCenter().Text(l.Extra).FontSize(GoodsCell);
                    rr.ConstantItem(wQty).PaddingVertical(5)
                        .AlignCenter().Text(l.Qty + " " + l.Unit).FontSize(GoodsCell);
                    rr.ConstantItem(wRate).PaddingVertical(5)
                        .AlignRight().Text(l.Rate).FontSize(GoodsCell);
                    rr.ConstantItem(wAmount).PaddingVertical(5)
                        .AlignRight().Text(l.Amount).FontSize(GoodsCell);
                });
                    // After a group's closing row comes a spacer: 8 pt when a goods-details sheet
                    // exists, 40 pt otherwise. The box rails are carried through it so the outline
                    // is not broken.
                    if (blankBeforeNext)
                    {
                        IContainer blank = t.Cell().ColumnSpan(columns);
                        if (bl) blank = blank.BorderLeft(3).BorderColor(black);
                        if (br) blank = blank.BorderRight(3).BorderColor(black);
                        blank.PaddingTop(m.CalcDetail is { Count: > 0 } ? 8 : 40).Text(" ")
                            .FontSize(1);
                    }
                    else if (!l.IsLastOfGroup)
                    {
                        // Between lines of the same group a grey rule is drawn. The "(b/n boxes)"
                        // note is added only in box mode, when the box number contains "box" in
                        // any letter case.
                        string boxSep = m.Boxes is { Count: > 0 }
                            && l.BoxNo.ToLower().Contains("box") ? "   (b/n boxes)" : "";
                        IContainer sep = t.Cell().ColumnSpan(columns);
                        if (bl) sep = sep.BorderLeft(3).BorderColor(black);
                        if (br) sep = sep.BorderRight(3).BorderColor(black);
                        sep.PaddingTop(4).PaddingBottom(4)
                            .BorderTop(1.5f).BorderColor(Colors.Grey.Medium).Text(boxSep)
                            .FontSize(8).Italic();
                    }
                }
                // Group subtotal (item + quantity totals) right after the item's lines.
                int subStart = block.Lines.Count > 0 && block.Lines[0].IsSubtotalRow ? 1 : 0;
                // subStart skips a leading subtotal row, so the stack and rate tests below look
                // only at real goods lines.
                var sub = t.Cell().ColumnSpan(columns)
                    .BorderTop(1).BorderColor(Colors.Grey.Lighten1)
                    .Background(Colors.Grey.Lighten3);
                // In box mode the subtotal row closes the box with thick bottom, left and right
                // borders.
                if (m.Boxes is { Count: > 0 })
                    sub = sub.PaddingLeft(3)
                        .BorderBottom(3).BorderLeft(3).BorderRight(3).BorderColor(black);
                // A nested table repeats the outer column widths so each subtotal lands under its
                // heading.
                sub.Table(it =>
                {
                    it.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(srWidth * shrink);
                        if (showParticulars) c.ConstantColumn(wParticulars);
                        if (showLineRef) c.ConstantColumn(wLineRef);
                        if (showGatePass) c.ConstantColumn(wGatePass);
                        if (showParty) c.ConstantColumn(wParty);
                        c.ConstantColumn(wBags);
                        c.ConstantColumn(wPack);
                        if (showExtra) c.ConstantColumn(wExtra);
                        c.ConstantColumn(wQty);
                        c.ConstantColumn(wRate);
                        c.ConstantColumn(wAmount);
                    });
                    // In box mode, the subtotal label is followed by the item of the block's first
                    // real line when that line has a stack or batch; otherwise nothing follows.
                    string firstName = m.Boxes is { Count: > 0 }
                        && block.Lines.FirstOrDefault(l => !l.IsSubtotalRow) is { } origin
                        && (!string.IsNullOrWhiteSpace(origin.StackNo) || !string.IsNullOrWhiteSpace(origin.BatchNo))
                        ? origin.Item : "";
                    // Roll summary: used only in box mode with more than one stack line, all in a
                    // roll unit. Example: StackInner 5 and 3 with StackUnit 20 give a count of 8
                    // and an end total of 5×20 + 3×20 = 160. Otherwise the label is blank in box
                    // mode when every real line has a rate that differs from
                    // block.Lines[subStart]'s rate, and is the item name in all other cases.
                    string boxTotal = m.Boxes is { Count: > 0 }
                        && block.Lines[subStart..].Where(l => !string.IsNullOrWhiteSpace(l.StackNo)).ToList()
                            is { Count: > 1 } stacks
                        && stacks.All(l => l.Unit is "ROLL" or "RL" or "Roll" or "Rl")
                        ? $"{stacks.Sum(l => Dec(l.StackInner))} ROLLS X {Dec(stacks[0].StackInner):0.###} {stacks[0].StackUnit}"
                            + $" = {stacks.Sum(l => Dec(l.StackInner) * Dec(l.StackUnit)):0.##} {stacks[0].Unit}"
                        : m.Boxes is { Count: > 0 }
                        && block.Lines.Where(l => !l.IsSubtotalRow).ToList() is { Count: > 1 } batches
                        && batches.All(l => !string.IsNullOrWhiteSpace(l.Rate) && l.Rate != block.Lines[subStart].Rate)
                            ? "" : block.Name;
                    // The name takes the serial and leading columns, so the totals fall under their
                    // own headings.
                    it.Cell().ColumnSpan(leading).PaddingVertical(4).PaddingLeft(4)
                        .Text(Join(" ", boxTotal, firstName)).FontSize(10).Bold();
                    // After the name span, one cell per remaining column: Bags, blank Pack,
                    // optional Extra, Quantity, blank Rate, Amount. Their count must equal columns
                    // minus leading, or the cells shift into the wrong columns.
                    it.Cell().PaddingVertical(4).AlignCenter()
                        .Text(block.Bags).FontSize(GoodsCell);
                    it.Cell().PaddingVertical(4);
                    if (showExtra)
                        it.Cell().PaddingVertical(4).AlignCenter()
                            .Text(block.Extra).FontSize(GoodsCell);
                    it.Cell().PaddingVertical(4).AlignCenter()
                        .Text(block.Qty + " " + block.Unit).FontSize(GoodsCell);
                    it.Cell().PaddingVertical(4);
                    it.Cell().PaddingVertical(4)
                        .AlignRight().Text(block.Amount).FontSize(GoodsCell);
                });
            }
            // The filled total band is boxed in 3 pt black on a grey background.
            if (m.PrintNetTotal)
            {
                t.Cell()
                    .BorderTop(3).BorderLeft(3).BorderRight(showExtra ? 0 : 3).BorderBottom(3)
                    .BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).AlignCenter().Text("Total").Bold();
                // With neither boxes nor a CalcFromFormLabel, this cell stays empty.
                var tot = t.Cell().ColumnSpan(leading - 1)
                    .BorderTop(3).BorderLeft(1).BorderRight(1)
                    .BorderBottom(3).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).PaddingLeft(4);
                if (m.Boxes is { Count: > 0 })
                    tot.Text($"Total – {m.TotalBoxes} RO × {m.GoodsTotal}")
                        .FontSize(GoodsCell).Bold();
                else if (!string.IsNullOrWhiteSpace(m.CalcFromFormLabel))
                    tot.Text($"Total ({m.CalcFromFormLabel} → Net {m.GrandTotal})")
                        .FontSize(GoodsCell).Bold();
                // Table cells are placed left to right and wrap onto new rows, so the number and
                // order of the cells below decide which column each lands in.
                var lrail = t.Cell()
                    .BorderLeft(3).BorderColor(black);
                var rrail = t.Cell()
                    .BorderRight(showExtra ? 0 : 3).BorderColor(black);
                lrail.PaddingTop(6).PaddingBottom(16.5f).Text("");
                rrail.PaddingTop(6).PaddingBottom(16.5f).Text("");
                t.Cell().BorderLeft(1.5f).BorderRight(1.5f).BorderColor(Colors.Grey.Medium)
                    .Text("");
                if (showParty) t.Cell()
                    .BorderBottom(3).BorderLeft(1).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).Text("");
                t.Cell()
                    .BorderBottom(3).BorderLeft(1).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).AlignCenter().Text(m.TotalBags).Bold();
                t.Cell()
                    .BorderBottom(3).BorderLeft(1).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).Text("");
                if (showExtra)
                    t.Cell()
                        .BorderBottom(3).BorderLeft(1).BorderColor(black)
                        .Background(Colors.Grey.Lighten3).PaddingVertical(6).AlignCenter()
                        .Text(m.TotalExtra).Bold();
                t.Cell()
                    .BorderBottom(3).BorderLeft(1).BorderRight(1)
                    .BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).AlignCenter()
                    .Text(m.TotalQty + " " + totalUnit).Bold();
                t.Cell()
                    .BorderBottom(3).BorderLeft(1).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).Text("");
                t.Cell()
                    .BorderBottom(3).BorderRight(3).BorderColor(black)
                    .Background(Colors.Grey.Lighten3).PaddingVertical(6).AlignRight()
                    .Text(m.GoodsTotal).Bold();
            }
            else
            {
                // Same gaps and rail spans as the filled total band.
                t.Cell().BorderLeft(3).BorderColor(black).PaddingTop(6).PaddingBottom(17.5f)
                    .AlignCenter().Text("Total").Bold();
                // The filler is guarded because a leading count of 1 leaves no span. Example:
                // leading 1 puts Total directly before Unit. This plain band has exactly 1 +
                // (leading − 1) + 5 cells, plus one for Extra, which fills one row.
                if (leading > 1) t.Cell().ColumnSpan(leading - 1).PaddingTop(6).PaddingBottom(17.5f).Text("");
                t.Cell().PaddingTop(6).PaddingBottom(17.5f).AlignCenter()
                    .Text(m.TotalBags).Bold();
                t.Cell().PaddingTop(6).PaddingBottom(17.5f).Text("");
                if (showExtra)
                    t.Cell().PaddingTop(6).PaddingBottom(17.5f).AlignCenter()
                        .Text(m.TotalExtra).Bold();
                t.Cell().PaddingTop(6).PaddingBottom(17.5f).AlignCenter()
                    .Text(m.TotalQty + " " + totalUnit).Bold();
                t.Cell().PaddingTop(6).PaddingBottom(17.5f).Text("");
                t.Cell().BorderRight(3).BorderColor(black).PaddingTop(6).PaddingBottom(17.5f)
                    .AlignRight().Text(m.GoodsTotal).Bold();
            }
        });

        // The footer repeats on each page of the sheet, with three signature captions spread
        // across one row.
        page.Footer().Column(f =>
        {
            f.Item().PaddingTop(26).Row(r =>
            {
                r.RelativeItem().Text("Packed / Checked by");
                r.RelativeItem().AlignCenter().Text("Driver's Signature");
                r.RelativeItem().AlignRight().Text("Receiver's Signature");
            });
            // A fixed note stating that the list accompanies the bill and is not a tax invoice.
            f.Item().PaddingTop(8).Text("Packing list for the goods on the above bill; "
                    + "it is not a tax invoice.")
                .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken1);
        });
    }
}
