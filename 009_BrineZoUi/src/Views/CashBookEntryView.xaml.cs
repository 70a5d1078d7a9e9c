/*
 * Code-behind of the cash book screen. Both grids report their current row to the view model. They
 * share one key handler that first tries the blank-line exit and then the common Enter/F8 grid
 * keys, and each grid adds rows to its own side.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>The day's cash book: receipts on one side, payments on the other.</summary>
public partial class CashBookEntryView : UserControl
{
    public CashBookEntryView() => InitializeComponent();

    private CashBookEntryViewModel? Vm => DataContext as CashBookEntryViewModel;

    private void Grid_CurrentCellChanged(object? sender, EventArgs e) =>
        Vm?.SetCurrentRow((sender as DataGrid)?.CurrentItem as CashBookRowVm);

    private void ReceiptGrid_PreviewKeyDown(object sender, KeyEventArgs e) => Keys(ReceiptGrid, e, () => Vm?.AddReceiptRow());

    private void PaymentGrid_PreviewKeyDown(object sender, KeyEventArgs e) => Keys(PaymentGrid, e, () => Vm?.AddPaymentRow());

    private void Keys(DataGrid grid, KeyEventArgs e, Action onAdd)
    {
        // A row with no account counts as blank, so Enter in its first column jumps to Save
        // instead of moving along the line.
        if (GoodsEntryView.TryBlankFirstColumnEnter(grid, e, row => (row as CashBookRowVm)?.Account == null, () => SaveButton.Focus()))
            return;
        GoodsEntryView.HandleGridKeys(grid, e,
            () => { if (grid.CurrentItem is CashBookRowVm row) Vm?.DeleteRow(row); },
            onAdd);
    }
}
