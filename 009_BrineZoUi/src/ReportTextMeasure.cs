using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BrineZo.Reports;

namespace BrineZo.Ui;

// In-process text measurement for autofit: asks WPF (the same renderer
// that draws the grid) for the pixel width of a header/cell string in
// the configured report font.
public static class ReportTextMeasure
{
    // Width of `text` in the given font, size + weight.
    public static double Width(string text, string family,
                               double points, bool bold, bool italic)
    {
        var typeface = new Typeface(
            new FontFamily(family),
            italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // Pixels per dip of 1.0 measures in device-independent units, matching the grid's layout
        // units.
        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            points,
            Brushes.Black,
            1.0);
        // Trailing spaces count toward the width, so padded headers are not truncated.
        return ft.WidthIncludingTrailingWhitespace;
    }
}
