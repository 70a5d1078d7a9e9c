// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// fluent calls that build the layout tree. Each decorator call puts a new element in the slot and
// returns it as the slot for what follows; border, padding and alignment calls in a row change
// the one element they share.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public static class ContainerExtensions
    {
        internal static T Put<T>(this IContainer container, T element) where T : IElement
        {
            // Any child the slot already holds is replaced without complaint; QuestPDF instead
            // throws when a single-child container is given a second child.
            container.Child = element;
            return element;
        }

        private static T Shared<T>(IContainer container) where T : Container, new()
            => container is T same && same.Child is null ? same : container.Put(new T());

        private static IContainer Pad(IContainer c, float left, float top, float right, float bottom)
        {
            var p = Shared<Padding>(c);
            p.Left += left; p.Top += top; p.Right += right; p.Bottom += bottom;
            return p;
        }

        public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point)
        { var v = value.ToPoints(unit); return Pad(c, v, v, v, v); }
        public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point)
        { var v = value.ToPoints(unit); return Pad(c, 0, v, 0, v); }
        public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point)
        { var v = value.ToPoints(unit); return Pad(c, v, 0, v, 0); }
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, value.ToPoints(unit), 0, 0);
        public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, 0, 0, value.ToPoints(unit));
        public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, value.ToPoints(unit), 0, 0, 0);
        public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Pad(c, 0, 0, value.ToPoints(unit), 0);

        private static IContainer Edge(IContainer c, float? left, float? top, float? right, float? bottom)
        {
            var b = Shared<Border>(c);
            b.Left = left ?? b.Left; b.Top = top ?? b.Top; b.Right = right ?? b.Right; b.Bottom = bottom ?? b.Bottom;
            return b;
        }

        public static IContainer Border(this IContainer c, float value) => Edge(c, value, value, value, value);
        public static IContainer BorderVertical(this IContainer c, float value) => Edge(c, value, null, value, null);
        public static IContainer BorderHorizontal(this IContainer c, float value) => Edge(c, null, value, null, value);
        public static IContainer BorderTop(this IContainer c, float value) => Edge(c, null, value, null, null);
        public static IContainer BorderBottom(this IContainer c, float value) => Edge(c, null, null, null, value);
        public static IContainer BorderLeft(this IContainer c, float value) => Edge(c, value, null, null, null);
        public static IContainer BorderRight(this IContainer c, float value) => Edge(c, null, null, value, null);

        public static IContainer BorderColor(this IContainer c, Color color)
        {
            var b = Shared<Border>(c);
            b.Color = color;
            return b;
        }

        public static IContainer Background(this IContainer c, Color color) => c.Put(new Background { Color = color });

        private static IContainer Align(IContainer c, int? horizontal, int? vertical)
        {
            var a = Shared<Alignment>(c);
            a.Horizontal = horizontal ?? a.Horizontal;
            a.Vertical = vertical ?? a.Vertical;
            return a;
        }

        public static IContainer AlignLeft(this IContainer c) => Align(c, 0, null);
        public static IContainer AlignCenter(this IContainer c) => Align(c, 1, null);
        public static IContainer AlignRight(this IContainer c) => Align(c, 2, null);
        public static IContainer AlignTop(this IContainer c) => Align(c, null, 0);
        public static IContainer AlignMiddle(this IContainer c) => Align(c, null, 1);
        public static IContainer AlignBottom(this IContainer c) => Align(c, null, 2);

        public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point)
        { var v = value.ToPoints(unit); return c.Put(new Constrained { MinWidth = v, MaxWidth = v }); }
        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point)
        { var v = value.ToPoints(unit); return c.Put(new Constrained { MinHeight = v, MaxHeight = v }); }
        public static IContainer MinHeight(this IContainer c, float value, Unit unit = Unit.Point)
            => c.Put(new Constrained { MinHeight = value.ToPoints(unit) });

        public static IContainer TranslateX(this IContainer c, float value, Unit unit = Unit.Point) => c.Put(new Translate { X = value.ToPoints(unit) });
        public static IContainer TranslateY(this IContainer c, float value, Unit unit = Unit.Point) => c.Put(new Translate { Y = value.ToPoints(unit) });

        public static IContainer ExtendVertical(this IContainer c) => c.Put(new Extend());
        public static IContainer ShowEntire(this IContainer c) => c.Put(new ShowEntire());
        public static IContainer Unconstrained(this IContainer c) => c.Put(new Unconstrained());

        public static IContainer DefaultTextStyle(this IContainer c, TextStyle style)
            => c.Put(new Elements.DefaultTextStyle(s => s.Override(style)));
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler)
            => c.DefaultTextStyle(handler(TextStyle.Default));

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c.Put(new Container()));
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c.Put(new Container()));

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor(c.Put(new Column())));
        public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(new RowDescriptor(c.Put(new Row())));
        public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(new TableDescriptor(c.Put(new Table())));
        public static void Layers(this IContainer c, Action<LayersDescriptor> handler) => handler(new LayersDescriptor(c.Put(new Layers())));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(c.Put(new Line { Thickness = thickness }));
        public static LineDescriptor LineVertical(this IContainer c, float thickness) => new(c.Put(new Line { Thickness = thickness, Vertical = true }));

        /// <summary>
        /// Every image here is scaled to fit the space both ways whatever is called next, while
        /// QuestPDF by default scales an image to fit the width only.
        /// </summary>
        public static ImageDescriptor Image(this IContainer c, byte[] data) => new(c.Put(new Image(data)));

        public static void Dynamic(this IContainer c, IDynamicComponent component) => c.Put(new Dynamic(component));

        public static TextBlockDescriptor Text(this IContainer c, string? text)
        {
            var block = c.Put(new TextBlock());
            var span = new TextSpan { Text = text ?? "" };
            block.Spans.Add(span);
            return new TextBlockDescriptor(span, block);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> content) => content(new TextDescriptor(c.Put(new TextBlock())));
    }

    public sealed class ColumnDescriptor
    {
        private readonly Column _column;
        internal ColumnDescriptor(Column column) => _column = column;

        public IContainer Item()
        {
            var slot = new Container();
            _column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        private readonly Row _row;
        internal RowDescriptor(Row row) => _row = row;

        private IContainer Add(ItemKind kind, float size)
        {
            var slot = new Container();
            _row.Items.Add((kind, size, slot));
            return slot;
        }

        public IContainer RelativeItem(float size = 1) => Add(ItemKind.Relative, size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(ItemKind.Constant, size.ToPoints(unit));
        public IContainer AutoItem() => Add(ItemKind.Auto, 0);
    }

    public sealed class TableDescriptor
    {
        private readonly Table _table;
        internal TableDescriptor(Table table) => _table = table;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(_table));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.HeaderCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(_table.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly Table _table;
        internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

        public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
        public void ConstantColumn(float size, Unit unit = Unit.Point) => _table.Columns.Add((true, size.ToPoints(unit)));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;
        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            _cells.Add(cell);
            return cell;
        }
    }

    public static class TableCellExtensions
    {
        private static TableCell Of(ITableCellContainer c) => (TableCell)c;

        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint value) { Of(c).ColumnSpan = (int)value; return c; }
        public static ITableCellContainer RowSpan(this ITableCellContainer c, uint value) { Of(c).RowSpan = (int)value; return c; }
        public static ITableCellContainer Row(this ITableCellContainer c, uint value) { Of(c).Row = (int)value; return c; }
        public static ITableCellContainer Column(this ITableCellContainer c, uint value) { Of(c).Column = (int)value; return c; }
    }

    public sealed class LayersDescriptor
    {
        private readonly Layers _layers;
        internal LayersDescriptor(Layers layers) => _layers = layers;

        private IContainer Add(bool primary)
        {
            var slot = new Container();
            _layers.Items.Add((primary, slot));
            return slot;
        }

        public IContainer PrimaryLayer() => Add(true);
        public IContainer Layer() => Add(false);
    }

    public sealed class LineDescriptor
    {
        private readonly Line _line;
        internal LineDescriptor(Line line) => _line = line;

        public LineDescriptor LineColor(Color color) { _line.Color = color; return this; }
        public LineDescriptor LineDashPattern(float[] dashPattern) { _line.Dash = dashPattern; return this; }
    }

    public sealed class ImageDescriptor
    {
        /// <summary>
        /// The image element is not kept, so no later call on this descriptor changes it; in
        /// QuestPDF the descriptor keeps the element, and its scaling calls such as FitArea change
        /// how it is drawn.
        /// </summary>
        internal ImageDescriptor(Image image) { }

        /// <summary>Scales the picture to fit the space both ways (what every image here does).</summary>
        public ImageDescriptor FitArea() => this;
    }

    /// <summary>The text of one span; its style can still be changed after the span is added.</summary>
    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;
        internal TextSpanDescriptor(TextSpan span) => Span = span;
    }

    /// <summary>What <c>Text(string)</c> gives: the text's single span.</summary>
    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        private readonly TextBlock _block;
        internal TextBlockDescriptor(TextSpan span, TextBlock block) : base(span) => _block = block;

        /// <summary>Shows at most <paramref name="maxLines"/> lines; cut text ends in the ellipsis.</summary>
        public TextBlockDescriptor ClampLines(int maxLines, string ellipsis = "…")
        {
            _block.MaxLines = maxLines;
            _block.Ellipsis = ellipsis;
            return this;
        }
    }

    public static class TextSpanDescriptorExtensions
    {
        private static T Set<T>(T d, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
        {
            d.Span.Style = change(d.Span.Style);
            return d;
        }

        public static T Style<T>(this T d, TextStyle style) where T : TextSpanDescriptor => Set(d, s => s.Override(style));
        public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Set(d, s => s.FontSize(value));
        public static T FontFamily<T>(this T d, string value) where T : TextSpanDescriptor => Set(d, s => s.FontFamily(value));
        public static T FontColor<T>(this T d, Color value) where T : TextSpanDescriptor => Set(d, s => s.FontColor(value));
        public static T BackgroundColor<T>(this T d, Color value) where T : TextSpanDescriptor => Set(d, s => s.BackgroundColor(value));
        public static T Bold<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s.Bold());
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Set(d, s => s.SemiBold());
        public static T Italic<T>(this T d, bool value = true) where T : TextSpanDescriptor => Set(d, s => s.Italic(value));
        public static T Underline<T>(this T d, bool value = true) where T : TextSpanDescriptor => Set(d, s => s.Underline(value));
        public static T WrapAnywhere<T>(this T d, bool value = true) where T : TextSpanDescriptor => Set(d, s => s.WrapAnywhere(value));
    }

    /// <summary>Builds a text of several spans.</summary>
    public sealed class TextDescriptor
    {
        private readonly TextBlock _block;
        internal TextDescriptor(TextBlock block) => _block = block;

        private TextSpanDescriptor Add(TextSpan span)
        {
            _block.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? "" });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Dynamic = () => PageContext.PageNumber.ToString() });
        public TextSpanDescriptor TotalPages() => Add(new TextSpan { Dynamic = () => PageContext.TotalPages.ToString() });
    }
}
