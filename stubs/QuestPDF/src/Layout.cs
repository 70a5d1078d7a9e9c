// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// layout tree. Each element measures itself in the space its parent offers and draws itself in
// the space its parent grants; an element that does not fit whole draws what fits and goes on
// from there on the next page.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal enum Fit { Empty, Full, Partial, Wrap }

    /// <summary>The outcome of a measure: all of it fits, part of it, or nothing (wrap to the next page).</summary>
    internal readonly record struct Plan(Fit Kind, float Width, float Height)
    {
        internal static readonly Plan Empty = new(Fit.Empty, 0, 0);
        internal static readonly Plan Wrap = new(Fit.Wrap, 0, 0);
    }

    internal readonly record struct Space(float Width, float Height);

    /// <summary>The page being laid out: its number and the document's page count.</summary>
    internal static class PageContext
    {
        [ThreadStatic] internal static int PageNumber;
        [ThreadStatic] internal static int TotalPages;
    }

    /// <summary>Where elements draw: the PDFsharp page (none while only counting pages) and the current origin.</summary>
    internal sealed class Canvas(XGraphics? graphics)
    {
        internal XGraphics? Graphics { get; } = graphics;
        internal float X { get; private set; }
        internal float Y { get; private set; }

        internal void Translate(float dx, float dy) { X += dx; Y += dy; }

        internal static XColor ToX(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

        internal void Fill(float x, float y, float w, float h, Color color)
        {
            if (Graphics is null || w <= 0 || h <= 0 || color.A == 0) return;
            Graphics.DrawRectangle(new XSolidBrush(ToX(color)), X + x, Y + y, w, h);
        }

        internal void Line(float x1, float y1, float x2, float y2, float width, Color color, float[]? dash = null)
        {
            if (Graphics is null || width <= 0) return;
            var pen = new XPen(ToX(color), width);
            if (dash is { Length: > 0 }) pen.DashPattern = dash.Select(d => (double)d / width).ToArray();
            Graphics.DrawLine(pen, X + x1, Y + y1, X + x2, Y + y2);
        }
    }

    /// <summary>The base of every element; it keeps whether it has been drawn in full.</summary>
    internal abstract class Element : IElement
    {
        internal const float Tolerance = 0.01f;
        internal bool Done;

        internal virtual IEnumerable<Element> Children => [];

        internal Plan Measure(Space space)
        {
            if (Done) return Plan.Empty;
            if (space.Width < -Tolerance || space.Height < -Tolerance) return Plan.Wrap;
            return MeasureCore(space);
        }

        internal void Draw(Canvas canvas, Space space)
        {
            if (Done) return;
            var plan = Measure(space);
            if (plan.Kind == Fit.Wrap) return;
            if (plan.Kind != Fit.Empty) DrawCore(canvas, space);
            if (plan.Kind != Fit.Partial) Done = true;
        }

        protected abstract Plan MeasureCore(Space space);
        protected abstract void DrawCore(Canvas canvas, Space space);

        /// <summary>Back to the start, for what repeats on every page (header, footer, overlay layers).</summary>
        internal virtual void Reset()
        {
            Done = false;
            foreach (var c in Children) c.Reset();
        }

        /// <summary>Hands the inherited text style down to the text elements.</summary>
        internal virtual void ApplyStyle(TextStyle style)
        {
            foreach (var c in Children) c.ApplyStyle(style);
        }

        protected static void DrawAt(Canvas canvas, Element e, float x, float y, Space space)
        {
            canvas.Translate(x, y);
            e.Draw(canvas, space);
            canvas.Translate(-x, -y);
        }

        protected static float Finite(float value, float fallback) => float.IsFinite(value) ? value : fallback;
    }

    /// <summary>An empty slot: takes no room.</summary>
    internal sealed class EmptyElement : Element
    {
        protected override Plan MeasureCore(Space space) => new(Fit.Full, 0, 0);
        protected override void DrawCore(Canvas canvas, Space space) { }
    }

    /// <summary>A slot with one child; by itself it passes measure and draw straight to the child.</summary>
    internal class Container : Element, IContainer
    {
        public IElement? Child { get; set; }

        internal Element Inner => (Element)(Child ??= new EmptyElement());

        internal override IEnumerable<Element> Children => [Inner];

        protected override Plan MeasureCore(Space space) => Inner.Measure(space);
        protected override void DrawCore(Canvas canvas, Space space) => Inner.Draw(canvas, space);
    }

    internal sealed class Padding : Container
    {
        internal float Left, Top, Right, Bottom;

        private Space Inside(Space s) => new(s.Width - Left - Right, s.Height - Top - Bottom);

        protected override Plan MeasureCore(Space space)
        {
            var p = Inner.Measure(Inside(space));
            return p.Kind is Fit.Wrap or Fit.Empty ? p : p with { Width = p.Width + Left + Right, Height = p.Height + Top + Bottom };
        }

        protected override void DrawCore(Canvas canvas, Space space) => DrawAt(canvas, Inner, Left, Top, Inside(space));
    }

    /// <summary>Lines along the edges of the space drawn, centred on them; they take no room.</summary>
    internal sealed class Border : Container
    {
        internal float Left, Top, Right, Bottom;
        internal Color Color = "#000000";

        protected override void DrawCore(Canvas canvas, Space s)
        {
            Inner.Draw(canvas, s);
            canvas.Fill(-Left / 2, -Top / 2, s.Width + Left / 2 + Right / 2, Top, Color);
            canvas.Fill(-Left / 2, s.Height - Bottom / 2, s.Width + Left / 2 + Right / 2, Bottom, Color);
            canvas.Fill(-Left / 2, -Top / 2, Left, s.Height + Top / 2 + Bottom / 2, Color);
            canvas.Fill(s.Width - Right / 2, -Top / 2, Right, s.Height + Top / 2 + Bottom / 2, Color);
        }
    }

    internal sealed class Background : Container
    {
        internal Color Color;

        protected override void DrawCore(Canvas canvas, Space s)
        {
            canvas.Fill(0, 0, s.Width, s.Height, Color);
            Inner.Draw(canvas, s);
        }
    }

    /// <summary>
    /// Places the child at its measured size within the space granted; a direction that is not
    /// set leaves the child the whole space that way.
    /// </summary>
    internal sealed class Alignment : Container
    {
        internal int? Horizontal, Vertical; // 0 start, 1 centre, 2 end

        protected override void DrawCore(Canvas canvas, Space s)
        {
            var p = Inner.Measure(s);
            float w = Horizontal is null ? s.Width : Math.Min(p.Width, s.Width);
            float h = Vertical is null ? s.Height : Math.Min(p.Height, s.Height);
            float x = (s.Width - w) * (Horizontal ?? 0) / 2f;
            float y = (s.Height - h) * (Vertical ?? 0) / 2f;
            DrawAt(canvas, Inner, x, y, new Space(w, h));
        }
    }

    /// <summary>Width, Height, MinHeight and the like.</summary>
    internal sealed class Constrained : Container
    {
        internal float MinWidth, MinHeight;
        internal float MaxWidth = float.PositiveInfinity, MaxHeight = float.PositiveInfinity;

        private Space Inside(Space s) => new(Math.Min(s.Width, MaxWidth), Math.Min(s.Height, MaxHeight));

        protected override Plan MeasureCore(Space space)
        {
            if (MinWidth > space.Width + Tolerance || MinHeight > space.Height + Tolerance) return Plan.Wrap;
            var p = Inner.Measure(Inside(space));
            if (p.Kind is Fit.Wrap or Fit.Empty) return p;
            return p with
            {
                Width = Math.Clamp(p.Width, MinWidth, Math.Max(MinWidth, MaxWidth)),
                Height = Math.Clamp(p.Height, MinHeight, Math.Max(MinHeight, MaxHeight))
            };
        }

        protected override void DrawCore(Canvas canvas, Space space) => Inner.Draw(canvas, Inside(space));
    }

    /// <summary>Takes all the room offered downwards.</summary>
    internal sealed class Extend : Container
    {
        protected override Plan MeasureCore(Space space)
        {
            var p = Inner.Measure(space);
            if (p.Kind is Fit.Wrap or Fit.Empty) return p;
            return p with
            {
                Height = Finite(space.Height, p.Height)
            };
        }
    }

    /// <summary>Moves the child whole to the next page rather than splitting it.</summary>
    internal sealed class ShowEntire : Container
    {
        protected override Plan MeasureCore(Space space)
        {
            var p = Inner.Measure(space);
            return p.Kind == Fit.Partial ? Plan.Wrap : p;
        }
    }

    /// <summary>Draws the child moved by an offset, without changing the room it takes.</summary>
    internal sealed class Translate : Container
    {
        internal float X, Y;

        protected override void DrawCore(Canvas canvas, Space space) => DrawAt(canvas, Inner, X, Y, space);
    }

    /// <summary>Draws the child at its natural size, taking no room itself.</summary>
    internal sealed class Unconstrained : Container
    {
        private static readonly Space Unbounded = new(float.PositiveInfinity, float.PositiveInfinity);

        protected override Plan MeasureCore(Space space)
        {
            var p = Inner.Measure(Unbounded);
            return p.Kind is Fit.Wrap or Fit.Empty ? p : p with { Width = 0, Height = 0 };
        }

        protected override void DrawCore(Canvas canvas, Space space)
        {
            var p = Inner.Measure(Unbounded);
            Inner.Draw(canvas, new Space(p.Width, p.Height));
        }
    }

    internal sealed class DefaultTextStyle(Func<TextStyle, TextStyle> apply) : Container
    {
        internal override void ApplyStyle(TextStyle style) => Inner.ApplyStyle(apply(style));
    }

    internal sealed class Line : Element
    {
        internal bool Vertical;
        internal float Thickness;
        internal Color Color = "#000000";
        internal float[]? Dash;

        protected override Plan MeasureCore(Space s)
        {
            if (Thickness > (Vertical ? s.Width : s.Height) + Tolerance) return Plan.Wrap;
            return Vertical ? new(Fit.Full, Thickness, 0) : new(Fit.Full, 0, Thickness);
        }

        protected override void DrawCore(Canvas canvas, Space s)
        {
            if (Vertical) canvas.Line(Thickness / 2, 0, Thickness / 2, s.Height, Thickness, Color, Dash);
            else canvas.Line(0, Thickness / 2, s.Width, Thickness / 2, Thickness, Color, Dash);
        }
    }

    /// <summary>A picture scaled to fit the space, keeping its proportions.</summary>
    internal sealed class Image(byte[] data) : Element
    {
        private XImage? _image;
        private XImage Picture => _image ??= XImage.FromStream(new MemoryStream(data));

        private (float W, float H) Fitted(Space s)
        {
            float w = (float)Picture.PointWidth, h = (float)Picture.PointHeight;
            if (w <= 0 || h <= 0) return (0, 0);
            float scale = Math.Min(Finite(s.Width, w) / w, Finite(s.Height, h) / h);
            return (w * scale, h * scale);
        }

        protected override Plan MeasureCore(Space s)
        {
            var (w, h) = Fitted(s);
            return new Plan(Fit.Full, w, h);
        }

        protected override void DrawCore(Canvas canvas, Space s)
        {
            var (w, h) = Fitted(s);
            canvas.Graphics?.DrawImage(Picture, canvas.X, canvas.Y, w, h);
        }
    }

    /// <summary>Items one below the other; breaks between items (or inside one) across pages.</summary>
    internal sealed class Column : Element
    {
        internal readonly List<Container> Items = [];
        private int _current;

        internal override IEnumerable<Element> Children => Items;

        internal override void Reset() { base.Reset(); _current = 0; }

        protected override Plan MeasureCore(Space s) => Layout(s, null);
        protected override void DrawCore(Canvas canvas, Space s) => Layout(s, canvas);

        private Plan Layout(Space s, Canvas? canvas)
        {
            float y = 0, width = 0;
            bool any = false;
            for (int i = _current; i < Items.Count; i++)
            {
                var p = Items[i].Measure(new Space(s.Width, s.Height - y));
                if (p.Kind == Fit.Empty) { if (canvas != null) _current = i + 1; continue; }
                if (p.Kind == Fit.Wrap) return any ? new(Fit.Partial, width, y) : Plan.Wrap;
                if (canvas != null) DrawAt(canvas, Items[i], 0, y, new Space(s.Width, p.Height));
                y += p.Height;
                width = Math.Max(width, p.Width);
                any = true;
                if (p.Kind == Fit.Partial) return new(Fit.Partial, width, y);
                if (canvas != null) _current = i + 1;
            }
            return new(Fit.Full, width, y);
        }
    }

    internal enum ItemKind { Relative, Constant, Auto }

    /// <summary>
    /// Items side by side: constant items get their width, auto items their natural width, and
    /// relative items share the rest by weight. Each item is drawn the full height of the row.
    /// </summary>
    internal sealed class Row : Element
    {
        internal readonly List<(ItemKind Kind, float Size, Container Slot)> Items = [];

        internal override IEnumerable<Element> Children => Items.Select(i => i.Slot);

        private float[] Widths(Space s)
        {
            var widths = new float[Items.Count];
            float used = 0, weights = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                var (kind, size, slot) = Items[i];
                if (kind == ItemKind.Constant) widths[i] = size;
                else if (kind == ItemKind.Auto)
                    widths[i] = Math.Min(slot.Measure(new Space(float.PositiveInfinity, s.Height)).Width, Finite(s.Width, float.MaxValue));
                else weights += size;
                if (kind != ItemKind.Relative) used += widths[i];
            }
            float rest = Math.Max(0, s.Width - used);
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Kind == ItemKind.Relative) widths[i] = weights > 0 ? rest * Items[i].Size / weights : 0;
            return widths;
        }

        protected override Plan MeasureCore(Space s)
        {
            var widths = Widths(s);
            float height = 0;
            bool partial = false, empty = true;
            for (int i = 0; i < Items.Count; i++)
            {
                var p = Items[i].Slot.Measure(new Space(widths[i], s.Height));
                if (p.Kind == Fit.Wrap) return Plan.Wrap;
                if (p.Kind == Fit.Empty) continue;
                empty = false;
                partial |= p.Kind == Fit.Partial;
                height = Math.Max(height, p.Height);
            }
            if (empty) return Plan.Empty;
            float width = Items.Any(i => i.Kind == ItemKind.Relative)
                ? s.Width
                : widths.Sum();
            return new(partial ? Fit.Partial : Fit.Full, width, height);
        }

        protected override void DrawCore(Canvas canvas, Space s)
        {
            var widths = Widths(s);
            float x = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                DrawAt(canvas, Items[i].Slot, x, 0, new Space(widths[i], s.Height));
                x += widths[i];
            }
        }
    }

    /// <summary>Layers drawn over each other; the primary one sets the size and pages, the others repeat on each page.</summary>
    internal sealed class Layers : Element
    {
        internal readonly List<(bool Primary, Container Slot)> Items = [];

        internal override IEnumerable<Element> Children => Items.Select(i => i.Slot);

        private Container Primary => Items.FirstOrDefault(i => i.Primary).Slot ?? Items[0].Slot;

        protected override Plan MeasureCore(Space s) => Items.Count == 0 ? new(Fit.Full, 0, 0) : Primary.Measure(s);

        protected override void DrawCore(Canvas canvas, Space s)
        {
            foreach (var (primary, slot) in Items)
            {
                if (!primary) slot.Reset();
                slot.Draw(canvas, s);
            }
        }
    }
}
