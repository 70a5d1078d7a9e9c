using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Printing;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Ui;

/// <summary>
/// Prints a cheque: date boxes, payee, amount in figures and in words, and the
/// optional A/C Payee crossing, placed at the profile's positions.
///
/// Pure function of (profile, cheque) so both the preview and the printer get the identical
/// layout — what you see is what the printer gets.
/// </summary>
public static class ChequePrinter
{
    /// <summary>Layout is declared in millimetres and converted once at the edges.</summary>
    private const double Mm = 96.0 / 25.4;

    /// <summary>
    /// The amount's figures use Indian grouping (1,00,789 rather than 100,789).
    /// Clone + NumberGroupSizes = {3,2} is the en-IN rule.
    /// </summary>
    private static readonly CultureInfo IndianNumbers = MakeIndianCulture();
    private static CultureInfo MakeIndianCulture()
    {
        var ci = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // Groups of 3 then 2 repeated: 1234567.89 formats as 12,34,567.89.
        ci.NumberFormat.NumberGroupSizes = new[] { 3, 2 };
        return ci;
    }

    public static FrameworkElement Build(ChequeProfile p, ChequeData d, bool showGuide = false)
    {
        var canvas = new Canvas
        {
            Width               = (double)p.WidthMm  * Mm,
            Height              = (double)p.HeightMm * Mm,
            // The printed piece has NO background — on real paper the cheque's own
            // printing shows through. The white sheet is drawn only behind the on-screen guide.
            Background          = showGuide ? Brushes.White : Brushes.Transparent,
            SnapsToDevicePixels = true
        };

        if (showGuide)
            canvas.Children.Add(new Border
            {
                Width           = canvas.Width,
                Height          = canvas.Height,
                BorderBrush     = Brushes.Gainsboro,
                BorderThickness = new Thickness(1)
            });

        var ox = (double)p.OffsetXMm;
        var oy = (double)p.OffsetYMm;
        // A blank font name falls back to Consolas, a fixed-width face that lines digits up with
        // the date boxes.
        var font = new FontFamily(string.IsNullOrWhiteSpace(p.FontName) ? "Consolas" : p.FontName);
        // E.g. 12 pt × 96 / 72 = 16 DIPs.
        var fs   = (double)p.FontSize * 96.0 / 72.0;     // points → WPF device-independent pixels

        if (d.AcPayee)
        {
            // Two parallel diagonals 4 DIPs apart, each 15 DIPs across and down, make the
            // crossing.
            double px = ((double)p.AcPayeeXMm + ox) * Mm, py = ((double)p.AcPayeeYMm + oy) * Mm;
            for (int k = 0; k < 2; k++)
                canvas.Children.Add(new Line
                {
                    X1 = px + k * 4, Y1 = py,
                    X2 = px + k * 4 + 15, Y2 = py + 15,
                    Stroke = Brushes.Black, StrokeThickness = 1.2
                });
            // Offsets are passed in mm unshifted because text() adds the profile offset itself.
            text("A/C Payee", (double)p.AcPayeeXMm + 7, (double)p.AcPayeeYMm - 0.5);
        }

        // One digit per date box.
        var date = d.Date.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
        // ddMMyyyy always gives eight digits, one per box, spaced DateBoxGapMm apart.
        for (int i = 0; i < date.Length; i++)
            text(date[i].ToString(), (double)p.DateXMm + i * (double)p.DateBoxGapMm, (double)p.DateYMm, bold: true);

        text(d.Payee, (double)p.PayeeXMm, (double)p.PayeeYMm, (double)p.PayeeWidthMm, bold: true);
        // Stars before and "/-" after stop figures being added on either side.
        text("**" + d.Amount.ToString("#,##0.00", IndianNumbers) + "/-",
            (double)p.AmountFigXMm, (double)p.AmountFigYMm, bold: true);
        text(AmountInWords.ToRupees(d.Amount), (double)p.AmountWordsXMm, (double)p.AmountWordsYMm,
            (double)p.AmountWordsWidthMm);

        void text(string t, double x, double y,
                  double? widthMm = null, bool bold = false)
        {
            var surface = new TextBlock()
            {
                Text = t ?? "",
                FontFamily = font,
                FontSize = fs,
                Foreground = Brushes.Black,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            // Only a given width wraps; unwrapped text runs on past the field.
            if (widthMm is { } w)
            {
                surface.Width = w * Mm;
                surface.TextWrapping = TextWrapping.Wrap;
            }
            // Every item is shifted by the profile offset, so the whole layout can be nudged to
            // fit a printer.
            Canvas.SetLeft(surface, (x + ox) * Mm);
            Canvas.SetTop(surface, (y + oy) * Mm);
            canvas.Children.Add(surface);
        }

        return canvas;
    }

    // ---------------------------------------------------------------- print

    /// <summary>Prints one cheque. The register's table uses <see cref="PrintMany"/>.</summary>
    public static bool Print(ChequeProfile p, ChequeData d) =>
        PrintMany(p, new[] { d });

    /// <summary>
    /// Prints one cheque per item — ONE dialog, one document, one job — and returns
    /// whether it printed. Each page is the slip's own size; a landscape profile prints
    /// the same layout turned clockwise.
    ///
    /// The document is a <see cref="FixedDocument"/> of exact pages.
    /// </summary>
    public static bool PrintMany(ChequeProfile p, IReadOnlyList<ChequeData> items)
    {
        // An empty list opens no dialog and reports not printed.
        if (items.Count == 0) return false;

        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return false;

        var landscape = p.Orientation == ChequeOrientation.Landscape;
        var wMm = (double)p.WidthMm * Mm;
        var hMm = (double)p.HeightMm * Mm;
        var pageWidth  = landscape ? hMm : wMm;
        var pageHeight = landscape ? wMm : hMm;
        var pageSize = new Size(pageWidth, pageHeight);

        // A turned slip stands upright on the page, so its ticket is portrait.
        var ticket = dlg.PrintTicket;
        // The ticket is set opposite to the profile: the slip is rotated, so the page itself
        // stands upright.
        if (ticket != null)
            ticket.PageOrientation = landscape
                ? System.Printing.PageOrientation.Portrait
                : System.Printing.PageOrientation.Landscape;

        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = pageSize;

        foreach (var cheque in items)
        {
            var slip = Build(p, cheque);
            // Rotating 90° about the origin moves the slip to negative x; translating by its
            // height brings it back onto the page.
            if (landscape)
                slip.RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(90),            // clockwise: x' = size − y, y' = x
                        new TranslateTransform(hMm, 0)
                    }
                };

            var fixedPage = new FixedPage { Width = pageWidth, Height = pageHeight };
            fixedPage.Children.Add(slip);
            // FixedPage content must be measured and arranged before printing, or it can print
            // blank or mis-sized.
            fixedPage.Measure(pageSize);
            fixedPage.Arrange(new Rect(pageSize));
            fixedPage.UpdateLayout();

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
            doc.Pages.Add(content);
        }

        dlg.PrintDocument(doc.DocumentPaginator,
            items.Count > 1 ? $"Cheques ({items.Count})" : "Cheque");
        return true;
    }
}

/// <summary>A cheque's fill data.</summary>
public record ChequeData(DateTime Date, string Payee, decimal Amount, bool AcPayee);
