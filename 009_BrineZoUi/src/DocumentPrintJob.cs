using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineZo.Ui;

/// <summary>
/// Print helper for the in-app Print buttons: PNG page images are laid onto a FixedDocument,
/// one image per page, and printed through the printer chosen in the standard print dialog.
/// </summary>
public sealed class DocumentPrintJob
{
    private readonly FixedDocument document = new();
    private readonly PrintDialog dialog;
    private readonly Size pageSize;
    private readonly string jobName;
    private bool printed;

    private DocumentPrintJob(PrintDialog dialog, string jobName)
    {
        this.dialog = dialog;
        this.jobName = jobName;
        // Every page is sized to the printable area of the printer chosen in the dialog, so pages
        // must be added after Begin and not reused across printers.
        pageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        document.DocumentPaginator.PageSize = pageSize;
    }

    /// <summary>
    /// Starts a print job behind the standard Windows print dialog. Returns null when the
    /// user cancels, which the caller treats as "do nothing".
    /// </summary>
    public static DocumentPrintJob? Begin(string jobName)
    {
        var dialog = new PrintDialog();
        return dialog.ShowDialog() == true ? new DocumentPrintJob(dialog, jobName) : null;
    }

    /// <summary>How many pages have been added so far.</summary>
    public int PageCount => document.Pages.Count;

    /// <summary>
    /// Queues one PNG image as a page, scaled to fit one printable area. Each call
    /// adds another page.
    /// </summary>
    public void AddPage(byte[] png)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(png))
        {
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // the stream is disposed right after
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        // Freezing makes the bitmap read-only and usable outside the thread that created it.
        bitmap.Freeze();
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            Width = pageSize.Width,
            Height = pageSize.Height
        };
        var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
        FixedPage.SetLeft(image, 0);
        FixedPage.SetTop(image, 0);
        page.Children.Add(image);
        // Measure and Arrange are needed because the page is never shown on screen. Without them
        // the image may print with no size.
        page.Measure(pageSize);
        page.Arrange(new Rect(pageSize)); // the FixedPage sizes itself + its children from this
        page.UpdateLayout();
        var content = new PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        document.Pages.Add(content);
    }

    /// <summary>Prints the queued pages. False if already printed or there is nothing to print.</summary>
    public bool Send()
    {
        // Send is one-shot: a second call, or a call with no pages, prints nothing and returns
        // false.
        if (printed || document.Pages.Count == 0) return false;
        printed = true;
        dialog.PrintDocument(document.DocumentPaginator, jobName);
        return true;
    }
}
