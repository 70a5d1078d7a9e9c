/*
 * A user control whose code-behind only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

public partial class BulkPrintView : UserControl
{
    public BulkPrintView()
    {
        InitializeComponent();
    }
}
