using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Bank interest on a ledger, compounded at the chosen frequency.</summary>
public partial class BankInterestView : UserControl
{
    public BankInterestView() => InitializeComponent();
}
