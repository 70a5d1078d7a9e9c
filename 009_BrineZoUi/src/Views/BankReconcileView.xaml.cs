using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Bank statement reconcile and import: pick the bank, read a statement, tick and post its lines.</summary>
public partial class BankReconcileView : UserControl
{
    public BankReconcileView() => InitializeComponent();
}
