/*
 * Dialog that collects recipients, subject and body, then emails one attachment that the caller's
 * callback builds on demand. Sending checks that To is filled, disables the button, awaits the
 * attachment and sends it through EmailService with the given SMTP settings. On success the dialog
 * closes with true, and on any exception it stays open.
 */
using System.Threading.Tasks;
using System.Windows;

namespace BrineZo.Ui.Views;

public partial class EmailComposeDialog : Window
{
    private readonly SmtpConfig _cfg;
    private readonly Func<bool, Task<string>> _buildAttachment;

    public EmailComposeDialog(SmtpConfig cfg, string subject, Func<bool, Task<string>> buildAttachment)
    {
        InitializeComponent();
        _cfg = cfg;
        _buildAttachment = buildAttachment;
        SubjectBox.Text = subject;
        BodyBox.Text = $"Please find attached: {subject}.";
        Loaded += (_, _) => ToBox.Focus();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ToBox.Text))
        {
            MessageBox.Show("Enter at least one recipient in 'To'.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SendButton.IsEnabled = false;
        StatusText.Text = "Preparing…";
        try
        {
            // The callback gets true when the Excel option is checked and false otherwise, and
            // returns the path of the file to attach.
            var path = await _buildAttachment(ExcelRadio.IsChecked == true);
            StatusText.Text = "Sending…";
            await EmailService.SendAsync(_cfg, ToBox.Text, CcBox.Text, SubjectBox.Text, BodyBox.Text, [path]);
            MessageBox.Show("Email sent.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Clearing the status and re-enabling Send keeps the dialog open so the user can
            // correct the fields and retry.
            StatusText.Text = "";
            SendButton.IsEnabled = true;
            MessageBox.Show("Could not send: " + ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
