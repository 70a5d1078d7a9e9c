/*
 * Holds outgoing mail server settings and saves them as indented JSON in a per-user local
 * application-data folder. Load returns defaults when the file is missing, unreadable or invalid.
 * Save overwrites the whole file. SetPassword encrypts the password with Windows DPAPI for the
 * current user and keeps the Base64 result in PasswordEnc, and GetPassword reverses that.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineZo.Ui;

public sealed class SmtpConfig
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public string Security { get; set; } = "STARTTLS";
    public string User { get; set; } = "";
    public string FromEmail { get; set; } = "";
    public string FromName { get; set; } = "";
    public string PasswordEnc { get; set; } = "";

    /// <summary>
    /// IsConfigured is derived from Host and FromEmail, so JsonIgnore keeps it out of the file.
    /// Values that hold only whitespace count as unset.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConfigured => Host.Trim().Length > 0 && FromEmail.Trim().Length > 0;

    private static string FilePath
    {
        get
        {
            // The folder is created on every access, so Save can write without a separate setup
            // step.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorridex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "smtp.json");
        }
    }

    public static SmtpConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SmtpConfig>(File.ReadAllText(FilePath)) ?? new SmtpConfig();
        }
        catch { }
        return new SmtpConfig();
    }

    public void Save()
        => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Password stored with DPAPI (current Windows user) and Base64.</summary>
    public string GetPassword()
    {
        if (string.IsNullOrEmpty(PasswordEnc)) return "";
        // Base64 that can't be decoded, or data that DPAPI can't decrypt for the current Windows
        // user, yields an empty string instead of an exception.
        try
        {
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(PasswordEnc), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch { return ""; }
    }

    /// <summary>
    /// A null or empty password clears PasswordEnc instead of encrypting an empty string.
    /// </summary>
    public void SetPassword(string? password)
        => PasswordEnc = string.IsNullOrEmpty(password) ? "" : Convert.ToBase64String(
             ProtectedData.Protect(Encoding.UTF8.GetBytes(password!), null, DataProtectionScope.CurrentUser));
}
