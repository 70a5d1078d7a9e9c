using BrineZo.Data;
using BrineZo.Ui.ViewModels;
using BrineZo.Ui.Views;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace BrineZo.Ui;

/// <summary>
/// Alt+B = balance check while picking a party – receipt, payment, sales, purchase, or the Program Utilities F7/F10 picker.
/// It shows a snapshot of the party's ledger as on the given date and can open the full ledger
/// over the program's current financial year.
/// </summary>
public static class LedgerSnapshotPrompt
{
    /// <summary>
    /// With Alt held WPF reports Key.System and puts the real key in SystemKey; checking both
    /// catches Alt+B either way.
    /// </summary>
    public static bool IsAltB(KeyEventArgs e)
        => (e.Key == Key.System ? e.SystemKey : e.Key) == Key.B
           && (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

    /// <summary>Run the check and open the dialog; navigation is wired in, so the dialog never reaches into the shell.</summary>
    public static async Task ShowAsync(
        MainViewModel main, long accountId, string partyName, DateTime asOn,
        long? excludeDocumentId)
    {
        // No party chosen yet, so nothing to show.
        if (accountId <= 0) return;
        var date = DateOnly.FromDateTime(asOn);
        LedgerSnapshot snapshot;
        // excludeDocumentId lets the document being edited be left out of the balance; a lookup
        // error becomes a message, not an exception.
        try { snapshot = await AppServices.Masters.GetLedgerSnapshotAsync(accountId, date, excludeDocumentId); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ledger snapshot", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dialog = new LedgerSnapshotDialog(partyName, date, snapshot) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        // Full ledger spans the program's financial year, not the snapshot date.
        if (dialog.OpenFullLedger)
            main.OpenLedgerForAccount(accountId, AppServices.FyStartDt, AppServices.FyEndDt);
    }
}
