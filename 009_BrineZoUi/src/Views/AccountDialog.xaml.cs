/*
 * A dialog that edits a ledger's name and group. The constructor fills the boxes from the account.
 * After OK sets DialogResult to true, the caller reads AccountName and GroupId.
 */
using System.Windows;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

/// <summary>Edits a general ledger: its name and its group.</summary>
public partial class AccountDialog : Window
{
    public AccountDialog(List<AccountGroup> groups, Account account)
    {
        InitializeComponent();
        Title = "Edit Ledger - " + account.Name;
        GroupBox.ItemsSource = groups;
        // If no group has the account's group id, nothing is selected, so GroupId reads 0 and OK
        // refuses until a group is picked.
        GroupBox.SelectedItem = groups.FirstOrDefault(g => g.Id == account.AccountGroupId);
        NameBox.Text = account.Name;
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    public string AccountName => NameBox.Text.Trim();

    public long GroupId => (GroupBox.SelectedItem as AccountGroup)?.Id ?? 0;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (AccountName.Length == 0 || GroupId == 0)
        {
            MessageBox.Show("Enter the ledger name and its group.", "Ledger", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
