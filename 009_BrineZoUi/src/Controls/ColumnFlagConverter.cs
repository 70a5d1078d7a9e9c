using System;
using System.Globalization;
using System.Windows.Data;

namespace BrineZo.Ui.Controls;

/// <summary>Value converter for the per-user data grid columns. Called with
/// the saved comma-separated set of identifiers and a single column name (in
/// the parameter); answers whether that column is among the ones shown.</summary>
public sealed class ColumnFlagConverter : IValueConverter
{
    public static readonly ColumnFlagConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or empty saved set, or a missing column name, hides the column rather than
        // throwing, so a user with no saved choice sees no columns.
        if (value is not string set || set.Length == 0 || parameter is not string column) return false;
        // Entries are trimmed and compared case-insensitively, so "Tax, amount" matches "amount";
        // duplicate entries are harmless.
        foreach (var name in set.Split(','))
            if (name.Trim().Equals(column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
