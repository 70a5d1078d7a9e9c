/*
 * Code-behind of the search screen. The box takes focus when the screen loads, and Enter or the
 * button starts the view model's search without awaiting it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Search across vouchers and masters; Enter in the box runs it.</summary>
public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter as handled stops it from reaching later handlers.
        e.Handled = true;
        _ = (DataContext as SearchViewModel)?.RunAsync();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = (DataContext as SearchViewModel)?.RunAsync();
}
