using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// The workspace: side menu, favourites, the current screen, the status line. Its model is a
/// new <see cref="MainViewModel"/>, which shows the company list.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Set when the program closes by itself (licence stop, refused activation, screenshot run): no "exit?" question.</summary>
    public bool SkipCloseConfirm { get; set; }

    private MainViewModel Vm => (MainViewModel)DataContext;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!SkipCloseConfirm && MessageBox.Show(this, "Exit Manditally?", "Manditally",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The phone-sync host stops with the program.
        // Off the UI thread, so that its awaits do not wait for this one.
        try { Task.Run(() => Vm.StopMobileSyncAsync()).Wait(TimeSpan.FromSeconds(5)); } catch { }
        base.OnClosed(e);
    }

    /// <summary>Esc steps back; F9 opens the party balances report, the row whose pinned favourite shows F9;
    /// F12 exits an entry screen (asking first, <see cref="MainViewModel.CloseEntry"/>) and elsewhere opens a sale bill.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.Key == Key.Escape && Vm.CanGoBack) { Vm.GoBack(); e.Handled = true; }
        else if (e.Key == Key.F9 && Vm.IsCompanyOpen) { Vm.OpenReport("partybal"); e.Handled = true; }
        else if (e.Key == Key.F12)
        {
            if (Vm.CurrentViewModel is GoodsEntryViewModel or VoucherEntryViewModel or JournalEntryViewModel or AccountingEntryViewModel
                or BardanaEntryViewModel or StockJournalEntryViewModel or CashBookEntryViewModel or JournalBookEntryViewModel
                or OpeningBalanceEntryViewModel or OpeningStockEntryViewModel or BankReconcileViewModel) Vm.CloseEntry();
            else Vm.NewDocument("SALE_BILL");
            e.Handled = true;
        }
    }

    /// <summary>A menu row: an entry type opens a new document, a report key opens the report.</summary>
    private void MenuRow_Click(object sender, RoutedEventArgs e)
    {
        switch (((FrameworkElement)sender).DataContext)
        {
            case NavEntry entry: Vm.NewDocument(entry.Code); break;
            case ReportNav report: Vm.OpenReport(report.Key); break;
        }
    }

    private void Pin_Click(object sender, RoutedEventArgs e) =>
        Vm.AddFavouriteCommand.Execute(((FrameworkElement)sender).DataContext);

    private void Favourite_Click(object sender, RoutedEventArgs e)
    {
        FavToggle.IsChecked = false;
        if (((FrameworkElement)sender).DataContext is FavMenuItem row) Vm.OpenFavouriteCommand.Execute(row.Item);
    }

    private void Unpin_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is FavMenuItem row) Vm.RemoveFavouriteCommand.Execute(row.Item);
    }

    private void Year_Click(object sender, RoutedEventArgs e)
    {
        FyToggle.IsChecked = false;
        Vm.SwitchYearCommand.Execute(((FrameworkElement)sender).DataContext as FyMenuItem);
    }

    private void Theme_Click(object sender, RoutedEventArgs e) =>
        Vm.SelectThemeCommand.Execute(((FrameworkElement)sender).DataContext as ColorTheme);

    /// <summary>A popup closed by a click outside lets its toggle go.</summary>
    private void Popup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup { PlacementTarget: ToggleButton toggle }) toggle.IsChecked = false;
    }

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpDialog { Owner = this }.ShowDialog();

    private void Shortcuts_Click(object sender, RoutedEventArgs e) => new ShortcutsDialog { Owner = this }.ShowDialog();

    /// <summary>The licence window for a licensed copy: its status, Renew, Surrender and Check with Server.</summary>
    private void Licence_Click(object sender, RoutedEventArgs e) => new ActivationWindow { Owner = this }.ShowDialog();
}
