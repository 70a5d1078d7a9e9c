/*
 * Shows live validation feedback for the GSTIN and PAN fields. Each keystroke in the GSTIN box may
 * copy a 10-character PAN into the PAN box, which raises that box's own TextChanged and its own
 * check. Each box stays neutral until it reaches its full length and then turns green or red, with
 * the error text shown beside it. Leaving a non-empty GSTIN that fails validation brings up a
 * warning but never blocks the move.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrineZo.Domain;

namespace BrineZo.Ui.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The focus call is queued at ContextIdle so it runs after loading and layout have finished;
    /// calling Focus directly in Loaded can be overridden by later focus changes.
    /// </summary>
    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Focus and select-all the name box once the view has loaded.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void GstinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var gstin = (GstinBox.Text ?? "").Trim();

        // Auto-fill PAN from the GSTIN's embedded PAN whenever it parses.
        var pan = GstinValidator.ExtractPan(gstin);
        // Only a 10-character result is copied, and only when it differs. Setting PanBox.Text
        // raises PanBox_TextChanged, so the copied PAN is validated straight away.
        if (pan.Length == 10 && PanBox.Text != pan)
            PanBox.Text = pan;

        UpdateGstinBorder(gstin);
    }

    private void GstinBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // We never block the user from leaving the field - only show a gentle
        // warning if they typed something that doesn't parse as a valid GSTIN.
        // An empty GSTIN is allowed.
        var gstin = (GstinBox.Text ?? "").Trim();
        if (gstin.Length == 0) return;
        if (!GstinValidator.IsValid(gstin, out var err))
        {
            // Queued at Background priority so the modal box opens after the focus change has
            // finished, not in the middle of the LostFocus event.
            Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show(err,
                    "Invalid GSTIN", MessageBoxButton.OK, MessageBoxImage.Warning)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void PanBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var pan = (PanBox.Text ?? "").Trim();
        // Partial input stays neutral: a 7-character PAN clears both the border and the error, and
        // the check only runs once the input is 10 characters or longer.
        if (pan.Length < 10) { Clear(PanBox, PanError); return; }

        if (GstinValidator.IsValidPan(pan, out var err))
            Good(PanBox, PanError);
        else
            Bad(PanBox, PanError, err);
    }

    private void UpdateGstinBorder(string g)
    {
        // Same idea with a threshold of 15: a 14-character GSTIN shows no error while typing, and
        // a 15- or 16-character one is validated.
        if (g.Length < 15) { Clear(GstinBox, GstinError); return; }
        if (GstinValidator.IsValid(g, out var err))
            Good(GstinBox, GstinError);
        else
            Bad(GstinBox, GstinError, err);
    }

    /// <summary>
    /// ClearValue drops the local values so the brush and thickness fall back to the style or
    /// template defaults, rather than being set to a fixed colour.
    /// </summary>
    private static void Clear(Control box, TextBlock error)
    {
        error.Text = "";
        box.ClearValue(Control.BorderBrushProperty);
        box.ClearValue(Control.BorderThicknessProperty);
    }

    private static void Good(Control box, TextBlock error)
    {
        error.Text = "";
        box.BorderBrush = Brushes.SeaGreen;
        box.BorderThickness = new Thickness(1.4);
    }

    private static void Bad(Control box, TextBlock error, string? message)
    {
        error.Text = message ?? "";
        box.BorderBrush = Brushes.Red;
        box.BorderThickness = new Thickness(1.4);
    }
}
