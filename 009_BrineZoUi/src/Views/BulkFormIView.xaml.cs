using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class BulkFormIView : UserControl
{
    public BulkFormIView()
    {
        InitializeComponent();
    }

    /// A single click anywhere on a candidate row toggles its pick. The click
    /// is read on the grid's preview mouse-up, so the row is hit wherever the
    /// click lands. A click on an embedded button is left alone, so pressing
    /// it doesn't also tick or un-tick the row.
    private void Grid_RowClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its row; meeting a button first means the click
        // belongs to that button and the row is left as it was.
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        while (hit != null && hit is not DataGridRow)
        {
            if (hit is System.Windows.Controls.Primitives.ButtonBase) return;
            hit = VisualTreeHelper.GetParent(hit);
        }

        // Rows whose CanPick is false ignore clicks; the check box is not hit-testable, so this
        // handler is the only mouse path that toggles a pick.
        if (hit is DataGridRow { Item: BulkFormIRow row } && row.CanPick)
        {
            row.IsSelected = !row.IsSelected;
        }
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        // Keyboard users toggle the highlighted row with Space.
        if (e.Key != Key.Space) return;
        // Toggles SelectedItem, the highlighted row; Handled is set only when a toggle happened,
        // leaving Space alone for other rows.
        if (sender is DataGrid grid && grid.SelectedItem is BulkFormIRow { CanPick: true } row)
        {
            row.IsSelected = !row.IsSelected;
            e.Handled = true;
        }
    }
}
