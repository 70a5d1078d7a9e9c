using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Katmamiti interest: credits set against debits under up to three day-and-rate conditions.</summary>
public partial class KatmamitiView : UserControl
{
    public KatmamitiView() => InitializeComponent();
}
