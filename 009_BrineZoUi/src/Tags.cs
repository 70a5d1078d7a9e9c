/*
 * Turns tag records into WPF visuals sized in millimetres and prints them on fixed pages. BuildTag
 * draws one tag as four text lines on a canvas. BuildPages places many tags on a grid of page
 * canvases, leaving empty the rows before the chosen start row. Print wraps those pages in a
 * FixedDocument and sends it to the printer picked in the dialog. Every size and position comes
 * from the TagProfile and is converted to 96-DPI pixels.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Media = System.Windows.Media;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui;

/// <summary>One tag's content: [Place] - Date, Name, Units / Qty, Rate /-.</summary>
public record TagData(DateOnly Date, string Place, string Name, decimal Bags, decimal Qty, decimal Rate);

/// <summary>
/// Renders a tag at the profile's measurements (mm → 96-DPI px) as a stack of
/// text lines. Reusable (preview + print).
/// </summary>
public static class TagPrinter
{
    /// <summary>
    /// Pixels per millimetre at 96 DPI, about 3.78, so a 50 mm tag becomes about 189 px.
    /// </summary>
    private const double Mm = 96.0 / 25.4;

    public static FrameworkElement BuildTag(TagProfile p, TagData d, bool showGuide)
    {
        double w = (double)p.TagWidthMm * Mm, h = (double)p.TagHeightMm * Mm;
        // The white background and grey border appear only when showGuide is true. Print passes
        // false, so printed tags stay transparent and borderless.
        var canvas = new Canvas { Width = w, Height = h, Background = showGuide ? Media.Brushes.White : Media.Brushes.Transparent, SnapsToDevicePixels = true };
        if (showGuide)
            canvas.Children.Add(new Border { Width = w, Height = h, BorderBrush = Media.Brushes.Gainsboro, BorderThickness = new Thickness(0.6) });

        var font = new Media.FontFamily(string.IsNullOrWhiteSpace(p.FontName) ? "Segoe UI" : p.FontName);
        double baseSize = (double)p.FontSize;
        // Font sizes of zero or less fall back to fractions of the base size: with a 10 pt base,
        // the date is 8 pt and the name 8.8 pt.
        double dateSize = p.DateFontSize > 0 ? (double)p.DateFontSize : baseSize * 0.80;
        double nameSize = p.NameFontSize > 0 ? (double)p.NameFontSize : baseSize * 0.88;
        double innerW = w - 2 * (double)p.PadXMm * Mm;   // text width inside the horizontal padding

        TextElement(canvas, $"Date : {d.Date:dd/MM/yyyy}  - {d.Place}", 0, dateSize, false, p, font, innerW, w);
        TextElement(canvas, "Name : " + d.Name, 1, nameSize, true, p, font, innerW, w);
        TextElement(canvas, "Units : " + Num(d.Bags) + "    Qty : " + Num(d.Qty), 2, baseSize, false, p, font, innerW, w);
        TextElement(canvas, "Rate : " + Num(d.Rate) + " /-", 3, baseSize, false, p, font, innerW, w);
        return canvas;
    }

    /// <summary>Lays out tags onto fixed pages honoring start-row/column formatting.</summary>
    public static List<FrameworkElement> BuildPages(TagProfile p, IReadOnlyList<TagData> tags, int startRow, bool showGuide)
    {
        int cols = Math.Max(1, p.Columns);
        double ml = (double)p.MarginLeftMm, mt = (double)p.MarginTopMm;
        double tagW = (double)p.TagWidthMm, tagH = (double)p.TagHeightMm, gapX = (double)p.ColGapMm, gapY = (double)p.RowGapMm;
        double ox = (double)p.OffsetXMm, oy = (double)p.OffsetYMm;

        // Counts the rows that fit below the top margin, with a gap after each row; adding gapY
        // once cancels the trailing gap. A 297 mm page with a 10 mm top margin, 25 mm tags and 2
        // mm gaps gives floor(289 / 27) = 10 rows. The bottom margin and the offsets are not
        // subtracted.
        int rowsPerPage = Math.Max(1, (int)Math.Floor(((double)p.PageHeightMm - mt + gapY) / (tagH + gapY)));
        int perPage = cols * rowsPerPage;
        // Slots before the start row stay empty: startRow 3 with 3 columns starts filling at slot
        // 6, while startRow 0 or 1 starts at slot 0.
        int startIndex = Math.Max(0, startRow - 1) * cols;
        int total = tags.Count;
        // Empty input returns no pages before the page count is worked out.
        if (total == 0) return new List<FrameworkElement>();

        // Ceiling division over skipped and used slots: 6 skipped slots plus 30 tags, at 30 per
        // page, gives 65 / 30 = 2 pages.
        int pageCount = (startIndex + total + perPage - 1) / perPage;
        var pages = new List<FrameworkElement>(pageCount);
        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            pages.Add(new Canvas { Width = (double)p.PageWidthMm * Mm, Height = (double)p.PageHeightMm * Mm, Background = Media.Brushes.White, SnapsToDevicePixels = true });

        for (int i = 0; i < total; i++)
        {
            // Slots run across a row, then down the page, then on to the next page: seq 7 with 3
            // columns is row 2, column 1 of page 0.
            int seq = startIndex + i;
            int page = seq / perPage;
            int inPage = seq % perPage;
            int r = inPage / cols, c = inPage % cols;
            // The offsets shift every tag by the same amount, on top of the margins and gaps.
            double x = ml + c * (tagW + gapX) + ox;
            double y = mt + r * (tagH + gapY) + oy;

            var el = BuildTag(p, tags[i], showGuide);
            Canvas.SetLeft(el, x * Mm);
            Canvas.SetTop(el, y * Mm);
            ((Canvas)pages[page]).Children.Add(el);
        }
        return pages;
    }

    /// <summary>Print to the selected printer. Returns false if cancelled/no tags.</summary>
    public static bool Print(TagProfile p, IReadOnlyList<TagData> tags, int startRow)
    {
        // With no tags, no dialog is shown and nothing is printed. A cancelled dialog also returns
        // false.
        if (tags.Count == 0) return false;
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() != true) return false;

        double pageW = (double)p.PageWidthMm * Mm, pageH = (double)p.PageHeightMm * Mm;
        var pageSizeDips = new Size(pageW, pageH);
        var pages = BuildPages(p, tags, startRow, false);

        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = pageSizeDips;
        foreach (var page in pages)
        {
            var fp = new FixedPage { Width = pageW, Height = pageH };
            fp.Children.Add(page);
            // Measure and Arrange give each page its full-size layout before it goes into the
            // document the paginator prints.
            fp.Measure(pageSizeDips);
            fp.Arrange(new Rect(pageSizeDips));
            fp.UpdateLayout();
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fp);
            fixedDoc.Pages.Add(content);
        }
        dlg.PrintDocument(fixedDoc.DocumentPaginator, $"Tags ({tags.Count})");
        return true;
    }

    /// <summary>
    /// Whole numbers print without decimals and others with up to three, always with a dot: 12
    /// gives "12", 12.5 gives "12.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string Num(decimal v) => v == decimal.Truncate(v)
        ? v.ToString("0", CultureInfo.InvariantCulture)
        : v.ToString("0.###", CultureInfo.InvariantCulture);

    private static void TextElement(Canvas canvas, string text, int line, double sizePt, bool bold,
                                    TagProfile p, Media.FontFamily font, double innerW, double canvasW)
    {
        // The size is given in points and converted to 96-DPI pixels, so 10 pt becomes about 13.3
        // px. Text wider than the inner width is cut with an ellipsis, and an inner width of zero
        // or less falls back to the whole tag width.
        var tb = new TextBlock
        {
            Text = text ?? "", FontFamily = font,
            FontSize = sizePt * 96.0 / 72.0,
            Foreground = Media.Brushes.Black,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Width = innerW > 0 ? innerW : canvasW,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Canvas.SetLeft(tb, (double)p.PadXMm * Mm);
        // Each line sits PadY plus line × LineGap millimetres from the top, so the line spacing is
        // fixed and does not follow the font size.
        Canvas.SetTop(tb, ((double)p.PadYMm + line * (double)p.LineGapMm) * Mm);
        canvas.Children.Add(tb);
    }
}
