/*
 * Code-behind for a view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

public partial class MergeMasterView : UserControl
{
    public MergeMasterView() => InitializeComponent();
}
