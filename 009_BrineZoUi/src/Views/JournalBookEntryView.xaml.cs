/*
 * Code-behind of the journal book screen. The debit and credit grids pass their current row to the
 * view model, and one key handler serves both. Each grid supplies its own add action, so Enter
 * past the last line grows the side being typed into.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>The day's journal book: debit lines on one side, credit lines on the other.</summary>
public partial class JournalBookEntryView : UserControl
{
    public JournalBookEntryView() => InitializeComponent();

    private JournalBookEntryViewModel? Vm => DataContext as JournalBookEntryViewModel;

    private void Grid_CurrentCellChanged(object? sender, EventArgs e) =>
        Vm?.SetCurrentRow((sender as DataGrid)?.CurrentItem as JournalBookRowVm);

    private void DebitGrid_PreviewKeyDown(object sender, KeyEventArgs e) => Keys(DebitGrid, e, () => Vm?.AddDebitRow());

    private void CreditGrid_PreviewKeyDown(object sender, KeyEventArgs e) => Keys(CreditGrid, e, () => Vm?.AddCreditRow());

    private void Keys(DataGrid grid, KeyEventArgs e, Action onAdd)
    {
        // A row without an account is blank, so Enter in its first column leaves for Save rather
        // than moving along the row.
        if (GoodsEntryView.TryBlankFirstColumnEnter(grid, e, row => (row as JournalBookRowVm)?.Account == null, () => SaveButton.Focus()))
            return;
        GoodsEntryView.HandleGridKeys(grid, e,
            () => { if (grid.CurrentItem is JournalBookRowVm row) Vm?.DeleteRow(row); },
            onAdd);
    }
}
