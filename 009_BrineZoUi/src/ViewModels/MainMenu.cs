using BrineZo.Domain.Entities;
using BrineZo.Licensing;

namespace BrineZo.Ui.ViewModels;

/// <summary>Menu navigation entry. Locked when the edition doesn't include it.</summary>
public record NavEntry(string Code, string Name, string Module)
{
    /// <summary>
    /// Evaluated on every read, so the lock follows the edition allowed at that moment.
    /// </summary>
    public bool Locked => !Editions.Allowed(Code);
}

/// <summary>Report for menu: Key identifies the report, Name is display.</summary>
public record ReportNav(string Key, string Name)
{
    /// <summary>
    /// Reports are locked by their Key, not by the display Name.
    /// </summary>
    public bool Locked => !Editions.Allowed(Key);
}

/// <summary>Related reports grouped under a category.</summary>
public record ReportGroup(string Name, IReadOnlyList<ReportNav> Reports);

/// <summary>Function-key shortcut: key name and display text.</summary>
public record ShortcutItem(string Key, string Action);

/// <summary>
/// Menu entry for switching between financial-year databases.
/// </summary>
public record FyMenuItem(int StartYear, string Label, string DbPath, bool IsCurrent);
