using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrineZo.Ui.Controls;

/// <summary>
/// Footer row for a DataGrid, drawn outside the grid so it can neither scroll nor be
/// resized with the rows.
///
/// Each cell copies one column's rendered width, and the strip copies the rendered
/// width of the row-header corner, so the figures line up with the rows above them at
/// any width you drag the columns to. Only the columns visible when it is built get a
/// cell; build it again after columns are moved, hidden, revealed or added.
///
/// To use one, put the grid in a DockPanel and add the strip to the Dock.Bottom:
///
///     &lt;DockPanel&gt;
///         &lt;Border x:Name="TotalsStrip" DockPanel.Dock="Bottom"&gt;
///             &lt;StackPanel x:Name="TotalsBar" Orientation="Horizontal"/&gt;
///         &lt;/Border&gt;
///         &lt;DataGrid&gt;…&lt;/DataGrid&gt;
///     &lt;/DockPanel&gt;
///
///     GridTotals.Build(TotalsStrip, TotalsBar, grid, new { Ht = hachage, Tva = taxe });
///
/// The total row is any object with properties named after the columns' bound paths;
/// a column without one gets an empty cell. The first cell holds the label, which
/// defaults to "Total", when it has no value of its own.
/// </summary>
public static class GridTotals
{
    /// <summary>Fills the strip's bar with one cell per visible column of
    /// <paramref name="grid"/>, keeps each cell as wide as its column, and
    /// reveals it. Pass null to take the strip back.</summary>
    public static void Build(Border strip, StackPanel bar, DataGrid grid, object? totalRow, string label = "Total")
    {
        // Cleared first so a rebuild never leaves cells from the previous column set, even when
        // the strip is then hidden.
        bar.Children.Clear();
        if (totalRow is null || grid.Columns.Count == 0)
        {
            strip.Visibility = Visibility.Collapsed;
            return;
        }

        // The leading cell mirrors the grid's row-header column, so the cells line up
        // with the columns above them.
        var corner = new Border();
        // Bound rather than copied once, so the corner follows the row-header width when it
        // changes after the build.
        corner.SetBinding(FrameworkElement.WidthProperty, new Binding("RowHeaderActualWidth") { Source = grid });
        bar.Children.Add(corner);

        var first = true;
        foreach (var column in grid.Columns.OrderBy(c => c.DisplayIndex))
        {
            // Hidden and collapsed columns get no cell, so the strip must be rebuilt when a
            // column's visibility changes.
            if (column.Visibility != Visibility.Visible) continue;

            // The first visible column carries the label when it has no figure of its own.
            var text = first && ValueFor(column, totalRow).Length == 0 ? label : ValueFor(column, totalRow);
            var cell = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = IsRightAligned(column) ? TextAlignment.Right : TextAlignment.Left,
                Padding = IsRightAligned(column) ? new Thickness(0, 0, 6, 0) : new Thickness(4, 0, 2, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Bound to the rendered width, not Width, because a star or auto width only has a
            // pixel size after layout.
            cell.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = column });
            bar.Children.Add(cell);
            // Cleared after the first visible column, not the first column, so a hidden leading
            // column never takes the label.
            first = false;
        }

        strip.Visibility = Visibility.Visible;
    }

    /// <summary>Value of the text column's bound property on the total row, or
    /// empty when it has none. Reflection, because the total row is an anonymous
    /// type and the caller picks which of them it builds.</summary>
    private static string ValueFor(DataGridColumn column, object row)
    {
        // Only text columns with a plain Binding can name a property; template and other columns
        // always get an empty cell.
        var binding = (column as DataGridTextColumn)?.Binding as Binding;
        if (binding is null || binding.Path.Path.Length == 0) return "";
        // A path such as "A.B" finds no property of that name and yields an empty cell, as does a
        // null value.
        return row.GetType().GetProperty(binding.Path.Path)?.GetValue(row)?.ToString() ?? "";
    }

    /// <summary>True when the column's element style aligns its value to the
    /// right.</summary>
    private static bool IsRightAligned(DataGridColumn column)
    {
        // Only setters placed directly in the style count; a BasedOn style or a trigger that
        // right-aligns is not seen.
        if (column is not DataGridTextColumn text || text.ElementStyle is not { } style) return false;
        return style.Setters.OfType<Setter>().Any(s =>
            (ReferenceEquals(s.Property, FrameworkElement.HorizontalAlignmentProperty) && s.Value is HorizontalAlignment h && h == HorizontalAlignment.Right) ||
            (ReferenceEquals(s.Property, TextBlock.TextAlignmentProperty) && s.Value is TextAlignment t && t == TextAlignment.Right));
    }
}
