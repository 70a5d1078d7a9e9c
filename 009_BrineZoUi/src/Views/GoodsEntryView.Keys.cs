using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrineZo.Ui.Views;

/// <summary>
/// The keyboard helpers of the entry grids, shared by the goods bill screen and the other entry
/// screens; kept apart from the screen so they build without its view model.
/// </summary>
public partial class GoodsEntryView
{
    /// <summary>
    /// The keys of an entry grid: Enter commits the cell and moves right, then to the next row's
    /// first column; Enter on the last cell of the last row adds a line (onAdd) and moves into it.
    /// F8 deletes the current line (onDelete).
    /// </summary>
    public static void HandleGridKeys(DataGrid grid, KeyEventArgs e, Action onDelete, Action onAdd)
    {
        if (e.Key == Key.F8)
        {
            grid.CancelEdit();
            onDelete();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None || grid.CurrentItem is null) return;
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        var columns = grid.Columns.Where(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                                  .OrderBy(c => c.DisplayIndex).ToList();
        if (columns.Count == 0) return;
        int row = grid.Items.IndexOf(grid.CurrentItem);
        int col = grid.CurrentColumn is { } current ? columns.IndexOf(current) : -1;
        if (col >= 0 && col < columns.Count - 1)
        {
            MoveTo(grid, row, columns[col + 1]);
        }
        else
        {
            if (row >= grid.Items.Count - 1) onAdd();
            if (row + 1 < grid.Items.Count) MoveTo(grid, row + 1, columns[0]);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Enter on the first column of a blank line leaves the grid (onLeave, e.g. to the Save
    /// button) instead of moving along it. Returns true when it did so.
    /// </summary>
    public static bool TryBlankFirstColumnEnter(DataGrid grid, KeyEventArgs e, Func<object?, bool> isBlank, Action onLeave)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return false;
        var first = grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).FirstOrDefault();
        if (first is null || grid.CurrentColumn != first || !isBlank(grid.CurrentItem)) return false;
        grid.CancelEdit();
        onLeave();
        e.Handled = true;
        return true;
    }

    /// <summary>Puts the keyboard on the first field of a screen.</summary>
    public static void FocusFirstField(FrameworkElement root) =>
        root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

    /// <summary>Puts the keyboard in the first cell of a grid, in edit.</summary>
    public static void FocusGridStart(DataGrid grid)
    {
        grid.Focus();
        if (grid.Items.Count == 0) return;
        var first = grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).FirstOrDefault();
        if (first is null) return;
        MoveTo(grid, 0, first);
    }

    private static void MoveTo(DataGrid grid, int row, DataGridColumn column)
    {
        var item = grid.Items[row];
        grid.ScrollIntoView(item, column);
        grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.SelectedItem = item;
        grid.Dispatcher.BeginInvoke(() => grid.BeginEdit(), DispatcherPriority.Input);
    }
}
