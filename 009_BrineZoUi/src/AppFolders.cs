using System;
using System.Collections.Generic;

namespace BrineZo.Ui;

/// <summary>
/// One per-installation output folder the user can relocate.
///
/// Today:
///   • Export   – bills, report PDFs / Excel, GSTR / e-waybill / e-invoice files.
///   • Import   – bank statements, purchase invoices, GSTR-2B downloads.
///
/// <see cref="BackupPaths"/> is purposely NOT included: each company gets its
/// own <c>backup</c> sub-folder under its own workspace so two companies'
/// archives cannot collide and a transfer ships a self-contained backup with the data.
/// </summary>
public sealed record AppFolderKind(
    string SettingKey,
    string Name,
    string What,
    Func<string> Default,
    Func<string> Current);

/// <summary>
/// Registry of the relocatable folders. Default and Current are delegates, so each read re-resolves
/// against whichever database is open at that moment; Current also creates the folder as a side
/// effect of resolving it. Backups stay out because their location is per company.
/// </summary>
public static class AppFolders
{
    /// <summary>Order is the order the Import &amp; Export form lists them.</summary>
    public static IReadOnlyList<AppFolderKind> All { get; } = new[]
    {
        new AppFolderKind(
            SettingKey: "export.path",
            Name: "Export folder",
            What: "Bills, report PDFs and Excel files, and the GST / e-Way / e-Invoice " +
                  "files are written here.",
            Default: () => ExportPaths.Default,
            Current: () => ExportPaths.Dir()),
        new AppFolderKind(
            SettingKey: "import.path",
            Name: "Import folder",
            What: "Bank statements, purchase invoices and GSTR-2B downloads are looked for " +
                  "here. Manditally never writes to it.",
            Default: () => ImportPaths.Default,
            Current: () => ImportPaths.Dir()),
    };
}
