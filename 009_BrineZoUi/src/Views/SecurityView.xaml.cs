using System.Windows;
using System.Windows.Controls;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>The company login password and its recovery questions. A PasswordBox does not bind,
/// so its text is handed to the view model as it is typed.</summary>
public partial class SecurityView : UserControl
{
    public SecurityView() => InitializeComponent();

    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SecurityViewModel vm) return;
        vm.CurrentPassword = CurrentBox.Password;
        vm.NewPassword = NewBox.Password;
        vm.ConfirmPassword = ConfirmBox.Password;
    }
}
