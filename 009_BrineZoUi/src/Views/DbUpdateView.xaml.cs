using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>
/// Database Update view.
/// </summary>
public partial class DbUpdateView : UserControl
{
    /// <summary>
    /// No behaviour beyond the XAML.
    /// </summary>
    public DbUpdateView()
    {
        InitializeComponent();
    }
}
