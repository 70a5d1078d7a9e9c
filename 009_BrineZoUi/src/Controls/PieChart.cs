using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrineZo.Ui.Controls;

/// <summary>One slice of the pie.</summary>
public sealed record PieSlice(string Label, string Text, decimal Value, PieTone Tone)
{
    public Brush Fill => PieChart.ToneBrush(Tone);
}

/// <summary>A donut chart of the slices' absolute values.
///
/// Donut rather than pie because ring thickness gives a chart of few slices some body.
///
/// Drawn directly: a chart in this product is a few slices of colour, and a charting
/// library would be the dependency's single use.</summary>
public sealed class PieChart : FrameworkElement
{
    /// <summary>Radius of the hole as a proportion of the outer radius.</summary>
    private const double InnerRatio = 0.58;

    private static readonly Pen Separator = Frozen(new Pen(Brushes.White, 1));
    private static readonly Brush Empty = Frozen(new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)));

    /// <summary>Accent lightly washed with white for the primary tone, heavily for
    /// the other. Each colour's brush is built once and frozen, because a chart
    /// repaints on every reload.</summary>
    public static Brush ToneBrush(PieTone tone)
    {
        // Read on every call so a changed accent resource takes effect; the fixed colour is used
        // when there is no application or resource.
        var accent = (Application.Current?.TryFindResource("Brush.Accent") as SolidColorBrush)?.Color
                     ?? Color.FromRgb(0x2A, 0x67, 0xB1);
        // Hue-preserving: lighter reads better against a donut than an opacity over
        // white.
        return Cached(Wash(accent, tone == PieTone.Strong ? 0.12 : 0.62));
    }

    /// <summary>
    /// Keyed by the washed colour, so each distinct accent and tone pair makes one frozen brush
    /// that is kept for the process lifetime.
    /// </summary>
    private static readonly Dictionary<Color, Brush> BrushCache = new();
    private static Brush Cached(Color colour)
    {
        // Locked because the static cache may be reached from more than one thread.
        lock (BrushCache)
        {
            if (!BrushCache.TryGetValue(colour, out var brush)) BrushCache[colour] = brush = Frozen(new SolidColorBrush(colour));
            return brush;
        }
    }

    private static Color Wash(Color colour, double white)
    {
        // Moves each channel the given fraction towards 255: with value 42 and a 0.62 wash, 42 +
        // 213 × 0.62 = 174.06, rounded to 174.
        byte Mix(byte value, double a) => (byte)Math.Round(value + (255 - value) * a);
        return Color.FromRgb(Mix(colour.R, white), Mix(colour.G, white), Mix(colour.B, white));
    }

    // ── dependency properties ─────────────────────────────────────────────────

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(PieChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnItemsSourceChanged));

    /// <summary>Re-point the change handler at a live collection so the chart redraws
    /// when the slices underneath it change.</summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (PieChart)d;
        if (e.OldValue is INotifyCollectionChanged oldRows) oldRows.CollectionChanged -= chart.OnRowsChanged;
        if (e.NewValue is INotifyCollectionChanged newRows) newRows.CollectionChanged += chart.OnRowsChanged;
        chart.InvalidateVisual();
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    // ── rendering ─────────────────────────────────────────────────────────────

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        // Below this the 1-pixel inset and the ring leave nothing worth drawing.
        if (size <= 6) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        // Inset by one so the white separator stroke is not clipped at the element's edge.
        var outer = size / 2 - 1;
        var inner = outer * InnerRatio;

        // Zero slices are dropped so they add no hairline wedge with a separator; items that are
        // not PieSlice are ignored.
        var slices = (ItemsSource ?? Array.Empty<object>()).OfType<PieSlice>().Where(s => s.Value != 0).ToList();
        // Absolute values, so a negative amount takes its share of the ring instead of shrinking
        // the total.
        var total = slices.Sum(s => Math.Abs(s.Value));

        if (total <= 0)
        {
            dc.DrawGeometry(Empty, null, FullRing(centre, inner, outer));
            return;
        }

        var angle = -90.0; // start at twelve o'clock
        foreach (var slice in slices)
        {
            // With slices of 30 and 90 the sweeps are 90° and 270°, the first running from twelve
            // to three o'clock.
            var sweep = (double)(Math.Abs(slice.Value) / total) * 360;
            // The threshold lets rounding leave a sole slice just short of 360° without falling to
            // the wedge path.
            if (sweep >= 359.9)
            {
                // One slice is the whole ring. An arc cannot describe a full turn, so
                // this is drawn as a full ring.
                dc.DrawGeometry(slice.Fill, null, FullRing(centre, inner, outer));
                return;
            }
            dc.DrawGeometry(slice.Fill, Separator, Wedge(centre, inner, outer, angle, sweep));
            angle += sweep;
        }
    }

    private static Point At(Point centre, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(centre.X + radius * Math.Cos(radians), centre.Y + radius * Math.Sin(radians));
    }

    private static Geometry Wedge(Point centre, double inner, double outer, double start, double sweep)
    {
        var end = start + sweep;
        // The large-arc flag chooses the longer of the two arcs between the end points; without it
        // a sweep over 180° would draw its complement.
        var large = sweep > 180;
        var figure = new PathFigure
        {
            StartPoint = At(centre, outer, start),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new ArcSegment(At(centre, outer, end), new Size(outer, outer), 0, large, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(At(centre, inner, end), true));
        // Runs back counter-clockwise along the inner circle so the figure closes into a band
        // instead of crossing itself.
        figure.Segments.Add(new ArcSegment(At(centre, inner, start), new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return Frozen(geometry);
    }

    /// <summary>A whole ring: outer circle with the inner one subtracted.</summary>
    private static Geometry FullRing(Point centre, double inner, double outer) => Frozen(new CombinedGeometry(
        GeometryCombineMode.Exclude,
        new EllipseGeometry(centre, outer, outer),
        new EllipseGeometry(centre, inner, inner)));

    private static T Frozen<T>(T value) where T : Freezable { value.Freeze(); return value; }
}
