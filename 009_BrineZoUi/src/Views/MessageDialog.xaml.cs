using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Views;

/// <summary>
/// Replacement for MessageBox in the app's look: a tint across the top edge and a glyph badge,
/// amber for warnings and red for errors. Callers keep the shape they already use
/// (<c>MessageBox.Show(this, text)</c>, <c>result == MessageBoxResult.Yes</c>); the MessageBox
/// alias redirects them here, so no call site needed to change.
/// </summary>
public partial class MessageDialog : Window
{
    public enum Kind { Success, Info, Question, Warning, Error }

    private MessageBoxResult result;
    private MessageBoxResult escapeResult;

    private MessageDialog(string title, string message, Kind kind, MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;

        // The badge carries the same information as the icon in the old MessageBox, in the
        // proportions the rest of the app uses: a character in a small rounded square, nothing
        // decorative, nothing animated.
        Glyph.Text = kind switch
        {
            Kind.Error => "✕",
            Kind.Warning => "!",
            Kind.Question => "?",
            Kind.Info => "i",
            _ => "✓"
        };

        // Success, Info and Question keep the blue tint and badge set in the XAML.
        if (kind == Kind.Warning)
        {
            Tint.Background = Brush("#F59E0B");
            Badge.Background = Brush("#D97706");
        }
        else if (kind == Kind.Error)
        {
            Tint.Background = Brush("#EF4444");
            Badge.Background = Brush("#DC2626");
        }

        BuildButtons(buttons, defaultResult);
    }

    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    private void BuildButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        var set = buttons switch
        {
            MessageBoxButton.OK => new[] { (MessageBoxResult.OK, "OK") },
            MessageBoxButton.OKCancel => new[] { (MessageBoxResult.Cancel, "Cancel"), (MessageBoxResult.OK, "OK") },
            MessageBoxButton.YesNo => new[] { (MessageBoxResult.No, "No"), (MessageBoxResult.Yes, "Yes") },
            MessageBoxButton.YesNoCancel => new[] { (MessageBoxResult.Cancel, "Cancel"), (MessageBoxResult.No, "No"), (MessageBoxResult.Yes, "Yes") },
            _ => new[] { (MessageBoxResult.OK, "OK") },
        };

        // Escape and the title-bar close both mean "back out", which is Cancel or No.
        escapeResult = set.Any(s => s.Item1 == MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : set.Any(s => s.Item1 == MessageBoxResult.No) ? MessageBoxResult.No
            : MessageBoxResult.OK;

        // The last--rightmost--button is the affirmative one everywhere Yes/No exist, and OK
        // elsewhere: "do the thing" goes where the thumb lands.
        var affirmative = set[^1].Item1;
        // If the caller names no default, focus goes to the affirmative button. If it names a
        // result the button set lacks, no button matches and the Loaded handler falls back to the
        // rightmost button.
        var focusButton = defaultResult == MessageBoxResult.None ? affirmative : defaultResult;

        Button? toFocus = null;

        foreach (var (value, label) in set)
        {
            var primary = value == affirmative;
            var button = new Button
            {
                Content = label,
                MinWidth = set.Length == 1 ? 140 : 96,
                Margin = new Thickness(0, 0, 8, 0),
                Style = (Style)FindResource(primary ? "PrimaryButton" : "SecondaryButton"),
                Tag = value
            };

            button.Click += (s, _) =>
            {
                // The Tag carries the result, so Enter (which raises Click on the focused button)
                // and a mouse click go through the same path.
                result = (MessageBoxResult)((Button)s).Tag!;
                // Setting DialogResult closes the window and ends ShowDialog. The value itself is
                // never read; callers read result.
                DialogResult = true;
            };
            Buttons.Children.Add(button);

            if (value == focusButton)
                toFocus = button;
        }

        // Same right edge as the end of the card, so the button row lines up with the content
        // above it rather than stopping short of it.
        if (Buttons.Children.Count > 0 && Buttons.Children[^1] is Button last)
            last.Margin = new Thickness(0);

        // Start from the back-out value so a dialog closed without a button click (for example
        // through Alt+F4) still returns Cancel, No or OK rather than None.
        result = escapeResult;

        Loaded += (_, _) => (toFocus ?? Buttons.Children[^1] as Button)?.Focus();
    }

    // Enter takes the focused button, Escape takes the cancel-shaped one.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            result = escapeResult;
            DialogResult = true;
            // Handled stops Escape from reaching the focused button or any other handler after the
            // dialog has closed.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // If focus is on something other than a button, Enter acts as the rightmost,
            // affirmative button.
            var button = Keyboard.FocusedElement as Button ?? Buttons.Children[^1] as Button;
            if (button != null)
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is guarded. With WindowStyle None,
        // this is the only way to move the dialog.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// The parameter order is title, message here but message, title in Prompt; the swap is
    /// deliberate.
    /// </summary>
    public static void Show(string title, string message, Kind kind = Kind.Success) =>
        Prompt(null, message, title, MessageBoxButton.OK, kind, MessageBoxResult.None);

    public static MessageBoxResult Prompt(Window? owner, string message, string title, MessageBoxButton buttons, Kind kind, MessageBoxResult defaultResult)
    {
        var dialog = new MessageDialog(title, message, kind, buttons, defaultResult);

        // Centre over the caller's window the way MessageBox does. If that window has not been
        // shown yet--a failure while the app is still booting--the owner is left unset and the
        // dialog centres on the screen instead of failing with "window not loaded".
        var anchor = owner ?? (Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w != dialog)
            ?? Application.Current?.MainWindow);

        // Only a loaded owner is attached. An owner that has not been shown would make ShowDialog
        // throw, and the dialog must never own itself.
        if (anchor != null && anchor.IsLoaded && anchor != dialog)
            dialog.Owner = anchor;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.ShowDialog();
        return dialog.result;
    }
}
