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

    /// <summary>
    /// Accepts any BrushConverter string, such as "#RRGGBB", "#AARRGGBB" or a named colour.
    /// </summary>
    private static Brush Brush(string hex)
        => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
