/*
 * Lays out the body of a printed voucher with QuestPDF in two alternative arrangements that both
 * read the print model in m and draw rules in black. PrePrintedLayout fills an item grid built
 * from the cols list, with an amount panel beside it, then a column totals row and a row with the
 * amount in words and the net amount. StandardLayout draws its own header with GSTIN, title and
 * the two parties, then an item table with a goods, expenses and tax panel, then rows for totals,
 * optional round-off, words and signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    private sealed partial class PrePrintedLayout
    {
        public void Compose(ColumnDescriptor frame)
        {
            // MinHeight keeps the grid at least gridH tall whatever the number of lines, so the
            // totals below never start higher than that; more lines can still grow it.
            frame.Item().MinHeight(gridH).Row(row =>
            {
                row.RelativeItem(1f).Row(grid =>
                {
                    foreach (var c in cols)
                    {
                        // Each column picks one header size and one cell size for all its rows by
                        // passing every line's value to FitFont with the column width. The cell
                        // start size is Item6 capped at font, or font when Item6 is not positive:
                        // Item6 10 with font 8 starts at 8.
                        var headFont = FitFont([c.Item1], ColumnWidth(c.Item2), 8f, 0.6f);
                        var cellFont = FitFont(m.Lines.Select(c.Item4), ColumnWidth(c.Item2), c.Item6 > 0f ? Math.Min(c.Item6, font) : font, 0.56f);
                        grid.RelativeItem(c.Item2).BorderRight(0.6f).BorderColor(black).Column(cell =>
                        {
                            cell.Item().Height(13).BorderBottom(0.6f).BorderColor(black).PaddingHorizontal(3).AlignMiddle().Element(e => Side(e, c.Right))
                                .Text(c.Item1).Bold().FontSize(headFont);
                            // One fixed-height row per line, with null values printed blank, so
                            // rows line up across columns.
                            foreach (var l in m.Lines)
                                cell.Item().Height(rowH).PaddingHorizontal(3).AlignMiddle().Element(e => Side(e, c.Right))
                                    .Text(c.Item4(l) ?? "").FontSize(cellFont);
                        });
                    }
                });
                // Fixed 140-point panel listing the goods total first, labelled Goods Value for
                // Form J, then each charge and each tax in model order.
                row.ConstantItem(140).PaddingHorizontal(4).PaddingTop(2).Column(c =>
                {
                    AmountLine(c, m.IsFormJ ? "Goods Value" : "Goods Amount", m.GoodsTotal, true);
                    foreach (var ch in charges)
                        AmountLine(c, ch.Label, ch.Amount, false);
                    foreach (var tx in m.Taxes)
                        AmountLine(c, tx.Label, tx.Amount, false);
                });
            });
            // Uses the same relative widths as the grid so each column's Item5 total sits under
            // its column.
            frame.Item().Height(15).BorderTop(0.8f).BorderColor(black).Row(row =>
            {
                row.RelativeItem(1f).Row(grid =>
                {
                    foreach (var c in cols)
                        grid.RelativeItem(c.Item2).BorderRight(0.6f).BorderColor(black).PaddingHorizontal(3).AlignMiddle().Element(e => Side(e, c.Right))
                            .Text(c.Item5).Bold().FontSize(FitFont([c.Item5], ColumnWidth(c.Item2), 8.5f, 0.6f));
                });
                // GoodsExpCommTotal is shown when present; GrandTotal appears only when it is
                // null, empty or whitespace.
                row.ConstantItem(140).PaddingHorizontal(4).AlignMiddle().AlignRight()
                    .Text(string.IsNullOrWhiteSpace(m.GoodsExpCommTotal) ? m.GrandTotal : m.GoodsExpCommTotal).Bold().FontSize(8.5f);
            });
            var words = FormatWords(m.AmountInWords);
            // Size falls with text length: 382 divided by the length and by 0.56, clamped to
            // 5.5–8.5. Sixty characters give about 11.4, so 8.5; a hundred give about 6.8. Max
            // with 1 keeps empty text from dividing by zero.
            var wordsFont = Math.Clamp(382f / Math.Max(words.Length, 1) / 0.56f, 5.5f, 8.5f);
            frame.Item().Height(15).BorderTop(0.6f).BorderColor(black).PaddingHorizontal(3).AlignMiddle().Row(row =>
            {
                row.RelativeItem(1f).Text(words).Bold().FontSize(wordsFont);
                row.ConstantItem(SignatureWidth).AlignRight().Text(t =>
                {
                    t.Span("Net Amount   ").Bold().FontSize(8.5f);
                    t.Span(m.GrandTotal).Bold().FontSize(TaxPanelFontSize);
                });
            });
        }
    }

    private sealed partial class StandardLayout
    {
        /// <summary>
        /// Print model read by every row; it must be assigned before Compose runs.
        /// </summary>
        public DocumentPrintModel m;
        public Color black;

        public void Compose(ColumnDescriptor col)
        {
            col.Item().PaddingHorizontal(6).PaddingVertical(4).Column(h =>
            {
                h.Item().Row(r =>
                {
                    r.RelativeItem(1f).Text(t =>
                    {
                        t.Span("GSTIN   ");
                        t.Span(m.IsFormICredit ? m.PartyGstin ?? "" : m.CompanyGstin);
                    });
                    r.RelativeItem(1f).Column(TitleColumn);
                    // Empty third item keeps the title in the middle third of the header.
                    r.RelativeItem(1f);
                });
                // Company parts stay as separate lines, while party parts are joined with commas
                // into one line, omitted when blank.
                var companyLines = new[] { m.CompanyAddress, m.CompanyCity }.Where(IsCompanyAddressPart).ToList();
                var partyAddress = string.Join(",", new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(IsPartyAddressPart));
                List<string> partyLines = !string.IsNullOrWhiteSpace(partyAddress) ? [partyAddress] : [];
                var aadhtiName = m.IsFormICredit ? m.PartyName : m.CompanyName;
                var aadhtiLines = m.IsFormICredit ? partyLines : companyLines;
                var purchaserName = m.IsFormICredit ? m.CompanyName : m.PartyName;
                var purchaserLines = m.IsFormICredit ? companyLines : partyLines;
                // PiNo is the reference when present, else AgainstRef, else empty.
                var refNo = string.IsNullOrWhiteSpace(m.PiNo) ? m.AgainstRef ?? "" : m.PiNo;
                h.Item().PaddingTop(2).Row(r => PartiesRow(r, aadhtiName, aadhtiLines, purchaserName, purchaserLines, refNo));
            });
            col.Item().BorderTop(1.2f).BorderColor(black).MinHeight(SignatureWidth).Row(body =>
            {
                // The GP.No. column appears only when at least one line has a GP number.
                bool hasGpNo = m.Lines.Any(HasGpNo);

                // Adds one bordered column with a header and one row per line. 'R' aligns right,
                // 'C' centres and any other character leaves it left-aligned. ClampLines(1) keeps
                // a long value from adding height that would misalign rows across columns.
                void AddColumn(float w, string head, char al, Func<DocumentPrintModel.LineRow, string> val)
                {
                    body.RelativeItem(w).BorderRight(1f).BorderColor(black).Column(c =>
                    {
                        var e = c.Item().BorderBottom(1f).BorderColor(black).PaddingVertical(3).PaddingHorizontal(3);
                        (al == 'R' ? e.AlignRight() : al == 'C' ? e.AlignCenter() : e).Text(head).Bold();
                        foreach (var l in m.Lines)
                        {
                            var h = c.Item().PaddingHorizontal(3).PaddingVertical(1);
                            (al == 'R' ? h.AlignRight() : al == 'C' ? h.AlignCenter() : h).Text(val(l)).ClampLines(1);
                        }
                    });
                }

                // Without GP.No. the commodity takes 3; with it 2.4 plus 1.4, so the other columns
                // keep their share.
                AddColumn(hasGpNo ? 2.4f : 3f, "Commodity", 'L', CommodityOf);
                if (hasGpNo)
                    AddColumn(1.4f, "GP.No.", 'L', GpNoOf);
                AddColumn(0.9f, "Unit", 'C', UnitOf);
                AddColumn(0.9f, "Pack", 'C', PackOf);
                AddColumn(0.9f, "Extra", 'C', ExtraOf);
                AddColumn(1.3f, "Quantity", 'R', QuantityOf);
                AddColumn(1.1f, "Rate", 'R', RateOf);
                AddColumn(1.5f, "Amount", 'R', AmountOf);
                // Summary panel takes relative width 4 beside the item columns.
                body.RelativeItem(4f).Padding(4).Column(p =>
                {
                    p.Item().Row(x =>
                    {
                        x.RelativeItem(1f).Text("Goods Amount");
                        x.ConstantItem(LogoBox).AlignRight().Text(m.GoodsTotal).Bold();
                    });
                    p.Item().PaddingTop(3).Text("Expenses").Bold();
                    foreach (var ch in m.Charges)
                        p.Item().Row(r => ChargeRow(r, ch));
                    p.Item().PaddingTop(5).Row(TaxHeadRow);
                    foreach (var tx in m.Taxes)
                        p.Item().Row(r => TaxRow(r, tx));
                });
            });
            col.Item().BorderTop(1.2f).BorderColor(black).PaddingVertical(2).Row(TotalsRow);
            // Round-off row appears only when the model has a non-blank value.
            if (!string.IsNullOrWhiteSpace(m.RoundOff))
                col.Item().BorderTop(1f).BorderColor(black).PaddingVertical(2).Row(RoundOffRow);
            col.Item().BorderTop(1f).BorderColor(black).PaddingVertical(3).Row(WordsRow);
            col.Item().BorderTop(1.2f).BorderColor(black).PaddingTop(28).PaddingHorizontal(6).PaddingBottom(6).Row(SignatureRow);
        }

        /// <summary>
        /// Both voucher rows use a 62-point label so the number and date values start at the same
        /// position.
        /// </summary>
        void VoucherNoRow(RowDescriptor x)
        {
            x.ConstantItem(62).Text("Voucher No:").Bold();
            x.RelativeItem(1f).Text(m.DocNo);
        }

        void VoucherDateRow(RowDescriptor x)
        {
            x.ConstantItem(62).Text("Date:").Bold();
            x.RelativeItem(1f).Text(m.DocDate);
        }
    }
}
