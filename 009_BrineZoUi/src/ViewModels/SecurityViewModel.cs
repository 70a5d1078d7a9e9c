using System.Windows;
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Switches password protection on, off or around, per company.
///
/// The gate is per-company for a reason that is easy to miss: each company is its own database file, so a
/// password is a property of the books and not of the person. A shop's books are not their browsing, and a
/// login is not a shared device with "who is quick on the keyboard" walking out with the accounting.
/// </summary>
public partial class SecurityViewModel : ObservableObject
{
    private readonly MainViewModel mainVm;
    private string storedPasswordHash = "";
    private string storedAnswer1Hash  = "";
    private string storedAnswer2Hash  = "";
    private string storedQuestion1    = "";
    private string storedQuestion2    = "";

    /// <summary>
    /// Fields start blank and are filled by InitializeAsync from the company's settings.
    /// </summary>
    public SecurityViewModel(MainViewModel main)
    {
        mainVm     = main;
        username   = "";
        currentPassword = "";
        newPassword = "";
        confirmPassword = "";
        question1  = "";
        answer1    = "";
        question2  = "";
        answer2    = "";
    }

    // The fixed list a question is chosen from. Exposed off the security service, which already owns it, so
    // this screen and the startup screen offer the same ones and can never drift apart.
    public string[] SecurityQuestions => Security.SampleQuestions;

    public async Task InitializeAsync()
    {
        var s = await AppServices.Masters.GetSettingsAsync();
        // Protection counts as on only when the stored value is exactly "1". A missing setting
        // reads as off.
        WasProtected = s.GetValueOrDefault("security.enabled", "") == "1";
        Protect      = WasProtected;
        Username     = s.GetValueOrDefault("security.username", "");
        Question1    = s.GetValueOrDefault("security.question1", "");
        Question2    = s.GetValueOrDefault("security.question2", "");
        // Hashes are kept privately and never bound to the screen. They let blank fields mean
        // "keep what is stored".
        storedPasswordHash = s.GetValueOrDefault("security.password_hash", "");
        storedAnswer1Hash  = s.GetValueOrDefault("security.answer1_hash", "");
        storedAnswer2Hash  = s.GetValueOrDefault("security.answer2_hash", "");
        storedQuestion1    = Question1.Trim();
        storedQuestion2    = Question2.Trim();
    }

    [ObservableProperty] private bool   wasProtected;
    [ObservableProperty] private bool   protect;
    [ObservableProperty] private string username;
    [ObservableProperty] private string currentPassword;
    [ObservableProperty] private string newPassword;
    [ObservableProperty] private string confirmPassword;
    [ObservableProperty] private string question1;
    [ObservableProperty] private string answer1;
    [ObservableProperty] private string question2;
    [ObservableProperty] private string answer2;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Turning protection off, or changing anything, on door that is being protected needs the password
        // that opens it now.
        if (WasProtected && !Security.Verify(CurrentPassword, storedPasswordHash))
        {
            // This returns before anything is written, so a wrong current password changes no
            // setting.
            Warn("Current password is incorrect."); return;
        }

        try
        {
            var m = AppServices.Masters;
            if (Protect)
            {
                if (string.IsNullOrWhiteSpace(Username))        { Warn("Enter a username."); return; }

                // The password is changed only where a new one was typed. Switching protection ON for a firm's
                // first time requires one, so there is always a way in once the gate exists.
                bool settingPassword = !WasProtected || !string.IsNullOrEmpty(NewPassword);
                if (settingPassword)
                {
                    // This check only matters when a password is being set. On an already
                    // protected company, a blank new password means the stored one is kept.
                    if (string.IsNullOrEmpty(NewPassword))  { Warn("Enter a new password."); return; }
                    if (NewPassword != ConfirmPassword)     { Warn("Passwords do not match."); return; }
                }

                // A recovery question is required: leaving both unset would mean a forgotten password cannot be
                // recovered at all, which is worth saying rather than implying.
                // A stored answer belongs to the question it was filed with; a newly chosen question needs its own.
                string held1 = (Question1 ?? "").Trim() == storedQuestion1 ? storedAnswer1Hash : "";
                string held2 = (Question2 ?? "").Trim() == storedQuestion2 ? storedAnswer2Hash : "";
                if ((held1 == "" && storedAnswer1Hash != "" && !string.IsNullOrWhiteSpace(Question1) && string.IsNullOrWhiteSpace(Answer1))
                 || (held2 == "" && storedAnswer2Hash != "" && !string.IsNullOrWhiteSpace(Question2) && string.IsNullOrWhiteSpace(Answer2)))
                {
                    Warn("Enter an answer for each recovery question you changed."); return;
                }
                bool hasQuestion = QuestionSet(Question1, Answer1, held1)
                                || QuestionSet(Question2, Answer2, held2);
                if (!hasQuestion)
                {
                    Warn("Set at least one recovery question and its answer.\n\n" +
                         "Without it a forgotten password cannot be recovered on your own.");
                    return;
                }

                await m.SaveSettingAsync("security.enabled", "1");
                await m.SaveSettingAsync("security.username", Username.Trim());
                // When no new password was typed, the stored hash is left as it is.
                if (settingPassword)
                    await m.SaveSettingAsync("security.password_hash", Security.Hash(NewPassword));

                await SaveQuestionAsync("security.question1", "security.answer1_hash", Question1, Answer1);
                await SaveQuestionAsync("security.question2", "security.answer2_hash", Question2, Answer2);
                mainVm.StatusText = "Company security updated.";
            }
            else
            {
                // Switched off. The stored password is cleared; the username and the recovery questions are kept.
                await m.SaveSettingAsync("security.enabled", "0");
                // The username and the recovery questions are not cleared here. Switching
                // protection back on later can reuse the stored answers.
                await m.SaveSettingAsync("security.password_hash", "");
                mainVm.StatusText = "Password protection removed.";
            }

            // Carry this door's settings to the catalog copy of this company, so the opening screen is already
            // right next time and closing the app without opening the company behind the door does not lose it.
            var loc = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
            // When the catalog has no entry for this database path, nothing is propagated and the
            // save still stands.
            if (loc is not null) CompanyCatalog.PropagateSecurity(loc.Value.number, AppServices.DbPath);

            // Replace this edit screen with the books again: left up, the history entry above it would let the
            // back button reopen an edit screen someone has just left - one that still holds the typed password.
            mainVm.ShowDocuments();
        }
        catch (Exception ex) { Warn(ex.Message); }
    }

    // A question is stored with its answer hashed - the same rule the startup screen applies when it files one.
    // A blank answer on a question leaves any answer already stored for it alone.
    private static async Task SaveQuestionAsync(string qKey, string aKey, string question, string answer)
    {
        // A blank question skips both keys, so a question that was left unchosen neither erases
        // nor replaces what is stored.
        if (string.IsNullOrWhiteSpace(question)) return;
        await AppServices.Masters.SaveSettingAsync(qKey, question.Trim());
        if (!string.IsNullOrWhiteSpace(answer))
            await AppServices.Masters.SaveSettingAsync(aKey, Security.Hash(Security.NormalizeAnswer(answer)));
    }

    private static void Warn(string msg) =>
        MessageBox.Show(msg, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);

    [RelayCommand]
    private void Close() => mainVm.ShowDocuments();

    // A question counts as set when it is chosen and has an answer, typed now or already stored.
    internal static bool QuestionSet(string question, string answer, string storedHash)
        => !string.IsNullOrWhiteSpace(question)
           && (!string.IsNullOrWhiteSpace(answer) || !string.IsNullOrEmpty(storedHash));
}
