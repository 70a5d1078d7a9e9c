/*
 * Code-behind of the journal voucher grid. Cell moves report journal lines to the view model, and
 * keys go to the shared grid helpers.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>Journal voucher: debit and credit lines that must balance.</summary>
public partial class JournalEntryView : UserControl
{
    public JournalEntryView() => InitializeComponent();

    private JournalEntryViewModel? Vm => DataContext as JournalEntryViewModel;

    private void LinesGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        // Unlike the book screens, a current item that is not a line, including none, is not
        // passed on, so the view model keeps its last row.
        if (LinesGrid.CurrentItem is JournalLineVm line) Vm?.SetCurrentRow(line);
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (GoodsEntryView.TryBlankFirstColumnEnter(LinesGrid, e,
                row => (row as JournalLineVm)?.SelectedAccount == null,
                () => SaveButton.Focus()))
            return;
        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            () => Vm?.DeleteLine(LinesGrid.CurrentItem as JournalLineVm),
            () => Vm?.AddLine());
    }
}
