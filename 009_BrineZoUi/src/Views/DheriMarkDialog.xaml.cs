/*
 * Collects the date and remark for marking one or more dheris. The caller presets the date, and
 * after a true DialogResult reads MarkedOn and Remark back.
 */
using System.Windows;
using System.Windows.Input;

namespace BrineZo.Ui.Views;

/// <summary>
/// Asks for the date and a remark when dheris are taken out of the
/// pending list.
/// </summary>
public partial class DheriMarkDialog : Window
{
    public static readonly DependencyProperty MarkedOnProperty =
        DependencyProperty.Register(nameof(MarkedOn), typeof(DateTime?), typeof(DheriMarkDialog));

    /// <summary>
    /// Remark defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty RemarkProperty =
        DependencyProperty.Register(nameof(Remark), typeof(string), typeof(DheriMarkDialog),
            new PropertyMetadata(""));

    public DheriMarkDialog(int count, DateTime markedOn)
    {
        InitializeComponent();
        Title = "Mark Dheri";
        // Wording follows the count: 1 gives the singular sentence, 3 gives "These 3 dheris will
        // be taken out of the pending list."
        PromptText.Text = count == 1 ? "This dheri will be taken out of the pending list."
            : $"These {count} dheris will be taken out of the pending list.";
        MarkedOn = markedOn;
        Loaded += (_, _) => RemarkField.Focus();
    }

    public DateTime? MarkedOn
    {
        get => (DateTime?)GetValue(MarkedOnProperty);
        set => SetValue(MarkedOnProperty, value);
    }

    public string? Remark
    {
        get => (string?)GetValue(RemarkProperty);
        set => SetValue(RemarkProperty, value);
    }

    /// <summary>
    /// Esc closes without setting DialogResult, so ShowDialog returns false, the same as a cancel.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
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
        // With no date picked the click is ignored and the dialog stays open, with no message
        // shown.
        if (MarkedOn is null) return;
        DialogResult = true;
    }
}
