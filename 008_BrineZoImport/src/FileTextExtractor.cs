/*
 * Turns a PDF or image into an ExtractedDocument of per-page text plus word boxes. A PDF is
 * opened, with the password only when one is given, and each page yields positioned words and line
 * text. Any other extension is sent whole to OCR as a single page. An encrypted PDF raises
 * StatementPasswordRequiredException.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace BrineZo.Import;

/// <summary>Reads text — with position — from a PDF, or OCRs an image when there is none.</summary>
public static class FileTextExtractor
{
    public static readonly string[] SupportedExtensions = { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

    public static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static ExtractedDocument Extract(string path, string? password = null)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Extract does not check IsSupported, so every non-.pdf extension goes to OCR.
        return ext == ".pdf" ? ExtractPdf(path, password) : ExtractImage(path);
    }

    private static ExtractedDocument ExtractPdf(string path, string? password)
    {
        var pages = new List<ExtractedPage>();
        PdfDocument doc;
        try
        {
            doc = string.IsNullOrEmpty(password)
                ? PdfDocument.Open(path)
                : PdfDocument.Open(path, new ParsingOptions { Password = password });
        }
        catch (PdfDocumentEncryptedException)
        {
            // The flag records whether a password was supplied, so a wrong password can be told
            // apart from a missing one.
            throw new StatementPasswordRequiredException(!string.IsNullOrEmpty(password));
        }
        using (doc)
        {
            foreach (var page in doc.GetPages())
            {
                var words = SafeWords(page);
                string lineText;
                try { lineText = ContentOrderTextExtractor.GetText(page); }
                catch { lineText = page.Text ?? string.Empty; }
                // If content-order text is shorter than 10 non-blank characters, the page's plain
                // text is used instead.
                if (lineText.Trim().Length < 10) lineText = page.Text ?? string.Empty;
                pages.Add(new ExtractedPage(page.Number, lineText, words));
            }
        }
        return new ExtractedDocument { Pages = pages, UsedOcr = false };
    }

    /// <summary>
    /// A failure here gives an empty word list, so the page keeps its text but loses positions.
    /// </summary>
    private static List<TextWord> SafeWords(Page page)
    {
        try
        {
            return page.GetWords()
                .Select(w => new TextWord(w.Text, w.BoundingBox.Left, w.BoundingBox.Right,
                                          w.BoundingBox.Top, w.BoundingBox.Bottom))
                .ToList();
        }
        catch { return new List<TextWord>(); }
    }

    private static ExtractedDocument ExtractImage(string path)
    {
        var text = Ocr.ReadImageFile(path);
        // An OCR page carries no word positions.
        return new ExtractedDocument
        {
            Pages = new List<ExtractedPage> { new(1, text, Array.Empty<TextWord>()) },
            UsedOcr = true,
        };
    }
}
