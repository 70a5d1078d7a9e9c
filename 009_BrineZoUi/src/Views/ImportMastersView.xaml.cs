using BrineZo.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DataGrid = System.Windows.Controls.DataGrid;
using UserControl = System.Windows.Controls.UserControl;

namespace BrineZo.Ui.Views;

// Grid-row Pick: a click toggles one row, Space toggles the selection,
// Ctrl+A picks or clears every importable row.
public partial class ImportMastersView : UserControl
{
    public ImportMastersView()
    {
        InitializeComponent();
        // Preview handler, so the click is seen before the grid's own selection handling.
        ResultGrid.PreviewMouseLeftButtonUp += Grid_RowClick;
    }

    // A single click anywhere on an importable row toggles its Pick.
    private static void Toggle(ImportRow row)
    {
        if (row.CanPick) row.Pick = !row.Pick;
    }

    private void Grid_RowClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as System.Windows.DependencyObject;
        // The click source is usually a cell's text or border; walk up to the row that holds it.
        while (dep != null && dep is not System.Windows.Controls.DataGridRow)
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        if (dep is System.Windows.Controls.DataGridRow rowView
            && rowView.Item is BrineZo.Ui.ViewModels.ImportRow clicked)
            Toggle(clicked);
    }

    /// <summary>
    /// Overridden on the control so the keys work whichever child has focus.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Space without modifiers toggles Pick on the grid selection, taking
        // the current row's state as the anchor. An empty selection hits
        // the current row instead.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            var rows = ResultGrid.SelectedItems.OfType<ImportRow>()
                                 .Where(r => r.CanPick).ToList();
            if (rows.Count == 0 && ResultGrid.CurrentItem is ImportRow cur
                && cur.CanPick) rows.Add(cur);
            if (rows.Count > 0)
            {
                var anchor = ResultGrid.CurrentItem as ImportRow;
                // Every selected row takes the opposite of the anchor's state, so a mixed
                // selection becomes uniform rather than each row flipping on its own.
                var current = (anchor != null && anchor.CanPick ? anchor : rows[0]).Pick;
                foreach (var r in rows) r.Pick = !current;
                // Handled only when something was toggled, so otherwise Space still reaches a
                // focused box.
                e.Handled = true;
            }
            return;
        }
        // Ctrl+A picks every importable row, whichever box has focus;
        // once all are picked, another Ctrl+A clears them.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Uses ItemsSource, not Items, so rows hidden by a grid filter are included; a null
            // source gives an empty list.
            var rows = ResultGrid.ItemsSource?.OfType<ImportRow>()
                       .Where(r => r.CanPick).ToList() ?? new();
            if (rows.Count > 0)
            {
                // True while any row is unpicked: picks all then. Only when all are picked does it
                // clear them.
                var allOn = rows.Any(r => !r.Pick);
                foreach (var r in rows) r.Pick = allOn;
                // Handled stops Ctrl+A from also selecting text or grid rows.
                e.Handled = true;
            }
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
