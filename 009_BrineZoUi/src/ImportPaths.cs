using System;
using System.IO;

namespace BrineZo.Ui;

/// <summary>
/// Where import sources (bank statements, purchase invoices, GSTR-2B downloads) are looked for
/// by default: an <c>import</c> sub-folder of the open database's folder.
///
/// A configured Import path (<c>import.path</c>) overrides it, and <see cref="Dir"/> resolves it
/// with the usual safety net.
/// </summary>
public static class ImportPaths
{
    /// <summary>
    /// Same layout as export: with DbPath C:\Co1\Data\brinezo.db the default is
    /// C:\Co1\Data\import.
    /// </summary>
    public const string FolderName = "import";                 // sub-folder name for imports from outside

    /// <summary><c>import</c> sub-folder of the database folder (install folder when no database is open).</summary>
    public static string Default
        => Path.GetDirectoryName(AppServices.DbPath) is { Length: > 0 } dataDir
            ? Path.Combine(dataDir, FolderName)        // DbPath is ...\Data\brinezo.db
            : AppContext.BaseDirectory;

    /// <summary>Imports folder: the configured setting, or the default.</summary>
    public static string Root
        => !string.IsNullOrWhiteSpace(AppServices.ImportPath)
            ? AppServices.ImportPath!.Trim()
            : Default;

    /// <summary>Resolves (and creates) <see cref="Root"/> plus an optional subfolder; falls back as described above.</summary>
    public static string Dir(string? subFolder = null)
        => ExportPaths.FirstUsable(new[] { Root, Default, AppContext.BaseDirectory }, subFolder);
}
