using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace BrineZo.Ui;

/// <summary>
/// Where print exports (and report Excel files) land.
///
/// Default: an <c>export</c> sub-folder of the open database's folder.  A configured Export path
/// (<c>export.path</c>) overrides it; when that is blank the default is used.
///
/// Neither location is ever guaranteed writable, so <see cref="Dir"/> falls back in stages
/// rather than letting a print fail with UnauthorizedAccessException at the critical last step.
/// </summary>
public static class ExportPaths
{
    public const string FolderName = "export";                 // now a sub-folder of the company archive

    /// <summary>
    /// First of <paramref name="candidates"/> that can be created, with
    /// <paramref name="subFolder"/> appended (skipped when null/empty); the app folder itself is
    /// the last resort.  Any failure to create a candidate moves on to the next one.
    /// </summary>
    internal static string FirstUsable(IEnumerable<string?> candidates, string? subFolder)
    {
        // Distinct drops repeats, so when the setting is blank and Root equals Default the same
        // folder is not tried twice.
        foreach (var c in candidates.Distinct())
        {
            // Callers pass non-null candidates only; the null-forgiving operator relies on that
            // rule.
            var dest = string.IsNullOrEmpty(subFolder) ? c! : Path.Combine(c!, subFolder);
            // CreateDirectory succeeds on an existing folder, so this doubles as the check that
            // the path can be made; a path that is illegal, denied or on a missing drive throws
            // and moves on.
            try { Directory.CreateDirectory(dest); return dest; }
            catch { /* try the next one */ }
        }
        // Returned without any test, so a caller can still hit a write failure if the install
        // folder is read-only too.
        return AppContext.BaseDirectory;
    }

    /// <summary><c>export</c> sub-folder of the database folder (install folder's <c>prints</c> when no database is open).</summary>
    public static string Default
        => Path.GetDirectoryName(AppServices.DbPath) is { Length: > 0 } dataDir
            ? Path.Combine(dataDir, FolderName)        // DbPath is ...\Data\brinezo.db
            : LastResort;                              // no database open yet

    /// <summary>
    /// Differs from ImportPaths, whose fallback is the install folder itself rather than a prints
    /// sub-folder.
    /// </summary>
    private static string LastResort
        => Path.Combine(AppContext.BaseDirectory, "prints");

    /// <summary>Exports folder: the configured setting, or the default.</summary>
    public static string Root
        => !string.IsNullOrWhiteSpace(AppServices.ExportPath)
            ? AppServices.ExportPath!.Trim()
            : Default;

    /// <summary>Resolves (and creates) <see cref="Root"/> plus an optional subfolder; falls back as described above.</summary>
    public static string Dir(string? subFolder = null)
        => FirstUsable(new[] { Root, Default, LastResort }, subFolder);

    /// <summary>
    /// Creates the folder but not the file; the name is not checked for invalid characters.
    /// </summary>
    public static string File(string fileName, string? subFolder = null)
        => Path.Combine(Dir(subFolder), fileName);
}
