/*
 * Gates a company delete behind up to two credential checks, and sets DialogResult to true only
 * when every check passes. The constructor reads the company's security settings to decide whether
 * the company's own credentials are asked for, and hides that group when they are not. Delete, or
 * Enter in the authorisation password box, runs the checks in order and shows the first failure
 * inline, so the dialog stays open for another try.
 */
using System.Windows;
using System.Windows.Input;
using BrineZo.Licensing;

namespace BrineZo.Ui.Views;

/// <summary>
/// Confirmation gate for deleting a company. Shows the company name, number
/// and folder; when the company is password-protected its own username and
/// password must be re-entered, and a fixed delete-authorisation username
/// and password is always required to prevent an accidental delete.
/// </summary>
public partial class DeleteCompanyDialog : Window
{
    /// <summary>
    /// Fixed authorisation pair checked by Delete_Click: the username is matched ignoring case and
    /// trimmed, the password exactly.
    /// </summary>
    private const string AuthUser = "Company";
    private const string AuthPass = "Delete";

    private readonly string username;
    private readonly string passwordHash;
    private readonly bool companyProtected;

    public DeleteCompanyDialog(CompanyEntry entry, IReadOnlyDictionary<string, string> security)
    {
        InitializeComponent();
        TargetText.Text = entry.Name + "   (" + entry.Number + ")";
        FolderText.Text = CompanyCatalog.FolderOf(entry.Number);

        username = security.GetValueOrDefault("security.username") ?? "";
        passwordHash = security.GetValueOrDefault("security.password_hash") ?? "";
        // Protection needs both the enabled flag set to "1" and a stored hash; an enabled flag
        // with an empty hash leaves the company unprotected.
        companyProtected = security.GetValueOrDefault("security.enabled") == "1"
                           && passwordHash.Length > 0;
        if (!companyProtected)
        {
            CompanyCredGroup.Visibility = Visibility.Collapsed;
            NoPasswordNote.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) =>
        {
            if (companyProtected) CompanyUserBox.Focus();
            else AuthUserBox.Focus();
        };
    }

    private void AuthPassBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Reuses the click handler so Enter and the button run the same checks.
        Delete_Click(sender, e);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // && binds tighter than ||, so an empty stored username skips the username match while the
        // password is still verified against the hash.
        if (companyProtected
            && (!string.IsNullOrEmpty(username) && !string.Equals(CompanyUserBox.Text.Trim(), username, StringComparison.OrdinalIgnoreCase)
                || !Security.Verify(CompanyPassBox.Password, passwordHash)))
        {
            Fail("The company username or password is incorrect.");
            return;
        }
        if (!string.Equals(AuthUserBox.Text.Trim(), AuthUser, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(AuthPassBox.Password, AuthPass, StringComparison.Ordinal))
        {
            Fail("The delete authorisation username or password is incorrect.");
            return;
        }
        DialogResult = true;
    }

    private void Fail(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
