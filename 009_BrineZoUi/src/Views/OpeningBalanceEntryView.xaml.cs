using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>The same journal-style entry the month is keyed in, reused for the one opening batch.</summary>
public partial class OpeningBalanceEntryView : UserControl
{
    private OpeningBalanceEntryViewModel? subscribed;

    public OpeningBalanceEntryView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhooks the previous view model first so a replaced DataContext does not keep
            // steering focus in this grid.
            if (subscribed != null) subscribed.FocusLineRequested -= FocusLine;
            subscribed = Vm;
            if (subscribed != null) subscribed.FocusLineRequested += FocusLine;
        };
    }

    private OpeningBalanceEntryViewModel? Vm => DataContext as OpeningBalanceEntryViewModel;

    private void FocusLine(JournalLineVm line)
    {
        // Deferred at Input priority so the grid has added the new line's row before focus moves.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // The blank line is filed after it has been committed, so it may not be a row yet.
            if (!LinesGrid.Items.Contains(line) || LinesGrid.Columns.Count < 2) return;
            // The row being left is committed first; otherwise BeginEdit on the new cell could be
            // refused.
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Focus goes to the Account column, column 1, not the first column.
            var cell = new DataGridCellInfo(line, LinesGrid.Columns[1]);   // [1] = Account
            LinesGrid.ScrollIntoView(line, LinesGrid.Columns[1]);
            LinesGrid.CurrentCell = cell;
            LinesGrid.Focus();
            LinesGrid.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Deferred until the grid has generated its rows, since Items and cells are not ready when
        // Loaded fires.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            LinesGrid.Focus();
            // With no rows or no columns there is no cell to edit, so only focus is set.
            if (LinesGrid.Items.Count == 0 || LinesGrid.Columns.Count == 0) return;
            // Carry on from the first blank line, or the last one if every line is filled in.
            int row = LinesGrid.Items.Count - 1;
            for (int i = 0; i < LinesGrid.Items.Count; i++)
                if (LinesGrid.Items[i] is JournalLineVm l && l.SelectedAccount == null) { row = i; break; }
            LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.Items[row], LinesGrid.Columns[0]);
            LinesGrid.ScrollIntoView(LinesGrid.Items[row]);
            LinesGrid.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e) =>
        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            onDelete: () => Vm?.DeleteLine(LinesGrid.CurrentItem as JournalLineVm),
            onAdd: () => Vm?.AddLine());
}
