using System.Windows;
using BrineZo.Ui.Views;

namespace BrineZo.Ui;

/// <summary>
/// Same call shape as System.Windows.MessageBox, different window underneath. Dialogs shown
/// through this name get the app's styled dialog instead of the system one.
/// </summary>
public static class MessageBox
{
    /// <summary>Styled replacement for <c>MessageBox.Show(owner, message)</c>.</summary>
    public static MessageBoxResult Show(Window owner, string message) =>
        Show(owner, message, Title(MessageBoxButton.OK), MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Styled replacement for <c>MessageBox.Show(owner, message, title, buttons, icon)</c>.</summary>
    public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons, MessageBoxImage icon) =>
        MessageDialog.Prompt(owner, message, title, buttons, KindFor(icon), MessageBoxResult.None);

    /// <summary>Styled replacement for the owner-less <c>MessageBox.Show(message, title, buttons, icon)</c>.</summary>
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon) =>
        Show(message, title, buttons, icon, MessageBoxResult.None);

    /// <summary>
    /// Owner-less form with a default result. The dialog centres over the active window, as
    /// <see cref="MessageDialog.Prompt"/> finds it.
    /// </summary>
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult) =>
        MessageDialog.Prompt(null, message, title, buttons, KindFor(icon), defaultResult);

    /// <summary>
    /// Unlisted images, including None and aliases that share a value such as Hand or Stop, map by
    /// their numeric value. Anything left over becomes Success and shows a check mark.
    /// </summary>
    private static MessageDialog.Kind KindFor(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error => MessageDialog.Kind.Error,
        MessageBoxImage.Warning => MessageDialog.Kind.Warning,
        MessageBoxImage.Question => MessageDialog.Kind.Question,
        MessageBoxImage.Information => MessageDialog.Kind.Info,
        _ => MessageDialog.Kind.Success
    };

    // A caller that asks for a confirmation without supplying a title still gets something
    // meaningful instead of the app name again.
    private static string Title(MessageBoxButton buttons) => buttons == MessageBoxButton.OK ? "BrineZo" : "Confirm";

    /// <summary>
    /// Single-button variant with an explicit kind, for where there is nobody to attach a
    /// dialog to or no owner in scope.
    /// </summary>
    public static void Show(string message, string title, MessageDialog.Kind kind = MessageDialog.Kind.Success) =>
        MessageDialog.Show(title, message, kind);
}
