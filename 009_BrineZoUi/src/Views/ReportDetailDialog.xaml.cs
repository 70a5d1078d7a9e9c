using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BrineZo.Data;

namespace BrineZo.Ui.Views;

/// <summary>Read-only detail list — rows opened from a report's "detail" / "detail2" action.
/// Built straight off the cached <see cref="ReportResult"/> (no DB): columns from
/// <see cref="ReportColumn"/> (hidden "__" action keys dropped, widths + alignment kept),
/// items from the report's Row dictionaries, totals (and __bold) as a final bold row.</summary>
public partial class ReportDetailDialog : Window
{
    public ReportDetailDialog(ReportResult result)
    {
        InitializeComponent();
        Title = result.Title;
        TitleText.Text = result.Title;
        SubText.Text = result.SubTitle;

        foreach (var c in result.Columns)
        {
            // Keys starting with "__" carry row actions or flags such as __bold and are never
            // shown as columns.
            if (c.Key.StartsWith("__")) continue;              // hidden action carriers
            var col = new DataGridTextColumn
            {
                Header = c.Header,
                Binding = new Binding($"[{c.Key}]"),
                Width = new DataGridLength(c.Width, DataGridLengthUnitType.Star),
            };
            if (c.IsAmount || c.IsQty)
            {
                col.ElementStyle = new Style(typeof(TextBlock));
                col.ElementStyle.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                col.ElementStyle.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 0, 6, 0)));
                col.HeaderStyle = new Style(typeof(DataGridColumnHeader));
                // The header is right-aligned too so it lines up over the numbers below it.
                col.HeaderStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
                col.HeaderStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0, 0, 6, 0)));
            }
            DetailGrid.Columns.Add(col);
        }

        // Copying the rows keeps the appended total out of the cached report's own list.
        var rows = new List<Dictionary<string, string?>>(result.Rows);
        if (result.Totals.Count > 0)
        {
            var total = new Dictionary<string, string?>(result.Totals);
            var first = result.Columns.Count > 0 ? result.Columns[0].Key : "";
            // The label goes in the first column only if that column has no total of its own, and
            // is skipped when there are no columns.
            if (first.Length > 0 && !total.ContainsKey(first)) total[first] = "TOTAL";
            // The row style's trigger matches "1" on this key to draw the total row bold.
            total["__bold"] = "1";
            rows.Add(total);
        }
        DetailGrid.ItemsSource = rows;
    }
}
