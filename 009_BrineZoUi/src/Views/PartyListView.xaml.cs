/*
 * Sends an Enter key press in the grid to the view model's edit command, but only when the data
 * context is a PartyListViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Code-behind: Enter opens the highlighted party.</summary>
public partial class PartyListView : UserControl
{
    public PartyListView()
    {
        InitializeComponent();
    }

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not PartyListViewModel model) return;
        model.EditCommand.Execute(null);
        // Marking the key handled keeps the grid's own Enter handling from also running.
        e.Handled = true;
    }
}
