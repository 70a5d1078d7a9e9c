/*
 * Shows a popup that reads a copy count and runs async actions supplied by the caller for e-way
 * bill, e-invoice, bilty and printing. Every action goes through Guarded, which disables the whole
 * window while the action is awaited and shows any exception's message in an error box. Print sets
 * DialogResult after Guarded returns, which closes a dialog opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Input;

namespace BrineZo.Ui.Views;

/// <summary>
/// Ask‑at‑print popup: ask the copy count, then print. Optional buttons generate the
/// E‑way Bill, e‑Invoice or bilty; the dialog is disabled while the work runs.
/// The actions are handed in by the caller so this view holds no service references.
/// </summary>
public partial class PrintOptionsDialog : Window
{
    /// <summary>
    /// These actions are supplied by the caller. onBilty may be null, and then the Bilty button
    /// does nothing.
    /// </summary>
    private readonly Func<Task> onEway;
    private readonly Func<Task> onEInvoice;
    private readonly Func<Task>? onBilty;
    private readonly Func<int, Task> onPrint;

    public PrintOptionsDialog(string docNo, string grandTotal, bool showEway, bool showEInvoice,
        Func<Task> onEway, Func<Task> onEInvoice, Func<int, Task> onPrint,
        bool showBilty = false, Func<Task>? onBilty = null)
    {
        InitializeComponent();
        SubHeading.Text = docNo + "   ₹ " + grandTotal;
        this.onEway = onEway;
        this.onEInvoice = onEInvoice;
        this.onBilty = onBilty;
        this.onPrint = onPrint;
        EwayButton.Visibility = showEway ? Visibility.Visible : Visibility.Collapsed;
        EInvoiceButton.Visibility = showEInvoice ? Visibility.Visible : Visibility.Collapsed;
        BiltyButton.Visibility = showBilty ? Visibility.Visible : Visibility.Collapsed;
        // The generate row is hidden when none of its three buttons would be shown.
        GenerateRow.Visibility = showEway || showEInvoice || showBilty ? Visibility.Visible : Visibility.Collapsed;
        // Once the window has loaded, the copy count is focused and selected so that typing
        // replaces it.
        Loaded += (_, _) => { CopiesBox.Focus(); CopiesBox.SelectAll(); };
    }

    private void Copies_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter moves focus to Print rather than printing. Marking the key handled stops it from
        // going any further.
        if (e.Key == Key.Enter) { PrintButton.Focus(); e.Handled = true; }
    }

    private async void Eway_Click(object sender, RoutedEventArgs e) => await Guarded(onEway);
    private async void EInvoice_Click(object sender, RoutedEventArgs e) => await Guarded(onEInvoice);
    private async void Bilty_Click(object sender, RoutedEventArgs e) { if (onBilty is not null) await Guarded(onBilty); }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        var copies = 1;
        // Blank, non-numeric, zero or negative text falls back to one copy. For example, " 3 "
        // gives 3 and "0" gives 1.
        if (!string.IsNullOrWhiteSpace(CopiesBox.Text) && int.TryParse(CopiesBox.Text.Trim(), out var parsed) && parsed > 0)
            copies = parsed;
        await Guarded(() => onPrint(copies));
        DialogResult = true;
    }

    private async Task Guarded(Func<Task> action)
    {
        // Disabling the window blocks further clicks while the action runs. The finally block
        // re-enables it even after an error.
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsEnabled = true; }
    }
}
