using System.IO;
using System.Windows;
using System.Windows.Input;

namespace BrineZo.Ui.Views;

/// <summary>Dialog: ask for the password of a password-protected file.</summary>
public partial class FilePasswordDialog : Window
{
    /// <summary>The password the user entered (valid when the dialog returns true).</summary>
    public string Password => PasswordBox.Password;

    public FilePasswordDialog(string filePath, string? retryMessage = null)
    {
        InitializeComponent();
        FileText.Text = Path.GetFileName(filePath);
        if (!string.IsNullOrWhiteSpace(retryMessage))
        {
            ErrorText.Text = retryMessage;
            ErrorText.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <summary>
    /// Enter submits the same way as the OK button, including the empty-password check.
    /// </summary>
    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Ok_Click(sender, e);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty password keeps the dialog open instead of closing with nothing entered.
        if (PasswordBox.Password.Length == 0) { PasswordBox.Focus(); return; }
        DialogResult = true;
    }
}
