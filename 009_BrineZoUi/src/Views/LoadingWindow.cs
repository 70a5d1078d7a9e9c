using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>
/// A window shown at once for starts that take a while, so the user sees that work
/// is going on rather than a blank screen - that is where people decide an app is
/// broken and end it in Task Manager.
/// </summary>
public partial class LoadingWindow : Window
{
    public LoadingWindow(string message, string? detail = null)
    {
        InitializeComponent();
        MessageText.Text = message;
        if (detail != null) DetailText.Text = detail;
    }

    /// <summary>Changes the visible message from any thread.</summary>
    public void Say(string message) => OnUi(() => MessageText.Text = message);

    /// <summary>Shows progress through a known number of items; with no total only the detail line changes.</summary>
    public void Report(int done, int total, string line)
    {
        // Report can be called from a worker thread; all control changes go through the
        // dispatcher.
        OnUi(() =>
        {
            // The bar keeps its indeterminate animation until a positive total arrives.
            if (total > 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Maximum = total;
                // Capped at total, since a done count past total would overrun Maximum.
                Bar.Value = Math.Min(done, total);
                DetailText.Text = $"{done} of {total}  ·  {line}";
            }
            else
            {
                DetailText.Text = line;
            }
        });
    }

    private void OnUi(Action action)
    {
        // Invoke waits for the UI thread, so a busy UI thread holds the caller up.
        if (Dispatcher.CheckAccess()) action(); else Dispatcher.Invoke(action);
    }
}
