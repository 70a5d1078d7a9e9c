/*
 * Starts keyboard editing in the first cell of the lines grid once the view loads, and routes grid
 * keys through a shared handler with delete-line and add-line callbacks on the bound view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class BardanaEntryView : UserControl
{
    public BardanaEntryView()
    {
        InitializeComponent();
    }

    private BardanaEntryViewModel? Vm => DataContext as BardanaEntryViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // ContextIdle defers this until pending layout and binding work has run, so the grid's
        // rows and columns exist.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            LinesGrid.Focus();
            if (LinesGrid.Items.Count > 0 && LinesGrid.Columns.Count > 0)
            {
                LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.Items[0], LinesGrid.Columns[0]);
                LinesGrid.BeginEdit();
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            () => Vm?.DeleteLine(LinesGrid.CurrentItem as BardanaRowVm),
            () => Vm?.AddLine());
    }
}
