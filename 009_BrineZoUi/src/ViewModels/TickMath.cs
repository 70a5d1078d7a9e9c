/*
 * Adds up a text column of ticked rows as decimals and builds a caption with the ticked count and
 * up to four nonzero figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineZo.Ui.ViewModels;

/// <summary>Totals and the caption line for the ticked rows of a list.</summary>
public static class TickMath
{
    /// <summary>
    /// Text that fails to parse in the current culture counts as 0.
    /// </summary>
    public static decimal Sum<T>(IEnumerable<T> rows, Func<T, string> field) =>
        rows.Sum(r => decimal.TryParse(field(r), NumberStyles.Any, CultureInfo.CurrentCulture, out var v) ? v : 0m);

    public static string Note(int count, params (string Label, string Value)[] figures)
    {
        // Drops empty values and ones made only of zeros, dots, commas or spaces, such as "0.00",
        // then keeps the first four.
        var parts = figures.Where(f => f.Value.Length > 0 && f.Value.TrimStart('0', '.', ',', ' ').Length > 0)
            .Take(4).Select(f => $"{f.Label} {f.Value}").ToList();
        return $"{count} row(s) ticked" + (parts.Count > 0 ? "   ·   " + string.Join("   ·   ", parts) : "");
    }
}
