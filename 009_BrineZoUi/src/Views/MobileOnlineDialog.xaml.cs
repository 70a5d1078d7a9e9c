/*
 * Edits the always-on internet relay settings. The saved settings are loaded once, copied into the
 * controls, and shown next to this computer's licence serial. Saving goes through Collect, which
 * checks the values and shows a message on any problem, and then stores them and closes the
 * dialog. The relay test only reads the typed host and saves nothing. The loaded settings stay as
 * they were on disk, so they can tell a fresh switch-on apart from an option that was already on.
 */
using System.Windows;
using BrineZo.Licensing;
using Microsoft.Win32;

namespace BrineZo.Ui.Views;

/// <summary>
/// Settings for the always-on connection to the internet relay server.
/// </summary>
public partial class MobileOnlineDialog : Window
{
    /// <summary>
    /// Read once when the dialog is built and never changed by the form, so it always reflects what
    /// was saved before this edit.
    /// </summary>
    private readonly MobileOnlineConfig cfg = MobileOnlineConfig.Load();

    public MobileOnlineDialog()
    {
        InitializeComponent();
        EnabledBox.IsChecked = cfg.Enabled;
        RelayBox.Text = cfg.RelayHost;
        PcNameBox.Text = cfg.PcName;
        // Exactly one radio ends up checked: the "while open" one when the saved setting selects
        // it, otherwise the five-minute idle one.
        if (cfg.KeepWhileOpenSelected) WhileOpenRadio.IsChecked = true; else Idle5Radio.IsChecked = true;
        AutoStartBox.IsChecked = cfg.AutoStart;
        RemotePairBox.IsChecked = cfg.AllowRemotePair;
        // A failure while reading the licence only changes the serial line; the dialog still
        // opens.
        try
        {
            var check = new LicenseService().Check();
            // A non-empty serial is shown, with a note added when the licence is present but not
            // runnable. A missing licence or an empty serial gives the "No licence" text instead.
            SerialText.Text = check.License?.DisplaySerial is { Length: > 0 } serial
                ? serial + (check.IsRunnable ? "" : "  (licence not valid right now)")
                : "No licence on this computer";
        }
        catch { SerialText.Text = "Could not read the licence"; }
        RefreshStatus();
        // The detail panel starts from the saved flag; after that Enabled_Changed keeps it in step
        // with the checkbox.
        Detail.IsEnabled = cfg.Enabled;
    }

    private void RefreshStatus()
    {
        StatusText.Text = EnabledBox.IsChecked == true
            ? "Will connect to the relay when Mobile Sync is running on this computer."
            : "Not connected (option is off).";
    }

    private void Enabled_Changed(object sender, RoutedEventArgs e)
    {
        if (Detail == null) return;              // before controls exist in this window
        var on = EnabledBox.IsChecked == true;
        Detail.IsEnabled = on;
        // The server keeps the connection while the app is open — but say so only for a computer
        // asking for it fresh; one that is already on and idling keeps its chosen behaviour.
        if (on && !cfg.Enabled && Idle5Radio.IsChecked == true) WhileOpenRadio.IsChecked = true;
        RefreshStatus();
    }

    /// <summary>
    /// Returns null after showing a message, and Save_Click then leaves the dialog open. When the
    /// option is off, neither the edition check nor the host check runs, so a disabled
    /// configuration always passes.
    /// </summary>
    private MobileOnlineConfig? Collect()
    {
        var c = new MobileOnlineConfig
        {
            Enabled = EnabledBox.IsChecked == true,
            RelayHost = RelayBox.Text,
            PcName = PcNameBox.Text.Trim(),
            KeepRunning = WhileOpenRadio.IsChecked == true ? "whileOpen" : "idle5",
            AutoStart = AutoStartBox.IsChecked == true,
            AllowRemotePair = RemotePairBox.IsChecked == true,
        };
        // If the cleaned host text is empty, the default relay is used, so the saved host is never
        // blank.
        c.RelayHost = c.RelayHostClean.Length > 0 ? c.RelayHostClean : "sync.relayhost.example";
        // The name was trimmed above, so a name made only of spaces also falls back to the machine
        // name.
        if (c.PcName.Length == 0) c.PcName = Environment.MachineName;

        // The edition check comes before host validation, so an edition without the option sees
        // the upgrade message even if the host is also wrong.
        if (c.Enabled && !Editions.Allowed("MOBILE_ONLINE"))
        {
            System.Windows.MessageBox.Show(Editions.UpgradeMessage("MOBILE_ONLINE"), "Mobile Online",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        // It must be something usable as a host name.
        if (c.Enabled && Uri.CheckHostName(c.RelayHost) == UriHostNameType.Unknown)
        {
            System.Windows.MessageBox.Show("Enter the relay server as a host name, e.g. sync.relayhost.example.",
                "Mobile Online", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return c;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var c = Collect();
        if (c == null) return;
        // DialogResult is set only after a successful save, and setting it closes the dialog. If
        // saving fails, the dialog stays open with the user's edits intact.
        try { c.Save(); }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show("Could not save the settings: " + ex.Message, "Mobile Online",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// Checks — without saving anything — that this computer can resolve the relay's name and
    /// reach it over HTTPS.
    /// </summary>
    private async void TestRelay_Click(object sender, RoutedEventArgs e)
    {
        // A temporary config is built only to reuse its host cleaning on the typed text; nothing
        // is stored.
        var host = new MobileOnlineConfig { RelayHost = RelayBox.Text }.RelayHostClean;
        if (host.Length == 0)
        {
            System.Windows.MessageBox.Show("Enter the relay server first.", "Mobile Online",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The outer finally turns the button back on along every path, including the early return
        // after a DNS failure.
        TestButton.IsEnabled = false;
        try
        {
            System.Net.IPAddress[] addrs;
            // The name lookup is done separately, so an unknown name or an offline computer gets a
            // different message from a server that cannot be reached.
            try { addrs = await System.Net.Dns.GetHostAddressesAsync(host); }
            catch (System.Net.Sockets.SocketException)
            {
                System.Windows.MessageBox.Show(
                    $"'{host}' is not a known name on the internet (no DNS record), or this computer is offline.",
                    "Mobile Online", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The timeout limits the wait to six seconds; when it runs out, an exception goes to
            // the catch below.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            try
            {
                // Any 2xx response counts as reachable. Any other status means the host answered
                // but the relay service is not running there.
                var r = await http.GetAsync($"https://{host}/health");
                if (r.IsSuccessStatusCode)
                    System.Windows.MessageBox.Show(
                        $"The relay at {host} ({addrs[0]}) answered. This computer can reach it.",
                        "Mobile Online", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    System.Windows.MessageBox.Show(
                        $"{host} answered with status {(int)r.StatusCode}. The relay service is not live there yet.",
                        "Mobile Online", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Timeouts, TLS failures and refused connections all end up here with the
                // exception's message.
                System.Windows.MessageBox.Show(
                    $"{host} ({addrs[0]}) did not answer: {ex.Message}",
                    "Mobile Online", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally { TestButton.IsEnabled = true; }
    }
}
