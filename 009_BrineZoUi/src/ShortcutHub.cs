using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui;

/// <summary>
/// The function keys of the main window, in the order the shortcut row shows them. The keys are
/// the ones MainViewModel gives its native rows (journal, Form J, Form I, sale bill, party
/// balances) plus back, search and the manual.
/// </summary>
public static class ShortcutHub
{
    public static IReadOnlyList<ShortcutItem> Items { get; } = new[]
    {
        new ShortcutItem("F1", "Manual"),
        new ShortcutItem("F3", "Journal"),
        new ShortcutItem("F4", "Form J"),
        new ShortcutItem("F5", "Form I (Dr.)"),
        new ShortcutItem("F9", "Party Balances"),
        new ShortcutItem("F11", "Form I (Cr.)"),
        new ShortcutItem("F12", "Sale Bill"),
        new ShortcutItem("Ctrl+F", "Search"),
        new ShortcutItem("Ctrl+1..9", "Favourites"),
        new ShortcutItem("Esc", "Back"),
    };
}
