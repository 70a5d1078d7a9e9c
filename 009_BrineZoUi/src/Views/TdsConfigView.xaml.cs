using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>TDS and TCS heads: which apply, their thresholds and rates.</summary>
public partial class TdsConfigView : UserControl
{
    public TdsConfigView() => InitializeComponent();
}
