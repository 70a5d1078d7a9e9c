using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrineZo.Ui.Behaviors;

/// <summary>
/// Keeps dates inside the financial year the user is working in
/// (<see cref="AppServices.FyStart"/> … <see cref="AppServices.FyEnd"/>, set at sign-in).
///
///  1. <see cref="OnSelectedDateChanged"/> pulls a selected date that falls outside the F.Y. back to
///     the nearest F.Y. boundary, and warns the user when the change was their own.
///  2. <see cref="OnTextKeyDown"/> / <see cref="OnTextLostFocus"/> complete a typed day/month
///     (<c>24/04</c>, <c>2404</c>) to a full date within the financial year.
/// </summary>
public static class FyDate {
    /// <summary>
    /// Attached to a DatePicker; a true value installs the range check and touch tracking, while
    /// any change installs the text completion on load.
    /// </summary>
    public static readonly DependencyProperty EnforceProperty =
        DependencyProperty.RegisterAttached(
            "Enforce", typeof(bool), typeof(FyDate),
            new PropertyMetadata(false, OnEnforceChanged));

    /// <summary>
    /// Set on an enforcing picker the moment the user starts working with it (keyboard focus or a mouse
    /// press). A programmatic change — binding a record, <c>SelectedDate =</c> — never goes through
    /// those preview events, so only a deliberate edit arms the warning.
    /// </summary>
    public static readonly DependencyProperty TouchedProperty =
        DependencyProperty.RegisterAttached(
            "Touched", typeof(bool), typeof(FyDate),
            new PropertyMetadata(false));

    /// <summary>
    /// Reads the attached Enforce flag; false unless set.
    /// </summary>
    public static bool GetEnforce(DependencyObject o)
        => (bool)o.GetValue(EnforceProperty);

    public static void SetEnforce(DependencyObject o, bool v)
        => o.SetValue(EnforceProperty, v);

    /// <summary>
    /// True once the user has focused or pressed on the picker; it stays set for the picker's
    /// lifetime.
    /// </summary>
    public static bool GetTouched(DependencyObject o)
        => (bool)o.GetValue(TouchedProperty);

    public static void SetTouched(DependencyObject o, bool v)
        => o.SetValue(TouchedProperty, v);

    /// <summary>Guards against re-entry while the corrected date is written back.</summary>
    private static bool suppress;

    private static void OnEnforceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not DatePicker dp) return;

        // Loaded is hooked whether or not the picker enforces, so the text completion hook is
        // always installed; the range check and the touch tracking only while enforcing.
        dp.Loaded -= OnLoaded;
        // Every handler is removed before any is added, so toggling Enforce repeatedly never
        // stacks duplicate subscriptions.
        dp.SelectedDateChanged -= OnSelectedDateChanged;
        dp.PreviewGotKeyboardFocus -= OnTouched;
        dp.PreviewMouseDown -= OnTouched;

        dp.Loaded += OnLoaded;
        // Only a true value re-adds the range handlers, so switching Enforce off leaves just the
        // Loaded hook.
        if (e.NewValue is true) {
            dp.SelectedDateChanged += OnSelectedDateChanged;
            // Taken BEFORE the value moves — PreviewGotKeyboardFocus fires while focus is still elsewhere.
            dp.PreviewGotKeyboardFocus += OnTouched;
            dp.PreviewMouseDown        += OnTouched;
        }
    }

    /// <summary>
    /// Marks the picker as handled by the user, so a later out-of-range correction shows its
    /// warning.
    /// </summary>
    private static void OnTouched(object sender, RoutedEventArgs e) {
        if (sender is DatePicker dp) SetTouched(dp, true);
    }

    // The template parts are only resolved after a template is applied — FindName on an unapplied
    // template returns null, so the text box is hooked once the picker has loaded.
    private static void OnLoaded(object sender, RoutedEventArgs e) {
        var dp = (DatePicker)sender;
        HookTextBox(dp);
        if (!GetEnforce(dp)) return;
        // An unset F.Y. start means there is no financial year to limit the calendar to, so the
        // display range is left open.
        if (AppServices.FyStart == default) return;
        // The calendar only offers days of the F.Y.; typed text can still go beyond it, which
        // OnSelectedDateChanged catches.
        dp.DisplayDateStart = AppServices.FyStart.ToDateTime(TimeOnly.MinValue);
        dp.DisplayDateEnd   = AppServices.FyEnd.ToDateTime(TimeOnly.MinValue);
    }

    private static void HookTextBox(DatePicker dp) {
        dp.ApplyTemplate();
        // Without a text box part in the template there is nothing to complete, so the picker is
        // left unhooked.
        if (dp.Template?.FindName("PART_TextBox", dp) is not TextBox tb) return;

        // Removed before being added, because Loaded can fire more than once for the same picker
        // and would otherwise stack handlers.
        tb.PreviewKeyDown          -= OnTextKeyDown;
        tb.PreviewLostKeyboardFocus -= OnTextLostFocus;
        tb.PreviewKeyDown          += OnTextKeyDown;
        tb.PreviewLostKeyboardFocus += OnTextLostFocus;
    }

    /// <summary>Completes the typed text when the user presses Enter or Tab.</summary>
    private static void OnTextKeyDown(object sender, KeyEventArgs e) {
        // Runs in the preview phase, before the picker parses the text on Enter, so it parses the
        // completed date.
        if (e.Key == Key.Enter || e.Key == Key.Tab) CompleteYear(sender as TextBox);
    }

    /// <summary>Completes the typed text when the text box loses keyboard focus.</summary>
    private static void OnTextLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        => CompleteYear(sender as TextBox);

    private static void CompleteYear(TextBox? tb) {
        // Without an F.Y. no year can be chosen, so the typed text is kept unchanged.
        if (tb is null || AppServices.FyStart == default) return;
        if (!TryCompleteYear(tb.Text, AppServices.FyStart, AppServices.FyEnd, out var completed)) return;

        // Only a successful completion replaces the text; the caret goes to the end so typing
        // continues after it.
        tb.Text = completed;
        tb.CaretIndex = completed.Length;
    }

    /// <summary>
    /// Completes a typed day/month to a full <c>dd-MM-yyyy</c> date.
    /// <para>
    /// Accepted forms: two numbers of up to two digits each separated by <c>/</c>, <c>-</c>, <c>.</c>
    /// or a space (<c>24/04</c>), or four digits read as day then month (<c>2404</c>).</para>
    /// <para>
    /// The year is the first of the F.Y.'s two calendar years that places the date inside the
    /// financial year; failing that, the F.Y.'s first year, provided the day exists in that month.</para>
    /// <para>
    /// Anything else is left exactly as it was.</para>
    /// </summary>
    internal static bool TryCompleteYear(string? raw, DateOnly fyStart, DateOnly fyEnd, out string completed) {
        // Callers must ignore this value whenever the method returns false.
        completed = "";
        string text = (raw ?? "").Trim();
        if (text.Length == 0) return false;

        int day, month;
        var parts = text.Split(new[] { '/', '-', '.', ' ' },
                               StringSplitOptions.RemoveEmptyEntries);

        // Each part may have at most two digits, so "2024/04" and "1/2/3" fall through and are
        // left untouched.
        if (parts.Length == 2 && parts[0].Length <= 2 && parts[1].Length <= 2
            && int.TryParse(parts[0], out day) && int.TryParse(parts[1], out month)) {
            // day/month
        } else if (parts.Length == 1 && parts[0].Length == 4 && int.TryParse(parts[0], out _)) {
            // ddmm — the day and month are read off the four digits.
            day   = int.Parse(parts[0][..2]);
            // Four digits always split as dd then mm: "2404" gives day 24, month 4.
            month = int.Parse(parts[0][2..]);
        } else {
            return false;
        }

        // Day has no upper check here; each candidate year is checked against the days in that
        // month.
        if (month < 1 || month > 12 || day < 1) return false;

        // The F.Y. being worked: the calendar years of its start and its end.
        var years = new[] { fyStart.Year, fyEnd.Year };

        // The first calendar year that puts the date inside the F.Y. wins.
        foreach (int year in years) {
            // Skips a year where the day does not exist, e.g. 29/02 in a non-leap year.
            if (day > DateTime.DaysInMonth(year, month)) continue;
            var date = new DateOnly(year, month, day);
            // For an F.Y. 01-04-2024 … 31-03-2025, "24/04" fits 2024 and "15/01" fits 2025.
            if (date < fyStart || date > fyEnd) continue;
            completed = date.ToString("dd-MM-yyyy");
            return true;
        }

        // Otherwise the F.Y.'s first calendar year, if the day exists in that month.
        int firstYear = fyStart.Year;
        // The fallback gives a date outside the F.Y. (e.g. one cut short by the licence), which
        // OnSelectedDateChanged then pulls back with a warning.
        if (day > DateTime.DaysInMonth(firstYear, month)) return false;
        completed = new DateOnly(firstYear, month, day).ToString("dd-MM-yyyy");
        return true;
    }

    private static void OnSelectedDateChanged(object sender, SelectionChangedEventArgs e) {
        // Stops the write-back below from handling its own change again.
        if (suppress || sender is not DatePicker dp) return;
        if (AppServices.FyStart == default) return;              // no F.Y. context (design-time, tests)
        if (dp.SelectedDate is not { } raw) return;
        var picked = DateOnly.FromDateTime(raw);
        if (picked >= AppServices.FyStart && picked <= AppServices.FyEnd) return;   // inside the F.Y.

        // A focus or mouse check catches the edits that happen before Touched has been set.
        bool deliberate = GetTouched(dp)
                       || dp.IsKeyboardFocusWithin
                       || dp.IsMouseCaptureWithin
                       || dp.IsMouseOver;

        // Clamp to the nearest in-range boundary (the F.Y. start or end).
        var corrected = picked < AppServices.FyStart ? AppServices.FyStart : AppServices.FyEnd;
        // Set before writing, because assigning SelectedDate raises SelectedDateChanged
        // synchronously.
        suppress = true;
        dp.SelectedDate = corrected.ToDateTime(TimeOnly.MinValue);

        // Push the corrected value back into the source property immediately, so the bound
        // property never keeps the out-of-range date until focus happens to move.
        dp.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
        // Cleared only after the source update, so the update's echo is also ignored.
        suppress = false;

        if (!deliberate) return;   // a programmatic/seed change — corrected quietly

        // A date beyond the last licensed day, as opposed to outside the F.Y.: the message has
        // to say why.
        bool beyondLicence = picked > AppServices.FyEnd && AppServices.PeriodCutByLicence;
        // The licence message is shown only for dates after the end and only while the licence
        // shortens the period; earlier dates always get the F.Y. message.
        MessageBox.Show(
            beyondLicence
                ? $"{picked:dd-MM-yyyy} is beyond what this licence allows.\n\n" +
                  $"Until it is renewed, {AppServices.FyEnd:dd-MM-yyyy} is the last date of F.Y. {AppServices.FyLabel} " +
                  $"- for entries and for reports.\n\n" +
                  $"Renew the licence to work through to {AppServices.FyTrueEnd:dd-MM-yyyy}.\n\n" +
                  "Please enter the date again."
                : $"{picked:dd-MM-yyyy} is outside the financial year.\n\n" +
                  $"Only dates within {AppServices.FyPeriodText}  (F.Y. {AppServices.FyLabel}) are allowed.\n\n" +
                  "Please enter the date again.",
            beyondLicence ? "Licence Expired" : "Wrong Financial Year",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // Called after the modal dialog closes, so the refocus is not lost to the dialog.
        AskAgain(dp);
    }

    /// <summary>Puts the caret back into the picker's text, selected, so the user can type the date again.</summary>
    private static void AskAgain(DatePicker dp) {
        // Showing a MessageBox steals the keyboard from the picker; focus is moved back afterwards.
        dp.Dispatcher.BeginInvoke(() => {
            // Clearing focus first makes the later Focus call take effect even when WPF still
            // thinks the picker has focus.
            Keyboard.ClearFocus();
            if (dp.Template?.FindName("PART_TextBox", dp) is TextBox tb) {
                tb.Focus();
                Keyboard.Focus(tb);
                tb.SelectAll();
            } else {
                dp.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
