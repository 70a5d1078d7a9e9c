/*
 * A modal window that asks for the password and checks it against the hash it was given. The Enter
 * key in the box and the OK button both go through the same check. It closes with a true result
 * only on a match; a wrong entry shows a warning and lets the user try again.
 */
using System.Windows;
using System.Windows.Input;

namespace BrineZo.Ui.Views;

/// <summary>Confirms the password before a sensitive action.</summary>
public partial class PasswordConfirmDialog : Window
{
    private readonly string passwordHash;

    public PasswordConfirmDialog(string prompt, string passwordHash)
    {
        InitializeComponent();
        this.passwordHash = passwordHash;
        PromptText.Text = prompt;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the OK path, so there is exactly one place where the password is checked.
        if (e.Key == Key.Enter) Ok_Click(sender, e);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!Security.Verify(PasswordBox.Password, passwordHash))
        {
            MessageBox.Show("Incorrect password.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // The wrong entry is cleared and focus goes back so the user can retype at once.
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
