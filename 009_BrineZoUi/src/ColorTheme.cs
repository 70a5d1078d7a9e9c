using System.Windows;
using System.Windows.Media;

namespace BrineZo.Ui;

/// <summary>
/// Full color theme: sidebar, accent, page background, cards, borders, text and row highlights.
/// </summary>
public sealed record ColorTheme(
    string Name,
    string Sidebar, string SidebarHover, string Accent, string AccentDark,
    string PageBg = "#F1F5F9", string CardBg = "#FFFFFF", string Border = "#CBD5E1", string TextMuted = "#64748B",
    string? RowSelect = null, string RowSelectText = "#FFFFFF",
    string? RowCursor = null, string RowCursorText = "#FFFFFF")
{
    /// <summary>Background of a selected row; defaults to the accent when not overridden.</summary>
    public string EffectiveRowSelect => RowSelect ?? Accent;
    /// <summary>Background of the focused (cursor) data-grid row; defaults to the dark accent.</summary>
    public string EffectiveRowCursor => RowCursor ?? AccentDark;

    /// <summary>
    /// A new brush is parsed on every access. An unparseable colour string throws here.
    /// </summary>
    public Brush SidebarBrush => Brush(Sidebar);
    public Brush AccentBrush => Brush(Accent);

    /// <summary>The themes of the colour pad, in the order it shows them; the first is the default.</summary>
    public static IReadOnlyList<ColorTheme> All { get; } = new[]
    {
        new ColorTheme("Ocean Blue", "#1E293B", "#334155", "#2563EB", "#1D4ED8"),
        new ColorTheme("Emerald", "#064E3B", "#065F46", "#059669", "#047857"),
        new ColorTheme("Maroon", "#3F1D1D", "#5B2525", "#B91C1C", "#991B1B"),
        new ColorTheme("Saffron", "#431407", "#7C2D12", "#EA580C", "#C2410C"),
        new ColorTheme("Slate", "#111827", "#1F2937", "#475569", "#334155", PageBg: "#F3F4F6"),
    };

    /// <summary>
    /// Accepts any BrushConverter string, such as "#RRGGBB", "#AARRGGBB" or a named colour.
    /// </summary>
    private static Brush Brush(string hex)
        => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
