/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

public partial class DueDaysConfigView : UserControl
{
    public DueDaysConfigView()
    {
        InitializeComponent();
    }
}
