/*
 * Edits the mail-server settings: the constructor loads the stored config into the form, and
 * Collect turns the form back into a new config or returns null after showing a warning. Save and
 * Send Test both go through Collect, so they share the same validation. Save writes the config and
 * closes the dialog with a true result. Send Test uses the unsaved values and mails the From
 * address.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Dialog to view and edit the SMTP settings used for emailing.</summary>
public partial class SmtpSettingsDialog : Window
{
    public SmtpSettingsDialog()
    {
        InitializeComponent();

        var c = SmtpConfig.Load();
        HostBox.Text = c.Host;
        PortBox.Text = c.Port.ToString();
        SelectSecurity(c.Security);
        UserBox.Text = c.User;
        // The password comes through GetPassword, not a plain property, and the SetPassword call
        // in Collect mirrors it.
        PasswordBox.Password = c.GetPassword();
        FromEmailBox.Text = c.FromEmail;
        FromNameBox.Text = c.FromName;
    }

    /// <summary>
    /// Matches on the ComboBoxItem's Content text. A stored value that matches no item, such as an
    /// empty one, falls back to the first item.
    /// </summary>
    private void SelectSecurity(string value)
    {
        foreach (var item in SecurityBox.Items)
            if (item is ComboBoxItem ci && (string)ci.Content! == value)
            {
                SecurityBox.SelectedItem = ci; return;
            }
        SecurityBox.SelectedIndex = 0;
    }

    private SmtpConfig? Collect()
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text) || string.IsNullOrWhiteSpace(FromEmailBox.Text))
        {
            MessageBox.Show("SMTP Host and From Email are required.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // Text such as "abc", "0" or "-25" is rejected, while "587" passes. No upper bound is
        // checked here.
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port <= 0)
        {
            MessageBox.Show("Enter a valid port number (e.g. 587 or 465).", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        var cfg = new SmtpConfig
        {
            Host = HostBox.Text.Trim(),
            Port = port,
            Security = (SecurityBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "STARTTLS",
            User = UserBox.Text.Trim(),
            FromEmail = FromEmailBox.Text.Trim(),
            FromName = FromNameBox.Text.Trim(),
        };
        cfg.SetPassword(PasswordBox.Password);
        return cfg;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var cfg = Collect();
        if (cfg == null) return;
        // The config is saved before DialogResult is set, because setting DialogResult to true
        // closes the modal window.
        cfg.Save();
        DialogResult = true;
    }

    private void MobileOnline_Click(object sender, RoutedEventArgs e)
    {
        new MobileOnlineDialog { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The handler is async void, so every failure has to be caught here; an uncaught exception
    /// would reach the dispatcher.
    /// </summary>
    private async void SendTest_Click(object sender, RoutedEventArgs e)
    {
        var cfg = Collect();
        if (cfg == null) return;
        try
        {
            // The test message goes to the From address itself with no attachments, so a user can
            // check the settings without any other recipient.
            await EmailService.SendAsync(cfg, cfg.FromEmail, "",
                "Manditally 2.0 - test email",
                "This is a test email from Manditally 2.0. Your SMTP settings work.", Array.Empty<string>());
            MessageBox.Show("Test email sent to " + cfg.FromEmail + ".", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not send: " + ex.Message, "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
