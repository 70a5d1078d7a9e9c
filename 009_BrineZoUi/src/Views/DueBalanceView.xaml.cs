/*
 * Moves keyboard focus to the date picker that matches the balance-upto option. On load the view
 * model's BalanceUptoDate flag decides which picker that is, and the check and uncheck handlers
 * switch between the bill-upto and due-date pickers.
 */
using BrineZo.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrineZo.Ui.Views;

public partial class DueBalanceView : UserControl
{
    public DueBalanceView()
    {
        InitializeComponent();

        Loaded += (_, _) => FocusDate(ActivePicker());
    }

    private void BalanceUpto_Checked(object sender, RoutedEventArgs e) => FocusDate(BillUptoPicker);

    private void BalanceUpto_Unchecked(object sender, RoutedEventArgs e) => FocusDate(DueDatePicker);

    private DatePicker ActivePicker() =>
        DataContext is DueBalanceViewModel vm && vm.BalanceUptoDate ? BillUptoPicker : DueDatePicker;

    /// <summary>
    /// Focus is queued at Input priority so it runs after pending updates, and it is skipped if the
    /// picker is not loaded and enabled.
    /// </summary>
    private static void FocusDate(DatePicker picker) =>
        picker.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (picker is { IsLoaded: true, IsEnabled: true })
                picker.Focus();
        });
}
