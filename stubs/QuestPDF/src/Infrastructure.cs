// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// settings, units, colours, page sizes and text styles that the report layouts name.
using System.Globalization;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Library settings. The licence kind is recorded and has no effect.</summary>
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    internal static class UnitConversion
    {
        internal static float ToPoints(this float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value
        };
    }

    /// <summary>An sRGB colour with alpha; written as "#RRGGBB" or "#AARRGGBB".</summary>
    public readonly struct Color
    {
        internal uint Argb { get; }

        public Color(uint argb) => Argb = argb;

        internal byte A => (byte)(Argb >> 24);
        internal byte R => (byte)(Argb >> 16);
        internal byte G => (byte)(Argb >> 8);
        internal byte B => (byte)Argb;

        public static Color FromHex(string hex)
        {
            var h = hex.TrimStart('#');
            if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
            var v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color(h.Length == 8 ? v : 0xFF000000 | v);
        }

        public static implicit operator Color(string hex) => FromHex(hex);

        public override string ToString() => "#" + Argb.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A text style: each property left unset takes the value of the style it is laid over
    /// (the page's, then the container's, then the span's own).
    /// </summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal Color? Color { get; init; }
        internal Color? Background { get; init; }
        internal int? Weight { get; init; }
        internal bool? IsItalic { get; init; }
        internal bool? IsUnderline { get; init; }
        internal bool? Anywhere { get; init; }

        public static TextStyle Default { get; } = new();

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontFamily(string value) => this with { Family = value };
        public TextStyle FontColor(Color value) => this with { Color = value };
        public TextStyle BackgroundColor(Color value) => this with { Background = value };
        public TextStyle Bold() => this with { Weight = 700 };
        public TextStyle SemiBold() => this with { Weight = 600 };
        public TextStyle Italic(bool value = true) => this with { IsItalic = value };
        public TextStyle Underline(bool value = true) => this with { IsUnderline = value };
        public TextStyle WrapAnywhere(bool value = true) => this with { Anywhere = value };

        /// <summary>This style with every property that <paramref name="over"/> sets taken from it.</summary>
        internal TextStyle Override(TextStyle over) => new()
        {
            Size = over.Size ?? Size,
            Family = over.Family ?? Family,
            Color = over.Color ?? Color,
            Background = over.Background ?? Background,
            Weight = over.Weight ?? Weight,
            IsItalic = over.IsItalic ?? IsItalic,
            IsUnderline = over.IsUnderline ?? IsUnderline,
            Anywhere = over.Anywhere ?? Anywhere
        };
    }

    /// <summary>Raster settings for <c>GenerateImages</c>.</summary>
    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 288;
    }

    /// <summary>An element of the layout tree.</summary>
    public interface IElement { }

    /// <summary>A slot that holds one child element; the fluent calls fill it.</summary>
    public interface IContainer
    {
        IElement? Child { get; set; }
    }

    /// <summary>A cell of a table; its position and spans are set on it.</summary>
    public interface ITableCellContainer : IContainer { }

    /// <summary>What <c>Document.Create</c> hands to its callback to add pages to.</summary>
    public interface IDocumentContainer { }

    /// <summary>A document that can be generated as a PDF or as page images.</summary>
    public interface IDocument { }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height, Unit unit = Unit.Point)
        {
            Width = width.ToPoints(unit);
            Height = height.ToPoints(unit);
        }
    }

    public static class PageSizeExtensions
    {
        /// <summary>The same size with the longer side across.</summary>
        public static PageSize Landscape(this PageSize size)
            => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(210, 297, Unit.Millimetre);
        public static PageSize Letter => new(8.5f, 11, Unit.Inch);
    }

    /// <summary>The named colours the layouts use (Material Design palette).</summary>
    public static class Colors
    {
        public static readonly Color Black = "#000000";
        public static readonly Color White = "#FFFFFF";

        public static class Grey
        {
            public static readonly Color Lighten5 = "#FAFAFA";
            public static readonly Color Lighten4 = "#F5F5F5";
            public static readonly Color Lighten3 = "#EEEEEE";
            public static readonly Color Lighten2 = "#E0E0E0";
            public static readonly Color Lighten1 = "#BDBDBD";
            public static readonly Color Medium = "#9E9E9E";
            public static readonly Color Darken1 = "#757575";
            public static readonly Color Darken2 = "#616161";
        }

        public static class Blue
        {
            public static readonly Color Darken2 = "#1976D2";
        }

        public static class Red
        {
            public static readonly Color Medium = "#F44336";
        }

        public static class Orange
        {
            public static readonly Color Lighten4 = "#FFE0B2";
        }
    }
}
