using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Balance sheet, liabilities beside assets; a double-click drills into the side clicked.</summary>
public partial class BalanceSheetView : UserControl
{
    public BalanceSheetView() => InitializeComponent();

    private void SheetGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not BalanceSheetViewModel vm || SheetGrid.CurrentItem is not BsGridRowVm row) return;
        vm.Drill((SheetGrid.CurrentColumn?.DisplayIndex ?? 0) >= 2, row);
    }
}
