// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// document, its pages, merging, and generation. PDFsharp draws the pages; the layout runs until
// the page count it is told matches the count it makes, so page numbers and totals are right.
// PDFtoImage (PDFium) turns the finished PDF into PNG pages.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    /// <summary>
    /// This page offers only size, uniform margin, left margin, default text style and the three
    /// slots. QuestPDF's page also takes MarginTop, MarginVertical, PageColor and more, so here the
    /// other margins change only through Margin.
    /// </summary>
    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float LeftMargin, TopMargin, RightMargin, BottomMargin;
        internal TextStyle TextStyle = Infrastructure.TextStyle.Default;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value, Unit unit = Unit.Point)
            => LeftMargin = TopMargin = RightMargin = BottomMargin = value.ToPoints(unit);

        public void MarginLeft(float value, Unit unit = Unit.Point) => LeftMargin = value.ToPoints(unit);

        public void DefaultTextStyle(TextStyle style) => TextStyle = TextStyle.Override(style);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultTextStyle(handler(Infrastructure.TextStyle.Default));

        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = [];
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)container).Pages.Add(page);
        }
    }

    public sealed class Document : IDocument
    {
        internal Action<IDocumentContainer> Compose { get; }

        private Document(Action<IDocumentContainer> compose) => Compose = compose;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        /// <summary>One document of several; pages are numbered on through all of them unless told otherwise.</summary>
        public static MergedDocument Merge(IEnumerable<IDocument> documents) => new(documents.ToList());
        public static MergedDocument Merge(params IDocument[] documents) => new(documents.ToList());
    }

    /// <summary>
    /// Pages run on across the merged documents unless UseOriginalPageNumbers is called. QuestPDF
    /// also has UseContinuousPageNumbers for that default, which this stub lacks.
    /// </summary>
    public sealed class MergedDocument : IDocument
    {
        internal List<IDocument> Documents { get; }
        internal bool OriginalPageNumbers { get; private set; }

        internal MergedDocument(List<IDocument> documents) => Documents = documents;

        /// <summary>Each merged document numbers its own pages from 1, with its own page count.</summary>
        public MergedDocument UseOriginalPageNumbers()
        {
            OriginalPageNumbers = true;
            return this;
        }
    }

    public static class GenerateExtensions
    {
        public static byte[] GeneratePdf(this IDocument document)
        {
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }

        public static void GeneratePdf(this IDocument document, string filePath)
        {
            using var stream = File.Create(filePath);
            document.GeneratePdf(stream);
        }

        public static void GeneratePdf(this IDocument document, Stream stream)
        {
            // This generates without any licence check or document metadata, whereas QuestPDF
            // throws when Settings.License is unset and writes metadata given through
            // WithMetadata.
            using var pdf = new PdfDocument();
            foreach (var group in Renderer.NumberingGroups(document)) Renderer.Render(group, pdf);
            pdf.Save(stream, false);
        }

        /// <summary>Each page as a PNG picture at the raster resolution asked for.</summary>
        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings? settings = null)
        {
            // Only RasterDpi is read, and every page comes out as PNG at quality 100, whereas
            // QuestPDF's settings also choose the image format and compression quality.
            var pdf = document.GeneratePdf();
            var options = new PDFtoImage.RenderOptions { Dpi = (settings ?? new ImageGenerationSettings()).RasterDpi, BackgroundColor = SKColors.White };
            foreach (var bitmap in PDFtoImage.Conversion.ToImages(pdf, password: null, options: options))
                using (bitmap)
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    yield return data.ToArray();
        }
    }

    internal static class Renderer
    {
        /// <summary>The documents to lay out, grouped by the run of page numbers they share.</summary>
        internal static List<List<Document>> NumberingGroups(IDocument document)
        {
            var groups = new List<List<Document>>();
            void Walk(IDocument d, List<Document>? group)
            {
                switch (d)
                {
                    case Document single:
                        if (group is null) groups.Add([single]); else group.Add(single);
                        break;
                    case MergedDocument merged when merged.OriginalPageNumbers:
                        foreach (var part in merged.Documents) Walk(part, null);
                        break;
                    case MergedDocument merged:
                        if (group is null) groups.Add(group = []);
                        foreach (var part in merged.Documents) Walk(part, group);
                        break;
                }
            }
            Walk(document, null);
            return groups;
        }

        /// <summary>Lays the group out until its page count settles, then draws it into the PDF.</summary>
        internal static void Render(List<Document> group, PdfDocument pdf)
        {
            int total = int.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                int count = Paginate(group, total, null);
                if (count == total) break;
                total = count;
            }
            Paginate(group, total, pdf);
        }

        private static int Paginate(List<Document> group, int total, PdfDocument? pdf)
        {
            int number = 0;
            foreach (var document in group)
            {
                var container = new DocumentContainer();
                document.Compose(container);
                foreach (var page in container.Pages)
                {
                    foreach (var slot in new[] { page.HeaderSlot, page.ContentSlot, page.FooterSlot }) slot.ApplyStyle(page.TextStyle);
                    float width = page.PageSize.Width - page.LeftMargin - page.RightMargin;
                    float height = page.PageSize.Height - page.TopMargin - page.BottomMargin;
                    do
                    {
                        if (++number > 10000)
                            throw new InvalidOperationException("The layout makes no progress from page to page.");
                        PageContext.PageNumber = number;
                        PageContext.TotalPages = total;
                        page.HeaderSlot.Reset();
                        page.FooterSlot.Reset();
                        var header = page.HeaderSlot.Measure(new Space(width, height));
                        var footer = page.FooterSlot.Measure(new Space(width, height - header.Height));
                        float room = height - header.Height - footer.Height;
                        var content = page.ContentSlot.Measure(new Space(width, room));
                        // Content too large for the page raises InvalidOperationException here,
                        // where QuestPDF raises its DocumentLayoutException.
                        if (content.Kind == Fit.Wrap)
                            throw new InvalidOperationException(
                                $"Page {number}: the content does not fit in the {room:0.#} pt the page leaves for it.");

                        XGraphics? graphics = null;
                        if (pdf != null)
                        {
                            var pdfPage = pdf.AddPage();
                            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                            graphics = XGraphics.FromPdfPage(pdfPage);
                        }
                        var canvas = new Canvas(graphics);
                        Place(canvas, page.HeaderSlot, page.LeftMargin, page.TopMargin, width, header.Height);
                        Place(canvas, page.ContentSlot, page.LeftMargin, page.TopMargin + header.Height, width, content.Height);
                        Place(canvas, page.FooterSlot, page.LeftMargin, page.TopMargin + height - footer.Height, width, footer.Height);
                        graphics?.Dispose();
                    } while (!page.ContentSlot.Done);
                }
            }
            return number;
        }

        private static void Place(Canvas canvas, Element element, float x, float y, float width, float height)
        {
            canvas.Translate(x, y);
            element.Draw(canvas, new Space(width, height));
            canvas.Translate(-x, -y);
        }
    }
}
