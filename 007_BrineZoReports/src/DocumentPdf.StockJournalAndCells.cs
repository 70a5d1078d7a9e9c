/*
 * Renders a DocumentPrintModel into PDF pages with QuestPDF: a stock journal with consumed lines
 * beside produced lines, an opening-stock page listing every line, and a four-column journal
 * table. Each page composer fills the header, content and footer of a PageDescriptor, and the
 * panels pass their rows to StockJournalSide, which frames them and hands them to
 * StockJournalTable. Small cell-style functions are passed to Element so that cells share the same
 * borders and padding. Other helpers build labels, sum amounts held as text, and estimate column
 * widths and font sizes. The only shared state is static readonly colours and sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

/// <summary>
/// QuestPDF builder that renders a <see cref="DocumentPrintModel"/>.
/// </summary>
public static partial class DocumentPdf
{
    private static readonly Color FrameColor = Colors.Black;
    /// <summary>
    /// LineColor draws the vertical rules of the ruled grid cells, and RuleColor draws the rules
    /// under bill headers and above footers.
    /// </summary>
    private static readonly Color LineColor = Colors.Grey.Lighten1;
    private static readonly Color RuleColor = Colors.Grey.Medium;
    /// <summary>
    /// Worked out once when the type is initialised: the A4 height in points, less 36, halved.
    /// </summary>
    private static readonly float HalfSheet = (PageSizes.A4.Height - 36f) / 2f;

    public const decimal MaxPrintOffsetMm = 25m;

    /// <summary>
    /// Nine relative weights that add up to 11.3, so the second column gets 1.95/11.3, about 17% of
    /// the table width.
    /// </summary>
    private static readonly float[] GoodsColumns = { 0.7f, 1.95f, 0.9f, 1.05f, 1f, 0.85f, 1.3f, 1.5f, 2.05f };

    private static void StockJournalContent(PageDescriptor page, DocumentPrintModel m)
    {
        // Source (consumption) on the left, destination (production) on the right.
        var src = m.Lines.Where(l => !l.IsOutput).ToList();
        // Each line goes to exactly one side, chosen by IsOutput, and keeps its order from
        // m.Lines.
        var dst = m.Lines.Where(l => l.IsOutput).ToList();

        page.Header().Column(head =>
        {
            // Company on top, doc type and number on the left, date on the right.
            if (m.CompanyName != "")
                head.Item().AlignCenter().Text(m.CompanyName).FontSize(13).Bold();
            head.Item().PaddingTop(2).Row(r =>
            {
                r.RelativeItem().AlignLeft().Row(hr =>
                {
                    hr.AutoItem().Background(Colors.Blue.Darken2).PaddingHorizontal(8).PaddingVertical(2)
                        .Text("Stock Journal").FontColor(Colors.White).Bold();
                    hr.AutoItem().PaddingLeft(10).AlignMiddle().Text("No.  " + m.DocNo).SemiBold();
                });
                r.RelativeItem().AlignRight().Text(m.DocDate).Bold();
            });
            head.Item().PaddingTop(2).AlignCenter().Text("Transfer of Materials").Italic().SemiBold().FontColor(Colors.Grey.Darken1);
            // The cancelled banner appears only for cancelled documents and sits between the
            // subtitle and the rule.
            if (m.IsCancelled)
                head.Item().AlignCenter().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
            head.Item().PaddingTop(4).LineHorizontal(1);
        });

        // The two RelativeItems split the width that remains after the fixed-width ConstantItem,
        // so both panels are equal whatever their row counts.
        page.Content().PaddingTop(6).Row(row =>
        {
            row.RelativeItem().Element(c => StockJournalSide(c, "Source (Consumption)", src));
            row.ConstantItem(PpLine);
            row.RelativeItem().Element(c => StockJournalSide(c, "Destination (Production)", dst));
        });

        page.Footer().PaddingTop(6).Row(row =>
        {
            row.RelativeItem().AlignLeft().Text($"Printed: {m.PrintDate} {m.PrintTime}").FontSize(7);
            row.RelativeItem().AlignRight().Text("For " + m.CompanyName).FontSize(8);
        });
    }

    private static void StockJournalSide(IContainer container, string title, List<DocumentPrintModel.LineRow> rows)
    {
        // Both stock-journal panels and the opening-stock panel use this frame and grey title
        // band, so those pages match.
        container.Border(1).BorderColor(Colors.Grey.Medium).Column(col =>
        {
            col.Item().Background(Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(4).Text(title).SemiBold();
            col.Item().Table(t => new StockJournalTable(rows).Compose(t));
        });
    }

    /// <summary>Opening stock: the items taken in at the start, in the stock-journal table.</summary>
    private static void OpeningStockContent(PageDescriptor page, DocumentPrintModel m)
    {
        page.Header().Column(head =>
        {
            if (m.CompanyName != "")
                head.Item().AlignCenter().Text(m.CompanyName).FontSize(13).Bold();
            head.Item().PaddingTop(2).Row(r =>
            {
                r.RelativeItem().Text("Opening Stock").Bold();
                r.RelativeItem().AlignRight().Text(m.DocDate).Bold();
            });
            head.Item().PaddingTop(4).LineHorizontal(1);
        });
        // Lines here are not split by IsOutput, so every line goes into one panel.
        page.Content().PaddingTop(6).Element(c => StockJournalSide(c, "Items", m.Lines));
        page.Footer().PaddingTop(6).AlignRight().Text("For " + m.CompanyName).FontSize(8);
    }

    /// <summary>
    /// Each style function takes a container and returns a styled one, so it can be passed to
    /// Element and every cell of a kind gets identical border and padding.
    /// </summary>
    private static IContainer HeaderCell(IContainer c) => c.Background(Colors.Grey.Lighten3)
        .BorderBottom(1).BorderColor(Colors.Grey.Medium).PaddingVertical(3).PaddingHorizontal(4);

    // Bill header: thin grey rule below.
    private static IContainer BillHeaderCell(IContainer c) => c.BorderBottom(1).BorderColor(RuleColor)
        .PaddingVertical(4).PaddingHorizontal(4);

    private static IContainer Cell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
        .PaddingVertical(2.5f).PaddingHorizontal(4);

    // Ruled grid: thin vertical rule on the right of each cell.
    private static IContainer RuledCell(IContainer c) => BillCell(c.BorderRight(0.8f).BorderColor(LineColor));
    private static IContainer RuledHeaderCell(IContainer c) => BillHeaderCell(c.BorderRight(0.8f).BorderColor(LineColor));

    // Bill line: padding only, no rules.
    private static IContainer BillCell(IContainer c) => c.PaddingVertical(2.5f).PaddingHorizontal(4);

    private static IContainer FooterCell(IContainer c) => c.BorderTop(1).BorderColor(RuleColor)
        .PaddingVertical(3).PaddingHorizontal(2);

    // --- Journal page -------------------------------------------------------

    private static void JournalTable(IContainer container, DocumentPrintModel m)
    {
        container.Table(table =>
        {
            // The weights add up to 8, so Account takes 3/8 of the width and Debit and Credit take
            // 1.4/8 each.
            table.ColumnsDefinition(cols =>
            {
                cols.RelativeColumn(3);
                cols.RelativeColumn(1.4f);
                cols.RelativeColumn(1.4f);
                cols.RelativeColumn(2.2f);
            });

            table.Header(h =>
            {
                h.Cell().Element(HeaderCell).Text("Account").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Debit").SemiBold();
                h.Cell().Element(HeaderCell).AlignRight().Text("Credit").SemiBold();
                h.Cell().Element(HeaderCell).Text("Remark").SemiBold();
            });

            // QuestPDF fills cells left to right and starts a new row after the fourth, so each
            // row must add exactly four cells in header order. Debit and Credit are printed as the
            // text given.
            foreach (var row in m.JournalRows)
            {
                table.Cell().Element(Cell).Text(row.Account);
                table.Cell().Element(Cell).AlignRight().Text(row.Debit);
                table.Cell().Element(Cell).AlignRight().Text(row.Credit);
                table.Cell().Element(Cell).Text(row.Remark);
            }
        });
    }

    // --- Bill helpers -------------------------------------------------------

    // Unit shared by every line, or "" when the lines mix units.
    internal static string distinctUnit(IEnumerable<DocumentPrintModel.LineRow> rows)
    {
        // Blank units are dropped and case is ignored. For example, "kg", "KG" and "" give one
        // unit, so the first one seen ("kg") is returned. "kg" and "bag" give two units, so the
        // result is "".
        var units = rows.Select(l => l.Unit)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return units.Count == 1 ? units[0] : "";
    }

    internal static string LinePartyLabel(DocumentPrintModel.LineRow l)
        => string.IsNullOrWhiteSpace(l.CommissionAgent) ? l.Buyer : l.CommissionAgent;

    /// <summary>
    /// Empty parts are removed before joining. StackNo "4" with a blank batch gives "Stack 4", both
    /// filled give "Stack 4  ·  Batch B2", and neither gives "".
    /// </summary>
    internal static string StackBatchLabel(DocumentPrintModel.LineRow l) =>
        string.Join("  ·  ", new[]
        {
            string.IsNullOrWhiteSpace(l.StackNo) ? "" : $"Stack {l.StackNo}",
            string.IsNullOrWhiteSpace(l.BatchNo) ? "" : $"Batch {l.BatchNo}",
        }.Where(x => x.Length > 0));

    internal static decimal SumText(IEnumerable<string> values) =>
        values.Sum(v => decimal.TryParse(v, NumberStyles.Any, CultureInfo.CurrentCulture, out var d) ? d : 0m);

    // Estimated column width in points: the wider of header and longest cell, scaled by 0.6,
    // plus 9 for cell padding.
    internal static float ColumnWidthPt(string head, params IEnumerable<string>[] values) =>
        Math.Max(head.Length * 8.5f, values.SelectMany(v => v).Select(v => (v ?? "").Length).DefaultIfEmpty(0).Max() * 9f) * 0.6f + 9;

    internal static IContainer TableHeadCell(IContainer c) => c.BorderBottom(0.8f).BorderColor(Colors.Black)
        .PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer TableCell(IContainer c) => c.BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2)
        .PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer TableTotalCell(IContainer c) => c.Background(Colors.Grey.Lighten3)
        .PaddingVertical(4).PaddingHorizontal(4);

    internal static IContainer DividerRule(IContainer c) => c.BorderTop(0.6f).BorderColor(Colors.Grey.Darken1)
        .PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer TotalRule(IContainer c) => c.BorderTop(0.8f).BorderColor(Colors.Black)
        .PaddingVertical(4).PaddingHorizontal(4);

    internal static IContainer BitBoxRow(IContainer c) => c.BorderBottom(0.8f).BorderColor(Colors.Black)
        .PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer PartyLineRow(IContainer c) => c.BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2)
        .PaddingVertical(2).PaddingHorizontal(4);

    // Font size that fits the longest text into the width, clamped between min(5, max) and max.
    internal static float FitFontSize(
        IEnumerable<string> texts, float width, float max, float per = 0.56f)
    {
        int longest = texts.Max(t => (t ?? "").Length);
        // Math.Min(5, max) keeps the lower bound from ever exceeding max, since Math.Clamp throws
        // when min > max. For example, width 100 with 20 characters gives 94/20/0.56 ≈ 8.39. With
        // 50 characters the result is ≈ 3.36, which is raised to 5.
        return Math.Clamp((width - 6) / Math.Max(longest, 1) / per, Math.Min(5, max), max);
    }

    // Label/amount line of a breakdown block; the amount sits right-aligned in a fixed 62 pt slot.
    private static void BreakdownRow(string label, string amount, bool bold, ref ColumnDescriptor column)
    {
        column.Item().PaddingVertical(0.5f).Row(r =>
        {
            // The local function adds Bold only when it is asked for, so the label and the amount
            // are always styled alike.
            TextBlockDescriptor t(TextBlockDescriptor d) => bold ? d.Bold() : d;
            t(r.RelativeItem().Text(label).FontSize(8.5f));
            t(r.ConstantItem(62).AlignRight().Text(amount).FontSize(8.5f));
        });
    }

    internal static IContainer RightSlot(IContainer c, bool right) =>
        right ? c.AlignRight() : c.AlignLeft();

    // Amount-in-words line with a single "Rupees" prefix.
    internal static string RupeesWords(string inWords)
    {
        string w = (inWords ?? "").Trim();
        // One leading "Rupees " is removed, ignoring case, so the prefix is never doubled. For
        // example, "rupees ten only" becomes "Rupees :-  ten only", and blank input gives "".
        if (w.StartsWith("Rupees ", StringComparison.OrdinalIgnoreCase))
            w = w["Rupees ".Length..];
        return w.Length == 0 ? "" : "Rupees :-  " + w;
    }

    internal static void PartyNameLines(ColumnDescriptor c, string label, string name, List<string> lines, float nameSize = 9)
    {
        c.Item().Row(lr =>
        {
            // A fixed 96 pt label column keeps names lined up across stacked party blocks. The
            // name is bold, and each extra line below it is 8.5 pt.
            lr.ConstantItem(96).Text(label);
            lr.RelativeItem().Column(nc =>
            {
                nc.Item().Text(name).FontSize(nameSize).Bold();
                foreach (var line in lines)
                    nc.Item().Text(line).FontSize(8.5f);
            });
        });
    }
}
