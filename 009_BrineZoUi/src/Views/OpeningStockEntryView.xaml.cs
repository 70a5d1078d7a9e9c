/*
 * When the view loads, the cursor goes to the first column of the first opening-stock line with no
 * item chosen, or to the last line if every line has one, and editing starts there. Keys in the
 * grid go to the shared grid helper, and its delete and add actions map to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class OpeningStockEntryView : UserControl
{
    public OpeningStockEntryView() => InitializeComponent();

    private OpeningStockEntryViewModel? Vm => DataContext as OpeningStockEntryViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Input priority delays this work until the grid has built its rows and columns.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            LinesGrid.Focus();
            if (LinesGrid.Items.Count == 0 || LinesGrid.Columns.Count == 0) return;
            // For example, with three lines where the second has no item, row becomes 1; if all
            // three have items, row stays 2.
            int row = LinesGrid.Items.Count - 1;
            for (int i = 0; i < LinesGrid.Items.Count; i++)
                if (LinesGrid.Items[i] is OpeningStockLineVm l && l.SelectedItem == null) { row = i; break; }
            LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.Items[row], LinesGrid.Columns[0]);
            LinesGrid.ScrollIntoView(LinesGrid.Items[row]);
            LinesGrid.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e) =>
        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            onDelete: () => Vm?.DeleteLine(LinesGrid.CurrentItem as OpeningStockLineVm),
            onAdd: () => Vm?.AddLine());
}
