/*
 * Modal dialog that takes an account group's name and the group it sits under, and closes with
 * true only when both are given.
 */
using System.Windows;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

/// <summary>New or edited account group: its name and the group it sits under.</summary>
public partial class AccountGroupDialog : Window
{
    public AccountGroupDialog(List<AccountGroup> groups, AccountGroup? existing = null)
    {
        InitializeComponent();
        // A group cannot sit under itself.
        UnderBox.ItemsSource = groups.Where(g => existing is null || g.Id != existing.Id).ToList();
        if (existing is not null)
        {
            Title = "Edit Group - " + existing.Name;
            NameBox.Text = existing.Name;
            // A group without a parent passes 0, which leaves no group preselected unless some
            // listed group has id 0.
            PreselectUnder(existing.ParentId ?? 0);
        }
        // Focus waits for Loaded, since the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => NameBox.Focus();
    }

    public string GroupName => NameBox.Text.Trim();

    /// <summary>
    /// 0 stands for no parent chosen, which Ok_Click refuses.
    /// </summary>
    public long UnderId => (UnderBox.SelectedItem as AccountGroup)?.Id ?? 0;

    /// <summary>Offers the given group as the parent.</summary>
    public void PreselectUnder(long groupId) =>
        UnderBox.SelectedItem = UnderBox.Items.OfType<AccountGroup>().FirstOrDefault(g => g.Id == groupId);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (GroupName.Length == 0 || UnderId == 0)
        {
            MessageBox.Show("Enter the group name and the group it comes under.", "Account Group",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
