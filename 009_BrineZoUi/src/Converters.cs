/*
 * Three WPF binding converters: a multi-value test for whether any item in a collection matches an
 * active key, a key-to-icon lookup, and a debit/credit colouring of balance text. The last two
 * look up application resources at conversion time, so what they return depends on the resources
 * loaded. All three are one-way, and ConvertBack throws.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BrineZo.Ui;

/// <summary>
/// NavStrip grouped icon rail: returns true when an item of values[0] has a Code (or Key)
/// equal to the text of values[1].
/// </summary>
public class GroupActiveConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Too few values, or a first value that cannot be enumerated, gives false rather than an
        // exception; so does empty active text below.
        if (values.Length < 2 || values[0] is not IEnumerable groups) return false;
        var active = values[1]?.ToString();
        if (string.IsNullOrEmpty(active)) return false;
        foreach (var g in groups)
        {
            if (g is null) continue;
            var t = g.GetType();
            // The property is found by reflection on each item, and Code is tried before Key. The
            // match is ordinal and case-sensitive, so "Trade" does not match "trade".
            string? key = (t.GetProperty("Code") ?? t.GetProperty("Key"))?.GetValue(g)?.ToString();
            if (key == active) return true;
        }
        return false;
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps a group key to its icon geometry resource.</summary>
public class GroupIconConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // After trimming and lower-casing, " Trade " selects Ico.Trade. Null, empty or unknown
        // keys all fall to Ico.Reports.
        var key = (value?.ToString() ?? "").Trim().ToLowerInvariant();
        var res = key switch
        {
            "trade"     => "Ico.Trade",
            "finance"   => "Ico.Finance",
            "mandi"     => "Ico.Mandi",
            "inventory" => "Ico.Inventory",
            "opening"   => "Ico.Opening",
            "masters"   => "Ico.Masters",
            _           => "Ico.Reports",
        };
        // Null is returned when the resource is missing or is not a Geometry.
        return Application.Current.TryFindResource(res) as Geometry;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps a balance text ending in "Dr" / "Cr" to Brush.Dr / Brush.Cr.</summary>
public class DrCrBrushConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var s = value?.ToString() ?? "";
        // Trailing dots and spaces are removed first, so "1,250.00 Dr." counts as debit. Text with
        // neither suffix gets the muted brush.
        var trimmed = s.TrimEnd('.', ' ');
        var key = trimmed.EndsWith("Dr", StringComparison.OrdinalIgnoreCase) ? "Brush.Dr"
                : trimmed.EndsWith("Cr", StringComparison.OrdinalIgnoreCase) ? "Brush.Cr"
                : "Brush.TextMuted";
        // When there is no running application or the resource is missing, a fixed colour is used
        // instead.
        return Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
               ?? (key == "Brush.Dr" ? System.Windows.Media.Brushes.Firebrick
                   : key == "Brush.Cr" ? System.Windows.Media.Brushes.ForestGreen
                   : System.Windows.Media.Brushes.Gray);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
