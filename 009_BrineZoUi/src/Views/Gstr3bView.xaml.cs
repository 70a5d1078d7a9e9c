/*
 * Code-behind with no logic; it only loads the XAML markup.
 */
using System.Windows.Controls;
using BrineZo.Ui.Behaviors;

namespace BrineZo.Ui.Views;

public partial class Gstr3bView : UserControl
{
    public Gstr3bView() => InitializeComponent();
}
