using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Sale / purchase register; a double-click opens a month's rows or the row's document.</summary>
public partial class SaleRegisterView : UserControl
{
    public SaleRegisterView() => InitializeComponent();

    private void ReportGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SaleRegisterViewModel vm || ReportGrid.CurrentItem is not SaleRegRowVm row) return;
        if (row.IsMonth) vm.DrillMonth(row);
        else if (row.IsDrillable) vm.OpenDocument(row);
    }
}
