using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BrineZo.Licensing;

namespace BrineZo.Ui.Views;

/// <summary>
/// What you see when you open a company that has security set up. Either the person types the
/// username and password the administrator gave them, or - having forgotten it - they recover it
/// with the two memorable answers, which needs no internet and nobody to call.
///
/// When no username is saved, only the password is checked.
/// </summary>
public partial class CompanyLoginDialog : Window
{
    private readonly string username;
    private readonly string passwordHash;
    private readonly string question1, answer1Hash;
    private readonly string question2, answer2Hash;

    /// <summary>Set when the person recovers their password; the caller saves it.</summary>
    public string? RecoveredPasswordHash { get; private set; }

    /// <summary>True when entry was granted through the master reset.</summary>
    public bool MasterResetUsed { get; private set; }

    /// <summary>
    /// Keys missing from the security settings read as empty strings, which for the username means
    /// only the password is checked.
    /// </summary>
    public CompanyLoginDialog(string companyName, IReadOnlyDictionary<string, string> security)
    {
        InitializeComponent();
        CompanyHeader.Content = companyName;

        username = security.GetValueOrDefault("security.username", "");
        passwordHash = security.GetValueOrDefault("security.password_hash", "");
        question1 = security.GetValueOrDefault("security.question1", "");
        answer1Hash = security.GetValueOrDefault("security.answer1_hash", "");
        question2 = security.GetValueOrDefault("security.question2", "");
        answer2Hash = security.GetValueOrDefault("security.answer2_hash", "");

        // Focus starts in the username box even when no username is saved.
        Loaded += (_, _) => UsernameBox.Focus();
    }

    private void UsernameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        PasswordBox.Focus(); e.Handled = true;
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        // Enter in the password box runs the same check as the Login button.
        Login_Click(sender, e);
    }

    private void Login_Click(object sender, RoutedEventArgs e)
    {
        // A saved username must match (ignoring case); with none saved only the password counts.
        bool nameFits = string.IsNullOrEmpty(username) ||
                        string.Equals(UsernameBox.Text.Trim(), username,
                                      System.StringComparison.OrdinalIgnoreCase);

        // One message covers both a wrong name and a wrong password, so the reply does not tell
        // which one failed.
        if (!nameFits || !Security.Verify(PasswordBox.Password, passwordHash))
        {
            ShowError(LoginError, "Incorrect username or password.");
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // A question counts only when both its text and its answer hash are stored; a missing half
        // is treated as not set.
        bool has1 = !string.IsNullOrWhiteSpace(question1) && !string.IsNullOrEmpty(answer1Hash);
        bool has2 = !string.IsNullOrWhiteSpace(question2) && !string.IsNullOrEmpty(answer2Hash);

        if (!has1 && !has2)
        {
            MessageBox.Show(
                "No recovery questions were set for this company, so the password cannot be recovered here.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // With only the second question set, the first box stays visible but disabled, and its
        // answer is skipped in Reset_Click.
        Question1Label.Text = has1 ? question1 : "";
        Answer1Box.IsEnabled = has1;
        Question2Group.Visibility = has2 ? Visibility.Visible : Visibility.Collapsed;
        Question2Label.Text = has2 ? question2 : "";

        LoginPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        RecoveryPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // These repeat the checks in Forgot_Click, so the answers checked match the questions
        // shown.
        bool has1 = !string.IsNullOrWhiteSpace(question1) && !string.IsNullOrEmpty(answer1Hash);
        bool has2 = !string.IsNullOrWhiteSpace(question2) && !string.IsNullOrEmpty(answer2Hash);

        // Both must be right: a person who can answer the first but not the second almost
        // certainly does not know the other, and a "warning" that still lets them reset would
        // defend nothing.
        if (has1 && !Security.Verify(Security.NormalizeAnswer(Answer1Box.Text), answer1Hash))
        { ShowError(RecoveryError, "Answer 1 is incorrect."); return; }
        if (has2 && !Security.Verify(Security.NormalizeAnswer(Answer2Box.Text), answer2Hash))
        { ShowError(RecoveryError, "Answer 2 is incorrect."); return; }

        if (string.IsNullOrEmpty(NewPasswordBox.Password))
        { ShowError(RecoveryError, "Enter a new password."); return; }

        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        { ShowError(RecoveryError, "Passwords do not match."); return; }

        // Only the hash leaves the dialog; the caller saves it in place of the old password hash.
        RecoveredPasswordHash = Security.Hash(NewPasswordBox.Password);
        DialogResult = true;
    }

    // --- Master reset --------------------------------------------------------
    //
    // Hidden: double-click the company name on the login screen to show it.

    private void CompanyHeader_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only from the login panel; ignore double-clicks on the other forms.
        if (LoginPanel.Visibility != Visibility.Visible) return;
        ShowMasterResetPanel();
        e.Handled = true;
    }

    private void ShowMasterResetPanel()
    {
        // The machine code is read again each time the panel opens, and the code the user types is
        // checked against it.
        MachineCodeBox.Text = MasterReset.MachineCode();
        MasterError.Visibility = Visibility.Collapsed;
        ResetCodeBox.Clear();

        LoginPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Collapsed;
        MasterPanel.Visibility = Visibility.Visible;
        ResetCodeBox.Focus();
    }

    private void MasterBack_Click(object sender, RoutedEventArgs e)
    {
        MasterPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are ignored, because the code is still on screen to read out.
        try { Clipboard.SetText(MachineCodeBox.Text); } catch { }
    }

    private void ResetCodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        MasterUnlock_Click(sender, e);
    }

    private void MasterUnlock_Click(object sender, RoutedEventArgs e)
    {
        // The message says a code is valid only for this PC and only today, so an older code is
        // refused.
        if (!MasterReset.Verify(MachineCodeBox.Text, ResetCodeBox.Text))
        {
            ShowError(MasterError, "That reset code is not valid for this PC today. Read the Machine Code out again and ask for a fresh code.");
            return;
        }
        // This flag tells the caller that entry came through the master reset rather than a
        // password.
        MasterResetUsed = true;
        DialogResult = true;
    }

    private static void ShowError(System.Windows.Controls.TextBlock target, string message)
    {
        target.Text = message;
        target.Visibility = Visibility.Visible;
    }
}
