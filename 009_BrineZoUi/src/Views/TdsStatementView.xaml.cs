using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>TDS statement (or TDS on sales): party-wise amounts and TDS for the period.</summary>
public partial class TdsStatementView : UserControl
{
    public TdsStatementView() => InitializeComponent();
}
