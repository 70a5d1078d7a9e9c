/*
 * Provides the QuestPDF building blocks that the partial DocumentPdf class uses to lay out a bill.
 * A dynamic component draws the bill's closing section inside a frame on each page, and covers it
 * with a continuation note on every page but the final one. Helpers write party details and
 * label–value rows into columns, and fixed-style cells show order numbers and dates. Small styling
 * functions add borders and padding to a container and return it for further chaining. Amount
 * strings are parsed with decimal.TryParse, anything unparsable counts as zero, and totals are
 * formatted back with two decimals.
 */
using System;
using System.Collections.Generic;
using BrineZo.Domain;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>
    /// The tail callback fills a column; its second argument is true when the page is not the last.
    /// Compose runs per page and always reports HasMoreContent = false, so the component never asks
    /// for extra pages of its own.
    /// </summary>
    private sealed class BillTailOnLastPage(Action<ColumnDescriptor, bool> tail) : IDynamicComponent
    {
        public DynamicComponentComposeResult Compose(DynamicContext context)
        {
            // Uses >= so that page equal to the total counts as last: page 3 of 3 is last, page 2
            // of 3 is not.
            var last = context.PageNumber >= context.TotalPages;
            var content = context.CreateElement(e =>
            {
                var framed = e.BorderLeft(1.5f).BorderRight(1.5f)
                              .BorderBottom(1.5f).BorderColor(FrameColor);
                if (last)
                {
                    framed.Column(c => tail(c, false));
                    return;
                }

                // On earlier pages the tail is still laid out, with true, as the primary layer, so
                // the frame takes its height. A vertically extended white layer then paints over
                // it, and a third layer puts the note at bottom-right; on page 2 of 3 it reads
                // "Continued on page 3 …".
                framed.Layers(layers =>
                {
                    layers.PrimaryLayer().Column(c => tail(c, true));
                    layers.Layer().ExtendVertical().Background(Colors.White);
                    layers.Layer()
                        .AlignBottom().AlignRight()
                        .PaddingHorizontal(8).PaddingBottom(6)
                        .Text($"Continued on page {context.PageNumber + 1} …").FontSize(8).Italic();
                });
            });
            return new DynamicComponentComposeResult { Content = content, HasMoreContent = false };
        }
    }

    /// <summary>
    /// The label sits in an 88-point column and the name is bold at nameSize, default 9. Each extra
    /// line follows at 8.5; an empty list leaves just the name.
    /// </summary>
    private static void Party(QuestPDF.Fluent.ColumnDescriptor c, string label, string name, List<string> lines, float nameSize = 9f)
    {
        c.Item().Row(row =>
        {
            row.ConstantItem(88).Text(label);
            row.RelativeItem().Column(nc =>
            {
                nc.Item().Text(name).FontSize(nameSize).Bold();
                foreach (var ln in lines) nc.Item().Text(ln).FontSize(8.5f);
            });
        });
    }

    /// <summary>
    /// A null block renders only the heading, with " :-" appended.
    /// </summary>
    internal static void PartyBlockFrom(IContainer container, string heading, DocumentPrintModel.PartyBlock? b)
    {
        container.Column(c =>
        {
            c.Item().Text(heading + " :-").FontSize(9f).SemiBold();
            if (b is null) return;
            c.Item().Text(b.Name).FontSize(10.5f).Bold();
            // The mailing name appears only when it is non-blank and differs from Name ignoring
            // case, so "ACME Traders" against "acme traders" is not repeated.
            if (!string.IsNullOrWhiteSpace(b.MailingName) &&
                !string.Equals(b.MailingName, b.Name, StringComparison.OrdinalIgnoreCase))
                Kv(c, "Mailing Name", b.MailingName);
            Kv(c, "Address", b.Address);
            // The State row is built by hand rather than through Kv so the state code can share
            // the value line. The code part is appended only when StateCode is non-blank.
            c.Item().Row(r =>
            {
                r.ConstantItem(LabelWidth).Text("State").FontSize(8.5f);
                r.ConstantItem(6).Text(":").FontSize(8.5f);
                r.RelativeItem().Text(t =>
                {
                    t.Span(b.State).FontSize(8.5f).SemiBold();
                    if (!string.IsNullOrWhiteSpace(b.StateCode))
                    {
                        t.Span("    Code : ").FontSize(8.5f);
                        t.Span(b.StateCode).FontSize(8.5f).SemiBold();
                    }
                });
            });
            Kv(c, "Pincode", b.Pincode);
            Kv(c, "GSTIN/UIN", b.Gstin);
        });
    }

    /// <summary>
    /// Fixed LabelWidth and 6-point colon columns keep the colons aligned across every Kv row. The
    /// value fills the remaining width.
    /// </summary>
    internal static void Kv(QuestPDF.Fluent.ColumnDescriptor c, string label, string value)
    {
        c.Item().Row(r =>
        {
            r.ConstantItem(LabelWidth).Text(label).FontSize(8.5f);
            r.ConstantItem(6).Text(":").FontSize(8.5f);
            r.RelativeItem().Text(value).FontSize(8.5f).SemiBold();
        });
    }

    /// <summary>
    /// Returns 0 for null or unparsable text. Parsing follows the current culture.
    /// </summary>
    internal static decimal Dec(string s) => decimal.TryParse(s, out var d) ? d : 0;

    /// <summary>
    /// width is a relative weight shared with sibling items in the row. The last cell gets no right
    /// divider, leaving the row's right edge to its enclosure.
    /// </summary>
    private static void ValueCell(RowDescriptor boxes, float width, string text, bool last = false)
    {
        var el = boxes.RelativeItem(width);
        if (!last) el = el.BorderRight(0.8f).BorderColor(LineColor);
        el.PaddingHorizontal(3).PaddingVertical(3)
                .AlignRight()
            .Text(text).FontSize(9f).Bold();
    }

    /// <summary>
    /// The label and value spans are joined with no separator, so the label must carry its own
    /// spacing. This cell differs from OrderDateCell only in vertical padding, 7 against 4; the
    /// Large variants use 9-point text instead of 8.
    /// </summary>
    private static void OrderNoCell(RowDescriptor r, string label, string value, bool last = false)
    {
        r.RelativeItem().BorderRight(last ? 0 : 0.8f).BorderColor(LineColor)
            .PaddingVertical(7).PaddingHorizontal(6)
            .Text(t =>
            {
                t.Span(label).FontSize(8f).SemiBold();
                t.Span(value).FontSize(8f);
            });
    }

    private static void OrderDateCell(RowDescriptor r, string label, string value, bool last = false)
    {
        r.RelativeItem().BorderRight(last ? 0 : 0.8f).BorderColor(LineColor)
            .PaddingVertical(4).PaddingHorizontal(6)
            .Text(t =>
            {
                t.Span(label).FontSize(8f).SemiBold();
                t.Span(value).FontSize(8f);
            });
    }

    private static void OrderNoCellLarge(RowDescriptor r, string label, string value, bool last = false)
    {
        r.RelativeItem().BorderRight(last ? 0 : 0.8f).BorderColor(LineColor)
            .PaddingVertical(7).PaddingHorizontal(6)
            .Text(t =>
            {
                t.Span(label).FontSize(9f).SemiBold();
                t.Span(value).FontSize(9f);
            });
    }

    private static void OrderDateCellLarge(RowDescriptor r, string label, string value, bool last = false)
    {
        r.RelativeItem().BorderRight(last ? 0 : 0.8f).BorderColor(LineColor)
            .PaddingVertical(4).PaddingHorizontal(6)
            .Text(t =>
            {
                t.Span(label).FontSize(9f).SemiBold();
                t.Span(value).FontSize(9f);
            });
    }

    /// <summary>
    /// RuleTop also draws a right divider; RuleOnly draws just the bottom rule.
    /// </summary>
    internal static IContainer RuleTop(IContainer c) =>
        c.BorderBottom(1).BorderRight(0.8f).BorderColor(RuleColor).PaddingVertical(4).PaddingHorizontal(4);

    internal static IContainer RuleOnly(IContainer c) =>
        c.BorderBottom(1).BorderColor(RuleColor).PaddingVertical(4).PaddingHorizontal(4);

    internal static IContainer GridCellRight(IContainer c) =>
        c.BorderRight(0.8f).BorderColor(LineColor).PaddingVertical(2.5f).PaddingHorizontal(4);

    internal static IContainer GridCell(IContainer c) =>
        c.PaddingVertical(2.5f).PaddingHorizontal(4);

    internal static IContainer SummaryCell(IContainer c) =>
        c.BorderColor(Colors.Grey.Medium).BorderRight(0.8f).BorderTop(1).PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer SummaryCellLast(IContainer c) =>
        c.BorderColor(Colors.Grey.Medium).BorderTop(1).PaddingVertical(3).PaddingHorizontal(4);

    internal static void SummaryLine(ColumnDescriptor cc, string label, string value, bool strong)
    {
        cc.Item().Row(x =>
        {
            var size = strong ? 8.5f : 8f;
            var labelText = x.ConstantItem(88).Text(label).FontSize(size);
            var valueText = x.RelativeItem().Text(value).FontSize(size);
            if (strong)
            {
                labelText.SemiBold();
                valueText.SemiBold();
            }
        });
    }

    /// <summary>
    /// The literal comparison treats blank text and exactly "0.00" as no amount, while "0" or "0.0"
    /// still count. HasValue applies the same test.
    /// </summary>
    internal static bool HasAmount(string s) => !string.IsNullOrWhiteSpace(s) && s != "0.00";

    /// <summary>
    /// Unparsable entries are skipped, so ["10.5", "x", "2"] gives "12.50", and an empty sequence
    /// gives "0.00". SumValues computes the same result.
    /// </summary>
    internal static string SumAmounts(IEnumerable<string> vals)
    {
        decimal total = 0;
        foreach (var v in vals)
            if (decimal.TryParse(v, out var d)) total += d;
        return total.ToString("0.00");
    }

    internal static IContainer SummaryFirst(IContainer c) =>
        c.BorderColor(Colors.Grey.Medium).BorderTop(1).PaddingVertical(3).PaddingHorizontal(4);

    internal static IContainer TopRuleCell(IContainer c) =>
        c.BorderTop(1).BorderColor(Colors.Grey.Medium).PaddingVertical(3).PaddingHorizontal(4);

    internal static string SumValues(IEnumerable<string> vals)
    {
        decimal total = 0;
        foreach (var v in vals)
            if (decimal.TryParse(v, out var d)) total += d;
        return total.ToString("0.00");
    }

    internal static IContainer TopRuleCellAlt(IContainer c) =>
        c.BorderTop(1).BorderColor(Colors.Grey.Medium).PaddingVertical(3).PaddingHorizontal(4);

    internal static bool HasValue(string s) => !string.IsNullOrWhiteSpace(s) && s != "0.00";

    internal static IContainer TotalsCell(IContainer c) =>
        c.BorderColor(Colors.Grey.Darken1).BorderTop(1).BorderBottom(1)
            .PaddingVertical(3).PaddingHorizontal(3);

    internal static IContainer CompactCell(IContainer c) =>
        c.PaddingVertical(1.5f).PaddingHorizontal(3);

    /// <summary>
    /// Uses heavier 1.3-point rules in a darker grey than TotalsCell, which sets the grand total
    /// apart from ordinary totals.
    /// </summary>
    internal static IContainer GrandTotalCell(IContainer c) =>
        c.BorderTop(1.3f).BorderBottom(1.3f).BorderColor(Colors.Grey.Darken2)
            .PaddingVertical(3).PaddingHorizontal(3);

    /// <summary>
    /// The header and total rows of the deduction table share a light grey fill. Body cells only
    /// get a pale bottom rule.
    /// </summary>
    internal static IContainer DeductionHeaderCell(IContainer c) =>
        c.Background(Colors.Grey.Lighten4)
            .BorderBottom(1).BorderColor(Colors.Grey.Medium)
            .PaddingVertical(2).PaddingHorizontal(4);

    internal static IContainer DeductionCell(IContainer c) =>
        c.BorderColor(Colors.Grey.Lighten2).BorderBottom(1).PaddingVertical(2).PaddingHorizontal(4);

    internal static IContainer DeductionTotalCell(IContainer c) =>
        c.Background(Colors.Grey.Lighten4)
            .BorderColor(Colors.Grey.Medium).BorderTop(1)
            .PaddingVertical(2).PaddingHorizontal(4);
}
