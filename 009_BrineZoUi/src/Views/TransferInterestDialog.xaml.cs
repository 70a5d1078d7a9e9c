using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>Which side(s) of the group's interest to post, and whether the TDS goes in a
/// separate voucher.</summary>
public partial class TransferInterestDialog : Window
{
    public TransferInterestDialog(string summary)
    {
        InitializeComponent();
        SummaryText.Text = summary;
    }

    public bool IncludeCredit => CreditBox.IsChecked == true;

    public bool IncludeDebit => DebitBox.IsChecked == true;

    public bool WithTds => TdsBox.IsChecked == true;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!IncludeCredit && !IncludeDebit) return;
        DialogResult = true;
    }
}
