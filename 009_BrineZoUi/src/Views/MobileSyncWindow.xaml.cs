/*
 * Shows the pairing QR, address and code that the sync host currently offers, and redraws them
 * whenever the host opens a new pairing window. When the relay agent is present, its status is
 * shown as well. A one-second timer redraws the countdown and the wrong-code warning. As soon as a
 * phone connects, the timer stops, the main window's status line is updated and this window
 * closes. Host and relay events reach the controls through Dispatcher.BeginInvoke. Closing the
 * window stops only the timer and leaves the host running.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrineZo.Sync;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Shows the pairing QR while the host is listening and counts the validity window down, and tells
/// the user when a phone has connected, then closes.
/// </summary>
public partial class MobileSyncWindow : Window
{
    /// <summary>
    /// Supplied by the caller; this window reads it and subscribes to its events but never stops
    /// it.
    /// </summary>
    private readonly SyncHost host;
    private readonly DispatcherTimer ticker;

    public MobileSyncWindow(SyncHost host)
    {
        InitializeComponent();
        this.host = host;
        ShowCode();

        // A new pairing window means a new QR and code, so the whole code area is rebuilt.
        host.PairWindowChanged += () => Dispatcher.BeginInvoke(ShowCode);

        // The internet option — shown only when this computer's agent actually came up.
        if (host.Relay is RelayAgent relay)
        {
            RelayText.Visibility = Visibility.Visible;
            // With remote pairing allowed, the text also explains pairing from anywhere by typing
            // the relay host and the codes.
            WifiText.Text = relay.Options.AllowRemotePair
                ? "The server keeps running until you press Disconnect. Pair on the shop Wi-Fi by scanning, or "
                  + "from anywhere by typing " + relay.Options.RelayHost + ", this code and the Mobile Code. A "
                  + "paired phone then works from anywhere."
                : "The server keeps running until you press Disconnect. Pair on the shop Wi-Fi; a paired "
                  + "phone then also works from anywhere over the internet.";
            relay.StatusChanged += () => Dispatcher.BeginInvoke(ShowRelayState);
            // Called once directly so the current state appears before the first StatusChanged
            // event.
            ShowRelayState();
        }

        ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        ticker.Tick += (_, _) =>
        {
            ShowWindowState();
        };
        ticker.Start();
        // Drawn once right away so the countdown does not stay empty for the first second.
        ShowWindowState();
    }

    private void ShowCode()
    {
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(host.QrPng());
        bmp.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream when the
        // method ends does not affect the image.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        QrImage.Source = bmp;
        UrlText.Text = host.HttpsUrl;
        CodeText.Text = "Pairing code: " + host.PairCode;
    }

    private void ShowRelayState()
    {
        if (host.Relay is not RelayAgent relay) return;
        RelayText.Text = "Internet: " + relay.Status;
        // Blue when connected, firebrick when there is a refusal and no connection, and grey
        // otherwise; being connected takes priority over an earlier refusal.
        RelayText.Foreground = relay.IsConnected ? new SolidColorBrush(Color.FromRgb(19, 75, 144))
            : relay.LastRefusal != null ? Brushes.Firebrick
            : new SolidColorBrush(Color.FromRgb(91, 102, 94));
    }

    private void ShowWindowState()
    {
        var remaining = host.PairExpiresUtc - DateTime.UtcNow;
        var tries = host.FailedPairAttempts;
        if (host.HasClient)
        {
            // The timer is stopped first so no further tick runs against a closed window.
            ticker.Stop();
            // Non-blocking: let the owner know, then get out of the way.
            if (Application.Current.MainWindow?.DataContext is MainViewModel main)
                main.StatusText = "Phone connected - mobile sync is live. Press Disconnect when done.";
            Close();
            return;
        }
        if (!host.PairWindowOpen)
        {
            WindowText.Foreground = Brushes.Firebrick;
            // Five wrong tries is the limit that also drives the "left" count shown below.
            WindowText.Text = tries >= 5
                ? "Too many wrong codes were tried - this QR is now dead. Press Disconnect, then Connect again."
                : "This QR is no longer usable (used, or the five minutes are up). Press Disconnect, then Connect again for a fresh one.";
            return;
        }
        // With 2 min 30 s left this reads "2:30". Once the time has passed, both parts are clamped
        // at zero, so "0:00" shows instead of negative numbers.
        var baseText = $"This QR works for {Math.Max(0, (int)remaining.TotalMinutes)}:{Math.Max(0, remaining.Seconds):00} more, " +
                       "and for one phone only.";
        if (tries > 0)
        {
            WindowText.Foreground = Brushes.Firebrick;   // someone is guessing — worth seeing
            // For example, 2 wrong tries gives "3 left".
            WindowText.Text = $"⚠ {tries} wrong code(s) tried ({5 - tries} left " +
                              $"before this QR is cancelled).\n{baseText}";
        }
        else
        {
            WindowText.Foreground = new SolidColorBrush(Color.FromRgb(91, 102, 94));
            WindowText.Text = baseText;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        ticker.Stop();
        base.OnClosed(e);
        // Intentionally does NOT stop the host: it keeps running until Disconnect is pressed.
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
