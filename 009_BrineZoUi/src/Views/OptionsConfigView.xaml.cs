/*
 * Code-behind of the options screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

public partial class OptionsConfigView : UserControl
{
    public OptionsConfigView()
    {
        InitializeComponent();
    }
}
