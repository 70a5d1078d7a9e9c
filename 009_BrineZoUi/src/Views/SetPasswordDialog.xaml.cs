/*
 * A login dialog prefilled from the caller's values. Both password boxes get the current password,
 * so OK passes when the password is left unchanged. After DialogResult is true, the caller reads
 * the properties.
 */
using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>Sets the company login: username, password and two recovery questions.</summary>
public partial class SetPasswordDialog : Window
{
    public SetPasswordDialog(string username, string password, string question1, string answer1,
        string question2, string answer2)
    {
        InitializeComponent();
        Question1Box.ItemsSource = Security.SampleQuestions;
        Question2Box.ItemsSource = Security.SampleQuestions;
        UsernameBox.Text = username;
        PasswordBox.Password = password;
        ConfirmBox.Password = password;
        Question1Box.Text = question1;
        Answer1Box.Text = answer1;
        Question2Box.Text = question2;
        Answer2Box.Text = answer2;
        Loaded += (_, _) => UsernameBox.Focus();
    }

    public string Username => UsernameBox.Text.Trim();
    /// <summary>
    /// Unlike the other fields, the password is not trimmed, so leading and trailing spaces stay
    /// part of it.
    /// </summary>
    public string Password => PasswordBox.Password;
    public string Question1 => Question1Box.Text.Trim();
    public string Answer1 => Answer1Box.Text.Trim();
    public string Question2 => Question2Box.Text.Trim();
    public string Answer2 => Answer2Box.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order and only the first failure is shown. The questions and answers
        // may be left empty.
        string? error = Username.Length == 0 ? "Enter a username."
            : Password.Length == 0 ? "Enter a password."
            : Password != ConfirmBox.Password ? "Passwords do not match."
            : null;
        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }
}
