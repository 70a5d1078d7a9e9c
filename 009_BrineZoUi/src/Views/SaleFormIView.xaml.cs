using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Sale / purchase report of the Form I documents; a double-click opens the row's document.</summary>
public partial class SaleFormIView : UserControl
{
    public SaleFormIView() => InitializeComponent();

    private void ReportGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        (DataContext as SaleFormIViewModel)?.OpenDocument(ReportGrid.CurrentItem as SaleRowVm);
}
