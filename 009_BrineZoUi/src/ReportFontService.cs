using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BrineZo.Reports;

namespace BrineZo.Ui;

// App-wide report font. Report/list grids bind their body typography
// to these Application resources, so the configured Report.Font.*
// settings apply everywhere, live, on Save and when a company opens. Scale is
// relative to the 13px on-screen base.
public static class ReportFontService
{
    /// <summary>
    /// Scale multiplies this base, so a scale of 1.2 gives a 15.6px on-screen size.
    /// </summary>
    public const double BaseScreenSize = 13.0;

    public static string Family { get; private set; } = "Segoe UI";
    public static double Scale  { get; private set; } = 1.0;
    public static string Style  { get; private set; } = "Regular";

    // Load the persisted settings and paint the resources now.
    public static async Task LoadAndApplyAsync()
    {
        // Any failure to read settings is swallowed, leaving the defaults or whatever was last
        // applied.
        try
        {
            var s = await AppServices.Masters.GetSettingsAsync();
            Apply(PdfExporter.ReportFont(s),
                  PdfExporter.ReportScale(s),
                  PdfExporter.ReportStyle(s));
        }
        catch { }
    }

    public static void Apply(string family, double scale, string style)
    {
        // Blank family or style fall back to the defaults; scale is taken as given, with no range
        // check.
        Family = string.IsNullOrWhiteSpace(family)
            ? "Segoe UI" : family.Trim();
        Scale = scale;
        Style = string.IsNullOrWhiteSpace(style)
            ? "Regular" : style.Trim();
        var app = Application.Current;
        // Without a running Application (for example in tests) only the properties are updated,
        // not the resources.
        if (app == null) return;
        // Replacing the resource entries lets grids bound to them by dynamic resource pick up the
        // change live.
        app.Resources["Report.FontFamily"] = new FontFamily(Family);
        app.Resources["Report.FontSize"] = BaseScreenSize * scale;
        app.Resources["Report.FontWeight"] =
            ReportPdfModel.BoldFromStyle(Style)
                ? FontWeights.Bold : FontWeights.Normal;
        app.Resources["Report.FontStyle"] =
            ReportPdfModel.ItalicFromStyle(Style)
                ? FontStyles.Italic : FontStyles.Normal;
    }

    // The three keys, for persisting the settings.
    public static Dictionary<string, string> ToSettings(
        string family, double scale, string style) =>
        new()
        {
            ["report.font.family"] = family,
            ["report.font.scale"] =
                (scale * 100).ToString(CultureInfo.InvariantCulture),
            ["report.font.style"] = style,
        };
}
