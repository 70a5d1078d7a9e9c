using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Code-behind for <see cref="VoucherEntryView"/>: the bits a grid is easier to drive from than XAML
/// - putting focus on the first field when a view model arrives, and the grid's key handling, the
/// same shared handling the goods grid uses.
/// </summary>
public partial class VoucherEntryView : UserControl
{
    public VoucherEntryView()
    {
        InitializeComponent();
        // Setup runs both on DataContext change and on Loaded, because either can come first; a
        // null view model is ignored.
        DataContextChanged += (_, _) => Setup();
    }

    private VoucherEntryViewModel? Vm => DataContext as VoucherEntryViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e) => Setup();

    private void Setup()
    {
        if (Vm == null) return;
        // The amount column's header comes from the view model.
        ColCounter.Header = Vm.CounterHeader;
        // ContextIdle defers focus until layout and binding have settled, otherwise the first
        // field may not yet be focusable.
        Dispatcher.BeginInvoke(() => GoodsEntryView.FocusFirstField(this), DispatcherPriority.ContextIdle);
    }

    // Tell the view model which line the bookkeeper is on.
    private void LinesGrid_CurrentCellChanged(object sender, EventArgs e) => TakeCurrentRow();

    private void LinesGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TakeCurrentRow();

    private void TakeCurrentRow() => Vm?.SetCurrentRow(LinesGrid.CurrentItem as VoucherLineVm);

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the first column of a row with no account leaves the grid for Save; only when
        // that doesn't apply do the shared grid keys run.
        if (GoodsEntryView.TryBlankFirstColumnEnter(LinesGrid, e,
                row => (row as VoucherLineVm)?.SelectedAccount == null,
                () => SaveButton.Focus()))
            return;
        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            () => Vm?.DeleteLine(LinesGrid.CurrentItem as VoucherLineVm),
            () => Vm?.AddLine());
    }

    // Enter on the Save button (without Ctrl) runs the save command.
    private void SaveButton_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter is left alone so it can reach other handlers.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            var cmd = Vm?.SaveCommand;
            if (cmd != null && cmd.CanExecute(null))
            {
                cmd.Execute(null);
                // Marked handled only when the command actually ran, so a disabled save lets the
                // key pass on.
                e.Handled = true;
            }
        }
    }
}
