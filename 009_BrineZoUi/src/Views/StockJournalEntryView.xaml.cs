/*
 * Handles keyboard flow between two entry grids: focus starts in the first cell of the Source
 * grid. Pressing Enter on a blank first-column row commits the edit and moves on, from Source to
 * Destination and from Destination to the Save button. Any other key goes to the shared
 * GoodsEntryView handler, with delete and add callbacks bound to the matching view-model list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.Controls;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Stock Journal entry: two grids (Source = consumed, Destination = produced).</summary>
public partial class StockJournalEntryView : System.Windows.Controls.UserControl
{
    public StockJournalEntryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a StockJournalEntryViewModel; the ?. calls below then do
    /// nothing.
    /// </summary>
    private StockJournalEntryViewModel? Vm => DataContext as StockJournalEntryViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e) => FocusGrid(SourceGrid);

    private void SourceGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsBlankCommodityEnter(SourceGrid, e))
        {
            // The cell is committed before the row so that a pending cell value is not lost when
            // focus leaves the grid.
            SourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            SourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
            FocusGrid(DestGrid);
            e.Handled = true;
            return;
        }
        GoodsEntryView.HandleGridKeys(SourceGrid, e,
            () => { Vm?.DeleteSource(SourceGrid.CurrentItem as StockJournalRowVm); },
            () => { Vm?.AddSource(); });
    }

    private void DestGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsBlankCommodityEnter(DestGrid, e))
        {
            DestGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            DestGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Dispatcher.BeginInvoke(new Action(() => SaveButton.Focus()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
            e.Handled = true;
            return;
        }
        GoodsEntryView.HandleGridKeys(DestGrid, e,
            () => { Vm?.DeleteDest(DestGrid.CurrentItem as StockJournalRowVm); },
            () => { Vm?.AddDest(); });
    }

    /// <summary>
    /// True only for plain Enter (Ctrl not held) in the first column, on a row with no item chosen,
    /// and with no open dropdown reporting a selection in progress. For example, Enter while the
    /// dropdown is picking a match returns false, so the pick completes instead of leaving the
    /// grid.
    /// </summary>
    private static bool IsBlankCommodityEnter(DataGrid grid, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) != 0) return false;
        if (grid.Columns.Count == 0 || !Equals(grid.CurrentColumn, grid.Columns[0])) return false;
        var open = SearchDropdown.FindOpen(grid);
        return grid.CurrentItem is StockJournalRowVm r && r.SelectedItem == null
            && (open == null || !open.HasSelectionInProgress);
    }

    /// <summary>
    /// Deferred to ContextIdle so it runs after loading or commit handling. An empty grid only gets
    /// keyboard focus; otherwise the first cell becomes current and editing starts.
    /// </summary>
    private void FocusGrid(DataGrid grid)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            grid.Focus();
            if (grid.Items.Count > 0 && grid.Columns.Count > 0)
            {
                grid.CurrentCell = new DataGridCellInfo(grid.Items[0], grid.Columns[0]);
                grid.BeginEdit();
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
