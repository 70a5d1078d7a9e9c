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
    public GoodsEntryView() => InitializeComponent();

    private ViewModels.GoodsEntryViewModel? Vm => DataContext as ViewModels.GoodsEntryViewModel;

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
