using System;
using System.IO;

namespace BrineZo.Ui;

/// <summary>
/// Where backups go by default: the per-company workspace <c>{company}\backup</c>, i.e. a
/// <c>backup</c> folder beside the database folder.
///
/// Older settings may still hold the <c>{company}\{year}\backup</c> shape; <see cref="IsToken"/>
/// recognises both.
/// </summary>
public static class BackupPaths
{
    /// <summary>Sub-folder of the company workspace that receives backups.</summary>
    public const string FolderName = "backup";

    /// <summary>Default backup folder token, stored verbatim in the <c>backup.path</c> setting.</summary>
    public const string Token = @"{company}\backup";

    /// <summary>The pre-<c>{company}\backup</c> token, still recognised for old settings.</summary>
    public const string LegacyToken = @"{company}\{year}\backup";

    /// <summary><see langword="true"/> for the company-folder token (with or without the legacy year level).</summary>
    public static bool IsToken(string? path)
        => string.Equals(path?.Trim(), Token,       StringComparison.OrdinalIgnoreCase)
        || string.Equals(path?.Trim(), LegacyToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backup folder for a company (null/blank number ⇒ the currently open archive): the
    /// <c>backup</c> sub-folder of the company folder, or of the parent of the open database's
    /// folder.  Returns "" when that cannot be worked out.
    /// </summary>
    public static string For(string? companyNumber)
    {
        // CompanyCatalog.FolderOf or a malformed DbPath can throw; every failure yields "" so
        // callers must treat "" as unknown, not as a folder.
        try
        {
            // A company number always wins over the open database.
            if (!string.IsNullOrEmpty(companyNumber))
                return Path.Combine(CompanyCatalog.FolderOf(companyNumber), FolderName);

            // Example: DbPath C:\Co1\Data\brinezo.db gives Data folder C:\Co1\Data, parent
            // C:\Co1, result C:\Co1\backup.
            var dataFolder = Path.GetDirectoryName(AppServices.DbPath);       // ...\Data
            var parent     = !string.IsNullOrEmpty(dataFolder) ? Path.GetDirectoryName(dataFolder) : null;
            // A database at a drive root has no parent folder, giving "".
            return parent is { Length: > 0 } ? Path.Combine(parent, FolderName) : "";
        }
        catch { return ""; }
    }

    /// <summary><see cref="For"/> for the currently open archive – the live default when the user clears the path.</summary>
    public static string Current => For(null);
}
