/*
 * Shows a pending device-pairing request with its check number and polls it every half second. It
 * closes the dialog once the request stops waiting or its time runs out. Deny closes it with
 * Denied set, and Connected reads the pair's decision afterwards.
 */
namespace BrineZo.Ui.Views;

using System.Windows;
using BrineZo.Sync;

public partial class PairApprovalDialog { public PairApprovalDialog(PendingPair pair) {
    InitializeComponent();
    this.pair = pair;
    DeviceText.Text = $"“{pair.DeviceName}” wants to connect to this computer.";
    CodeText.Text = pair.CheckNumber;
    tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
    tick.Tick += (_, _) => Count();
    tick.Start();
    Count();
    Loaded += (_, _) => {
        Activate();
        // Setting DialogResult needs a loaded window, so a pair that had already expired is closed
        // here rather than in Count.
        if (pair.Remaining <= TimeSpan.Zero) DialogResult = false;
    };
    Closed += (_, _) => tick.Stop();
}
    public bool Denied { get; private set; }
    public bool Connected => pair.Decision == PairDecision.Allowed;

    private readonly PendingPair pair;
    private readonly System.Windows.Threading.DispatcherTimer tick;

    private void Count() {
        if (pair.Decision != PairDecision.Waiting) {
            tick.Stop();
            // Count first runs from the constructor, before DialogResult can be set.
            if (IsLoaded) DialogResult = false;
            return;
        }
        var left = pair.Remaining;
        if (left <= TimeSpan.Zero) {
            tick.Stop();
            if (IsLoaded) DialogResult = false;
            return;
        }
        // With 95 seconds left this shows 1:35.
        CountText.Text = $"This closes by itself in {left.Minutes}:{left.Seconds:D2}"
            + (pair.Tries > 0 ? $"  ·  {pair.Tries} wrong number(s) tried" : "") + ".";
    }

    private void Deny_Click(object sender, RoutedEventArgs e) {
        Denied = true;
        DialogResult = false;
    }
}
