using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrineZo.Ui.Behaviors;

namespace BrineZo.Ui.Views;

/// <summary>From/to date picker for the Reports date-range cards. Enter moves
/// from field to field; Esc closes the dialog. Open click-to-type: tabbing a field
/// focuses its box but doesn't select the text, so a keyboard user would
/// have to press Delete / select-all first. We listen for
/// GotKeyboardFocus on the inner TextBox and select the whole
/// date — that way tab-focus behaves like click-focus and a single
/// keystroke replaces the existing value.</summary>
public partial class DateRangeDialog : Window
{
    public static readonly DependencyProperty FromDateProperty =
        DependencyProperty.Register(nameof(FromDate), typeof(DateTime?), typeof(DateRangeDialog));

    public static readonly DependencyProperty ToDateProperty =
        DependencyProperty.Register(nameof(ToDate), typeof(DateTime?), typeof(DateRangeDialog));

    /// <summary>
    /// Both dates are shown as given; allowAnyYear only lifts the fiscal-year bound, and it must be
    /// set before the dates are assigned so the bound is never applied to them.
    /// </summary>
    public DateRangeDialog(DateTime from, DateTime to, bool allowAnyYear = false)
    {
        InitializeComponent();

        // Optional: drop the fiscal-year bound and let the user type any date.
        if (allowAnyYear)
        {
            FyDate.SetEnforce(FromField, false);
            FyDate.SetEnforce(ToField, false);
        }

        FromDate = from;
        ToDate   = to;

        Loaded += OnLoaded;
    }

    public DateTime? FromDate
    {
        get => (DateTime?)GetValue(FromDateProperty);
        set => SetValue(FromDateProperty, value);
    }

    public DateTime? ToDate
    {
        get => (DateTime?)GetValue(ToDateProperty);
        set => SetValue(ToDateProperty, value);
    }

    /// <summary>
    /// Deferred to Loaded because the pickers' inner TextBoxes exist only once their templates are
    /// applied.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Auto-select existing date text when each picker's inner textbox
        // gains keyboard focus, and put the cursor in the FromField.
        SelectOnFocus(FromField);
        SelectOnFocus(ToField);

        var tb = FindTextBox(FromField);
        if (tb is not null) { tb.Focus(); tb.SelectAll(); }
        else FromField.Focus();
    }

    private static void SelectOnFocus(DatePicker picker)
    {
        // Forces the template so the inner TextBox can be found before the picker is first
        // rendered; without it FindTextBox returns null and no select-on-focus handler is
        // attached.
        picker.ApplyTemplate();
        var tb = FindTextBox(picker);
        if (tb is null) return;
        // SelectAll is queued at Input priority instead of run at once, so it runs after the focus
        // change has finished placing the caret and the selection is not lost.
        tb.GotKeyboardFocus += (_, _) =>
            tb.Dispatcher.BeginInvoke(tb.SelectAll, DispatcherPriority.Input);
    }

    /// <summary>Walks a visual subtree and returns the first TextBox it finds.</summary>
    private static TextBox? FindTextBox(DependencyObject root)
    {
        // Depth-first, so the first TextBox in child order wins; with none in the subtree the
        // result is null and callers fall back to focusing the picker itself.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb) return tb;
            var deeper = FindTextBox(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    /// <summary>Enter on the From date moves focus to the To date and selects
    /// its text — so both pickers are keyboard-filled in one pass (typing a
    /// digit then replaces the highlighted value). Much faster than clicking
    /// each box with the mouse.</summary>
    private void FromField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var tb = FindTextBox(ToField);
        if (tb is not null) { tb.Focus(); tb.SelectAll(); }
        else ToField.Focus();
        // Marked handled so Enter doesn't also reach the picker or trigger a default button.
        e.Handled = true;
    }

    /// <summary>Enter on the To date moves focus to Ok.</summary>
    private void ToField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OkButton.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Preview runs before any child sees the key, so Esc closes even while a date box or its
    /// calendar has focus.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Esc closes the dialog from anywhere.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A typed date the picker can't parse leaves the value null, so this catches both blank
        // and unreadable input.
        if (FromDate is null || ToDate is null)
        {
            MessageBox.Show("Please pick both From and To dates.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Equal dates pass, so a one-day range is allowed.
        if (ToDate < FromDate)
        {
            MessageBox.Show("'To' date cannot be before 'From' date.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the dialog; callers read FromDate and ToDate afterwards.
        DialogResult = true;
    }
}
