/*
 * Builds the pieces of the document PDF's goods section with QuestPDF: small text helpers,
 * labelled field rows, the ruled goods table and the totals strip beneath it. GoodsTable lays out
 * one row per model line, and DescriptionCell fills each line's description cell with the item
 * plus at most one grey detail or buyer line. TotalsRow sizes its cells from the same GoodsColumns
 * widths, so its figures line up under the table's columns. All ruling shares LineColor.
 */
namespace BrineZo.Reports;

using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

public static partial class DocumentPdf
{
    // Deo sheet uses cell ruling rather than the grey panel: only header
    // cells draw the full cross (the leading border closes the first cell's
    // left edge), and data rows draw right+bottom so the two layers meet.
    // Dividers are opt-out (`divider: false`) for the first goods column and
    // the gutter before the Rate/£ figure block, which carry no ruling.
    private static void RefCell(IContainer container, string head, string value, bool divider)
    {
        // With divider false the right border is zero width, so only the bottom rule is drawn; the
        // head and value stack inside the padding.
        container.BorderBottom(0.8f).BorderRight(divider ? 0.8f : 0).BorderColor(LineColor)
            .PaddingHorizontal(6).PaddingVertical(3)
            .Column(c =>
            {
                c.Item().Text(head).FontSize(8);
                c.Item().Text(value).FontSize(10).SemiBold();
            });
    }

    /// <summary>Joins non-empty parts with a separator, trimmed.</summary>
    private static string Join(string separator, params string[] parts) =>
        string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

    /// <summary>Capitalises the first letter of each word; a letter after an
    /// apostrophe stays lower case, so "fd's" comes out "Fd's".</summary>
    private static string Proper(string text)
    {
        // Null comes back as "" and empty comes back unchanged, so callers always get a non-null
        // string.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Only letters change case; digits, spaces and punctuation are copied through. For
            // example "o'neil 3rd" becomes "O'neil 3rd": the 'n' follows an apostrophe and the 'r'
            // follows a digit, so both stay lower case.
            if (char.IsLetter(chars[i]))
            {
                // The first character has no predecessor; '\0' is neither a letter, a digit nor an
                // apostrophe, so a leading letter is upper-cased.
                var prev = i == 0 ? '\0' : chars[i - 1];
                chars[i] = (char.IsLetterOrDigit(prev) || prev == '\'')
                    ? char.ToLower(chars[i])
                    : char.ToUpper(chars[i]);
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Label and value are two spans of one text line at the same size, with no separator added, so
    /// the label must carry its own punctuation or trailing space.
    /// </summary>
    private static void Field(ColumnDescriptor c, string label, string value, float size = 8)
    {
        c.Item().Text(t =>
        {
            t.Span(label).FontSize(size).SemiBold();
            t.Span(value).FontSize(size);
        });
    }

    private static void BigField(ColumnDescriptor c, string label, string value)
    {
        c.Item().PaddingBottom(2).Row(row =>
        {
            // The label sits in a fixed 64-point column with " :-" appended, so values in
            // consecutive BigField rows start at the same x position.
            row.ConstantItem(64).Text(label + " :-").FontSize(10.5f).SemiBold();
            row.RelativeItem().Text(value).FontSize(10.5f);
        });
    }

    private static void PanelRow(ColumnDescriptor c, string label, string value,
        bool semi = false, bool bold = false, float? size = null)
    {
        c.Item().Row(row =>
        {
            // An explicit size is used as given; otherwise plain rows get 7.5 + 2 = 9.5 and semi
            // or bold rows get 8 + 2 = 10.
            var defaultSize = semi || bold ? 8f : 7.5f;
            var effectiveSize = size ?? defaultSize + 2f;
            var labelText = row.RelativeItem().Text(label).FontSize(effectiveSize);
            // Bold takes precedence, so a row passed both semi and bold renders bold only.
            if (bold)
            {
                labelText.Bold();
            }
            else if (semi)
            {
                labelText.SemiBold();
            }

            // The value column is a fixed 72 points wide and right-aligned, so figures in stacked
            // panel rows line up on their right edge.
            var valueText = row.ConstantItem(size.HasValue ? 72 : 72).AlignRight().Text(value).FontSize(effectiveSize);
            if (bold)
            {
                valueText.Bold();
            }
            else if (semi)
            {
                valueText.SemiBold();
            }
        });
    }

    private static void GoodsTable(IContainer container, DocumentPrintModel m)
    {
        container.Table(table =>
        {
            // Columns: Sr. | Description | HSN | Units | Pack | Ext. | Qty | Rate | Amount
            table.ColumnsDefinition(cols =>
            {
                // QuestPDF fills cells left to right and wraps to a new row after the last column.
                // The nine header cells and nine cells per line therefore form single rows only
                // when GoodsColumns holds nine widths.
                foreach (var width in GoodsColumns)
                {
                    cols.RelativeColumn(width);
                }
            });

            table.Header(h =>
            {
                // Header cells draw all four borders. Data cells draw only right and bottom, and
                // the full box above supplies the top and left edges.
                static IContainer RuledHeaderCell(IContainer cell) => cell.BorderColor(LineColor).Border(0.8f)
                    .Padding(5);
                h.Cell().Element(RuledHeaderCell).Text("Sr.").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).Text("Description").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).Text("HSN").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("Units").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("Pack").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("Ext.").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("Qty").FontSize(10).SemiBold();
                h.Cell().Element(RuledHeaderCell).AlignRight().Text("Rate").FontSize(10).SemiBold();
                h.Cell().Element(BillHeaderCell).AlignRight().Text("Amount").FontSize(10).SemiBold();
                static IContainer BillHeaderCell(IContainer cell) => cell.BorderColor(LineColor).Border(0.8f)
                    .BorderColor(LineColor)
                    .Padding(5);
            });

            // The serial number is pre-incremented, so the first line shows 1.
            var index = 0;
            foreach (var line in m.Lines)
            {
                // Each data cell closes its own right and bottom edges. The Amount cell uses the
                // same ruling through BillCell.
                static IContainer RuledCell(IContainer cell) => cell.BorderRight(0.8f).BorderBottom(0.8f)
                    .BorderColor(LineColor).Padding(4);
                table.Cell().Element(RuledCell).Text((++index).ToString()).FontSize(10);
                // Desc cell: item + detail line (coupon/FormI/buyer), as DEO.
                table.Cell().Element(RuledCell).Column(c => DescriptionCell(c, m, line));
                table.Cell().Element(RuledCell).Text(line.Hsn).FontSize(10);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Bags).FontSize(10);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Pack).FontSize(10);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Extra).FontSize(10);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Qty).FontSize(10);
                table.Cell().Element(RuledCell).AlignRight().Text(line.Rate).FontSize(10);
                table.Cell().Element(BillCell).AlignRight().Text(line.Amount).FontSize(10);
                static IContainer BillCell(IContainer cell) => cell.BorderRight(0.8f).BorderBottom(0.8f)
                    .BorderColor(LineColor)
                    .Padding(4);
            }
        });
    }

    /// <summary>A goods line's description cell: the item, then one detail line (coupon/Form I) or
    /// the buyer.</summary>
    private static void DescriptionCell(ColumnDescriptor c, DocumentPrintModel m, DocumentPrintModel.LineRow line)
    {
        c.Item().Text(line.Item).FontSize(11.5f);
        var details = new List<string>();
        // The coupon number is shown only when the model enables coupon detail and the line's
        // number is not "".
        if (m.ShowCouponDetail && line.CouponNo != "")
        {
            details.Add("Cpn- " + line.CouponNo);
        }
        // The agent name is proper-cased, and any part that is "" is dropped before joining. For
        // example "ram lal" and "F12" give "Ram Lal - F12", and an empty FormINo gives just "Ram
        // Lal".
        var formILine = m.ShowFormIDetail
            ? string.Join(" - ", new[] { Proper(line.CommissionAgent), line.FormINo }
                .Where(s => s != ""))
            : "";
        if (formILine != "")
        {
            details.Add(formILine);
        }
        if (details.Count > 0)
        {
            // One line, overflow hidden (height, not maxWidth):
            // the desktop truncates the line rather than
            // wrapping it under the item text.
            c.Item().Height(9).Text(string.Join("   ", details)).ClampLines(1)
                .FontSize(GoodsDetail)
                .FontColor(Colors.Grey.Darken1);
        }
        else if (line.Buyer != "")
        {
            // DEO invoicebuyer: the buyer line takes the slot
            // the coupon/FormI detail line would otherwise use.
            c.Item().Text(line.Buyer).FontSize(9)
                .FontColor(Colors.Grey.Darken1);
        }
    }

    private static void TotalsRow(RowDescriptor r, DocumentPrintModel m)
    {
        // The goods strip's inner cells reuse the table's column widths. The first three are
        // merged under "Total Units:", so each total falls under its own column.
        r.RelativeItem(3).Row(g =>
        {
            g.RelativeItem(GoodsColumns[0] + GoodsColumns[1] + GoodsColumns[2])
                .BorderRight(0.8f).BorderColor(LineColor)
                .PaddingVertical(3).PaddingHorizontal(4)
                .Text("Total Units:").FontSize(8).Bold();
            g.RelativeItem(GoodsColumns[3]).BorderRight(0.8f).BorderColor(LineColor)
                .PaddingVertical(3).PaddingHorizontal(4)
                .AlignRight().Text(m.TotalBags).FontSize(8).Bold();
            // The Pack and Rate cells are left empty but keep their right border, so the vertical
            // ruling carries on unbroken through the totals strip.
            g.RelativeItem(GoodsColumns[4]).BorderRight(0.8f).BorderColor(LineColor);
            g.RelativeItem(GoodsColumns[5]).BorderRight(0.8f).BorderColor(LineColor)
                .PaddingVertical(3).PaddingHorizontal(4)
                .AlignRight().Text(m.TotalExtra).FontSize(8).Bold();
            g.RelativeItem(GoodsColumns[6]).BorderRight(0.8f).BorderColor(LineColor)
                .PaddingVertical(3).PaddingHorizontal(4)
                .AlignRight().Text(m.TotalQty).FontSize(8).Bold();
            g.RelativeItem(GoodsColumns[7]).BorderRight(0.8f).BorderColor(LineColor);
            g.RelativeItem(GoodsColumns[8]).PaddingVertical(3).PaddingHorizontal(2)
                .AlignRight().Text(m.GoodsTotal).FontSize(8).Bold();
        });
        // A fixed 160-point panel sits on the right of the strip. It shows the Round Off row only
        // when the model's RoundOff is not "", and otherwise stays empty.
        r.ConstantItem(160).BorderLeft(1).BorderColor(LineColor)
            .PaddingVertical(3).PaddingHorizontal(5)
            .Column(c =>
            {
                if (m.RoundOff != "")
                {
                    c.Item().Row(x =>
                    {
                        x.RelativeItem().Text("Round Off").FontSize(8).SemiBold();
                        x.ConstantItem(60).AlignRight().Text(m.RoundOff).FontSize(8).SemiBold();
                    });
                }
            });
    }
}
