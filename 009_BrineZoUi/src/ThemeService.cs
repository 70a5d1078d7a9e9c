using System.IO;
using System.Windows;
using System.Windows.Media;

namespace BrineZo.Ui;

/// <summary>
/// Applies a <see cref="ColorTheme"/> by putting the brushes the views and converters look up
/// (Brush.Accent, Brush.Bg, Brush.Text…) into the application's resources, and remembers the
/// chosen theme's name in theme.txt beside SmtpConfig's file.
/// </summary>
public static class ThemeService
{
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorridex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "theme.txt");
        }
    }

    /// <summary>The theme in force.</summary>
    public static ColorTheme Current { get; private set; } = ColorTheme.All[0];

    /// <summary>Apply the saved theme, or the first one when none is saved or the name is unknown.</summary>
    public static void LoadAndApply()
    {
        string name = "";
        try { if (File.Exists(FilePath)) name = File.ReadAllText(FilePath).Trim(); } catch { }
        Apply(ColorTheme.All.FirstOrDefault(t => t.Name == name) ?? ColorTheme.All[0], false);
    }

    /// <summary>Put the theme's brushes into the application resources; <paramref name="save"/> remembers it.</summary>
    public static void Apply(ColorTheme theme, bool save)
    {
        Current = theme;
        var res = Application.Current?.Resources;
        if (res is not null)
        {
            Set(res, "Brush.Sidebar", theme.Sidebar);
            Set(res, "Brush.SidebarHover", theme.SidebarHover);
            Set(res, "Brush.Accent", theme.Accent);
            Set(res, "Brush.AccentDark", theme.AccentDark);
            Set(res, "Brush.Bg", theme.PageBg);
            Set(res, "Brush.CardBackground", theme.CardBg);
            Set(res, "Brush.Border", theme.Border);
            Set(res, "Brush.TextMuted", theme.TextMuted);
            Set(res, "Brush.RowSelect", theme.EffectiveRowSelect);
            Set(res, "Brush.RowSelectText", theme.RowSelectText);
            Set(res, "Brush.RowCursor", theme.EffectiveRowCursor);
            Set(res, "Brush.RowCursorText", theme.RowCursorText);
            // Colours every theme shares.
            Set(res, "Brush.FieldBackground", "#FFFFFF");
            Set(res, "Brush.Text", "#0F172A");
            Set(res, "Brush.Danger", "#DC2626");
            Set(res, "Brush.Dr", "#B91C1C");
            Set(res, "Brush.Cr", "#15803D");
        }
        if (save)
        {
            try { File.WriteAllText(FilePath, theme.Name); } catch { }
        }
    }

    private static void Set(ResourceDictionary res, string key, string colour)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(colour)!;
        brush.Freeze();
        res[key] = brush;
    }
}
