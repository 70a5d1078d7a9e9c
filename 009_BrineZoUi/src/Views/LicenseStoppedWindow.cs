using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using BrineZo.Licensing;

namespace BrineZo.Ui.Views;

/// <summary>
/// Shown in place of the workspace when the licence is not usable (released or
/// revoked) - a countdown runs, then the application closes. The point at
/// which Manditally becomes unusable must not also be a surprise or a black out.
/// </summary>
public partial class LicenseStoppedWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _secondsLeft;
    private bool _allowClose;

    public LicenseStoppedWindow(LicenseCheck check, int graceSeconds)
    {
        InitializeComponent();
        // At least five seconds, so a zero or negative grace still gives a visible countdown.
        _secondsLeft = Math.Max(5, graceSeconds);

        var released = check.State == LicenseState.Released;
        ReasonText.Text = released ? "This computer's license has been released." : "This license has been revoked.";
        DetailText.Text = check.Message;
        HelpText.Text = released
            ? "To use Manditally on this computer again, activate it once more with your serial number, registered email and unlock key. Contact Riverbend Systems Ltd. if you do not have the unlock key."
            : "Please contact Riverbend Systems Ltd.";

        Paint();
        // Paint runs before Finish so the last tick shows 0:00 rather than 0:01.
        _timer.Tick += (_, _) => { _secondsLeft--; Paint(); if (_secondsLeft <= 0) Finish(); };
        _timer.Start();
    }

    /// <summary>
    /// Clamped at zero, so a late tick never shows a negative time; 75 seconds reads 1:15.
    /// </summary>
    private void Paint() => CountdownText.Text = $"{Math.Max(0, _secondsLeft) / 60}:{Math.Max(0, _secondsLeft) % 60:00}";

    private void CloseNow_Click(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        _timer.Stop();
        // Must be set before Close, or OnClosing cancels the window's own close.
        _allowClose = true;

        // Tell the main window it is closing, so it does not ask the user a
        // question they are already being told the answer to.
        try { if (Application.Current?.MainWindow is MainWindow mw) mw.SkipCloseConfirm = true; } catch { }

        Close();
        // Shutdown follows Close, since closing this window alone might not end the application
        // while others stay open.
        Application.Current?.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Title-bar close and Alt+F4 are refused until Finish runs.
        if (!_allowClose) e.Cancel = true; // cannot be dismissed - the clock is the point
        base.OnClosing(e);
    }
}
