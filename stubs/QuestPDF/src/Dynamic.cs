// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// dynamic component, composed anew on each page with that page's number and the page count.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>Content composed on each page it appears on.</summary>
    public interface IDynamicComponent
    {
        DynamicComponentComposeResult Compose(DynamicContext context);
    }

    /// <summary>An element made by <see cref="DynamicContext.CreateElement"/>.</summary>
    public interface IDynamicElement : IElement { }

    public sealed class DynamicContext
    {
        /// <summary>
        /// The context carries only the page number, the page count and CreateElement; QuestPDF's
        /// context also gives AvailableSize, which components here cannot read.
        /// </summary>
        internal DynamicContext(int pageNumber, int totalPages)
        {
            PageNumber = pageNumber;
            TotalPages = totalPages;
        }

        public int PageNumber { get; }
        public int TotalPages { get; }

        public IDynamicElement CreateElement(Action<IContainer> content)
        {
            var host = new DynamicHost();
            content(host);
            return host;
        }
    }

    public sealed class DynamicComponentComposeResult
    {
        public IElement? Content { get; set; }
        public bool HasMoreContent { get; set; }
    }

    internal sealed class DynamicHost : Container, IDynamicElement { }

    internal sealed class Dynamic(IDynamicComponent component) : Element
    {
        private TextStyle _style = TextStyle.Default;
        private (int Page, Element Content, bool More)? _composed;

        internal override void ApplyStyle(TextStyle style) => _style = style;
        internal override void Reset() { base.Reset(); _composed = null; }

        private (int Page, Element Content, bool More) Composed()
        {
            if (_composed is { } c && c.Page == PageContext.PageNumber) return c;
            var result = component.Compose(new DynamicContext(PageContext.PageNumber, PageContext.TotalPages));
            var content = result.Content as Element ?? new EmptyElement();
            content.ApplyStyle(_style);
            _composed = (PageContext.PageNumber, content, result.HasMoreContent);
            return _composed.Value;
        }

        protected override Plan MeasureCore(Space space)
        {
            var (_, content, more) = Composed();
            var p = content.Measure(space);
            return more && p.Kind is Fit.Full or Fit.Empty ? p with { Kind = Fit.Partial } : p;
        }

        protected override void DrawCore(Canvas canvas, Space space) => Composed().Content.Draw(canvas, space);
    }
}
