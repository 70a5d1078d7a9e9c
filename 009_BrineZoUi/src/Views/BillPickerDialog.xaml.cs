/*
 * Shows a list of bills and returns the chosen one through Selected, closing with a true dialog
 * result from either the Select button or a double-click.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BrineZo.Data;

namespace BrineZo.Ui.Views;

public partial class BillPickerDialog : Window
{
    public BillPickerDialog(List<DocumentListItem> bills)
    {
        InitializeComponent();
        Grid.ItemsSource = bills;
        // A double-click only acts when a bill row is currently selected.
        Grid.MouseDoubleClick += (_, _) => { if (Grid.SelectedItem is DocumentListItem) SelectAndClose(); };
    }

    /// <summary>The bill the user picked; null if cancelled.</summary>
    public DocumentListItem? Selected { get; private set; }

    private void Select_Click(object sender, RoutedEventArgs e) => SelectAndClose();

    private void SelectAndClose()
    {
        if (Grid.SelectedItem is not DocumentListItem bill)
        {
            MessageBox.Show("Select a bill.", "Against Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Selected = bill;
        DialogResult = true;
    }
}
