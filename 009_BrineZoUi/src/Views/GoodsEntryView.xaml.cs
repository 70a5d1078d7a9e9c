using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrineZo.Ui.Views;

/// <summary>
/// The bill entry screen of every goods document, and the home of the keyboard helpers that
/// the other entry grids share.
/// </summary>
public partial class GoodsEntryView : UserControl
{
    public GoodsEntryView()
    {
        InitializeComponent();
        // The party details dialog centres over this screen.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ViewModels.GoodsEntryViewModel vm) vm.BillArea = () => this;
        };
    }

    private ViewModels.GoodsEntryViewModel? Vm => DataContext as ViewModels.GoodsEntryViewModel;

    /// <summary>Leaving the bill-to field asks for the party's details (bill/ship-to, sub-party);
    /// the check waits until focus has settled, so moving into the picker's own list is not leaving it.</summary>
    private void PartyBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        Dispatcher.BeginInvoke(() => { if (!PartyBox.IsKeyboardFocusWithin) Vm?.PartyFieldLeft(); }, DispatcherPriority.Input);

    private void View_Loaded(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(() => FocusFirstField(this), DispatcherPriority.ContextIdle);

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TryBlankFirstColumnEnter(LinesGrid, e,
                row => (row as ViewModels.GoodsLineVm)?.SelectedItem == null,
                () => SaveButton.Focus()))
            return;
        HandleGridKeys(LinesGrid, e,
            () => { if (LinesGrid.CurrentItem is ViewModels.GoodsLineVm line) Vm?.DeleteLine(line); },
            () => Vm?.AddLine());
    }

    private void ChargesGrid_PreviewKeyDown(object sender, KeyEventArgs e) =>
        HandleGridKeys(ChargesGrid, e,
            () => { if (ChargesGrid.CurrentItem is ViewModels.ChargeVm charge) Vm?.DeleteCharge(charge); },
            () => Vm?.AddCharge());
}
