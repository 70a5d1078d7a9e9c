using System.Windows;
using System.Windows.Threading;
using BrineZo.Licensing;

namespace BrineZo.Ui.Views;

/// <summary>The Tally-style loading window shown while the shell boots - a plain framed
/// panel with a solid blue progress bar and shifting "Loading…" text.
/// Shown by App over the (hidden) main window, then closed once the shell is ready.</summary>
public partial class SplashWindow : Window
{
    private static readonly string[] Steps = ["Loading…", "Preparing company…", "Almost ready…"];

    public SplashWindow()
    {
        InitializeComponent();
        VersionLine.Text = "Version " + AppBuild.Version;

        int step = 0;
        LoadingText.Text = Steps[0];
        // Three steps at 1.6 s each: text changes at 1.6 s and 3.2 s, then the timer stops at 4.8
        // s.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
        timer.Tick += (_, _) =>
        {
            // Stops at the last message instead of wrapping, so "Almost ready…" stays up until the
            // window closes.
            if (++step >= Steps.Length) { timer.Stop(); return; }
            LoadingText.Text = Steps[step];
        };
        Loaded += (_, _) => timer.Start();
        // Stops the timer when the window closes so it does not keep ticking.
        Closed += (_, _) => timer.Stop();
    }
}
