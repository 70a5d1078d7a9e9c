/*
 * Code-behind for a control that only loads its XAML layout and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

public partial class YearEndTransferView : UserControl
{
    public YearEndTransferView() => InitializeComponent();
}
