using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Sale or purchase entered straight to accounts: party, ledger, taxable amount and GST, with the posting it makes.</summary>
public partial class AccountingEntryView : UserControl
{
    public AccountingEntryView() => InitializeComponent();
}
