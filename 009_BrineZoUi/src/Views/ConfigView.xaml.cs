/*
 * Code-behind that only loads its XAML-defined layout.
 */
namespace BrineZo.Ui.Views;

public partial class ConfigView : System.Windows.Controls.UserControl
{
    public ConfigView()
    {
        this.InitializeComponent();
    }
}
