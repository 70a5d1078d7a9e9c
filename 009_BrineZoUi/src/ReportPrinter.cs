using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using BrineZo.Reports;

namespace BrineZo.Ui;

// Optional printing (WPF PrintDialog path). Pages are rendered to
// images by ReportPdf.GenerateImages — the same PDF engine — and
// printed via a FixedDocument with one FixedPage per image, so the
// printout matches the exported PDF.
public static class ReportPrinter
{
    // Returns false if the user cancelled the dialog.
    public static bool Print(ReportPdfModel model, string jobName)
    {
        var pages = ReportPdf.GenerateImages(model);
        // Nothing rendered means nothing to print, reported as false, the same result as a cancel.
        if (pages.Count == 0) return false;

        var dlg = new PrintDialog();
        // The dialog is shown only after rendering, so a failed render never shows a print dialog.
        if (dlg.ShowDialog() != true) return false;

        // Each page is sized to the printer's printable area chosen in the dialog, not to the PDF
        // page size.
        var page = new Size(dlg.PrintableAreaWidth,
                            dlg.PrintableAreaHeight);
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = page;

        foreach (var png in pages)
        {
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                bmp.BeginInit();
                // OnLoad decodes the image before the stream is disposed at the end of the using
                // block; without it the bitmap would read a closed stream.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the bitmap immutable so it can be used by the print pipeline off the
            // UI thread.
            bmp.Freeze();

            var img = new Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            var fixedPage = new FixedPage
            {
                Width = page.Width,
                Height = page.Height,
            };
            FixedPage.SetLeft(img, 0);
            FixedPage.SetTop(img, 0);
            img.Width = page.Width;
            img.Height = page.Height;
            fixedPage.Children.Add(img);
            // Measure and arrange by hand because the page is never shown; an unlaid-out page
            // would print empty.
            fixedPage.Measure(page);
            fixedPage.Arrange(new Rect(page));
            fixedPage.UpdateLayout();

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
            doc.Pages.Add(content);
        }

        dlg.PrintDocument(doc.DocumentPaginator, jobName);
        return true;
    }
}
