/*
 * Lets the user edit a cheque format that is passed in and bound as the form's DataContext, so
 * edits land directly on that object. Picking a preset copies its layout into the profile, and the
 * preview is rebuilt from fixed sample data. Save requires a format name before closing with
 * success.
 */
using System.Windows;
using System.Windows.Controls;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

public partial class ChequeProfileDialog : Window
{
    public ChequeProfile Profile { get; }

    public ChequeProfileDialog(ChequeProfile profile)
    {
        InitializeComponent();
        Profile = profile;
        DataContext = Profile;
        LibraryBox.ItemsSource = ChequeLibrary.Presets();
        LibraryBox.SelectedIndex = -1;

        Loaded += (_, _) =>
        {
            // Library_Changed checks this flag, so it ignores selection changes until the window
            // has loaded.
            _libReady = true;
            RefreshPreview();
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private bool _libReady;

    // Pick a preset and its measurements are copied into the form, then refined by hand.
    private void Library_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_libReady || LibraryBox.SelectedItem is not ChequeProfile preset) return;
        ChequeLibrary.ApplyLayout(preset, Profile);

        // Rebind so the form shows the new values.
        DataContext = null;
        DataContext = Profile;
        RefreshPreview();
    }

    private static ChequeData Sample(bool acPayee) =>
        new(DateTime.Today, "Sample Payee Traders", 123456.00m, acPayee);

    private void RefreshPreview()
    {
        // Child is only replaced when Build succeeds, so a failed build leaves the last good
        // preview showing.
        try { PreviewBox.Child = ChequePrinter.Build(Profile, Sample(Profile.AcPayeeDefault), true); }
        catch { /* a half edited number should never wreck the dialog */ }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPreview();

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the preview, a failed test print is reported to the user with the exception's
        // message.
        try { ChequePrinter.Print(Profile, Sample(Profile.AcPayeeDefault)); }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The format name is the only field checked here. A blank one keeps the dialog open.
        if (string.IsNullOrWhiteSpace(Profile.BankName))
        {
            MessageBox.Show("Enter a format name.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
