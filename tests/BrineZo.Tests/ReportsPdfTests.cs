using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;
using Xunit;

namespace BrineZo.Tests;

/// <summary>Page layout of the PDFs (the QuestPDF stand-in drawing through PDFsharp), read back with PdfPig.</summary>
public class ReportsPdfTests
{
    /// <summary>A ledger-like page: a header row of two relative items, a long note, an 80-row table and a page-number footer.</summary>
    private static IDocument Ledger() => Document.Create(c => c.Page(page =>
    {
        page.Size(PageSizes.A4);
        page.Margin(24);
        page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI"));
        page.Header().Row(r =>
        {
            r.RelativeItem().Text("LEFTCELL");
            r.RelativeItem(3).Text("RIGHTCELL");
        });
        page.Content().Column(col =>
        {
            col.Item().Width(120).Text("a long note that cannot stay on one line of a narrow box");
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(d => { d.ConstantColumn(40); d.RelativeColumn(); });
                t.Header(h => { h.Cell().Text("Sr"); h.Cell().Text("Particulars"); });
                for (int i = 1; i <= 80; i++)
                {
                    t.Cell().Padding(3).Text(i.ToString());
                    t.Cell().Padding(3).Text("Row " + i);
                }
            });
        });
        page.Footer().AlignCenter().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" of "); t.TotalPages(); });
    }));

    [Fact]
    public void Table_runs_to_a_second_page_with_its_header_and_page_numbers()
    {
        using var pdf = PdfDocument.Open(Ledger().GeneratePdf());
        Assert.Equal(2, pdf.NumberOfPages);
        var second = pdf.GetPage(2).Text;
        Assert.Contains("SrParticulars", second);
        Assert.Contains("Row 80", string.Join(" ", pdf.GetPage(2).GetWords().Select(w => w.Text)));
        Assert.Contains("Page 2 of 2", string.Join(" ", pdf.GetPage(2).GetWords().Select(w => w.Text)));
    }

    [Fact]
    public void Relative_items_share_the_width_and_long_text_wraps()
    {
        using var pdf = PdfDocument.Open(Ledger().GeneratePdf());
        var words = pdf.GetPage(1).GetWords().ToList();
        // Content width 595.3 - 48: the first of weights 1:3 takes a quarter.
        var right = words.Single(w => w.Text == "RIGHTCELL").BoundingBox.Left;
        Assert.InRange(right, 24 + 547.3 / 4 - 1, 24 + 547.3 / 4 + 1);
        var note = words.Where(w => w.Text is "a" or "narrow" or "box").Select(w => Math.Round(w.BoundingBox.Bottom)).Distinct();
        Assert.True(note.Count() >= 2);
        Assert.All(words.Where(w => w.Text is "narrow" or "box"), w => Assert.True(w.BoundingBox.Right <= 24 + 120 + 0.5));
    }

    [Fact]
    public void Images_give_one_png_per_page()
    {
        var images = Ledger().GenerateImages(new ImageGenerationSettings { RasterDpi = 40 }).ToList();
        Assert.Equal(2, images.Count);
        Assert.All(images, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png.Take(4)));
    }
}
