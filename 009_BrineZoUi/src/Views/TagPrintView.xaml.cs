using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Tag print: pick the Form I rows whose bag tags to print.</summary>
public partial class TagPrintView : UserControl
{
    public TagPrintView() => InitializeComponent();
}
