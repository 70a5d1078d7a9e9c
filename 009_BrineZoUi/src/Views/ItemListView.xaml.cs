/*
 * Hosts the commodity list and turns Enter over its grid into the view model's edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class ItemListView : UserControl
{
    public ItemListView()
    {
        InitializeComponent();
    }

    /// <summary>Enter over the grid opens the commodity for editing.</summary>
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ItemListViewModel vm) return;
        vm.EditCommand.Execute(null);
        // Marking Enter handled keeps the grid from also moving to the next row.
        e.Handled = true;
    }
}
