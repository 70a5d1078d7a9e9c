using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrineZo.Licensing;
using BrineZo.Ui.Views;

namespace BrineZo.Ui;

/// <summary>
/// The heartbeat.  Every <b>5 minutes</b> while the program is open it runs the offline licence
/// check, asks the server for the licence state when that check calls for it, and ends the program
/// the moment the state stops being one that may run.
///
/// <para>A server that cannot be reached changes nothing; the next heartbeat tries again.</para>
/// </summary>
public static class LicenseStatusChecker
{
    /// <summary>How often the status is checked while the program is open.</summary>
    private static readonly TimeSpan Heartbeat = TimeSpan.FromMinutes(5);

    /// <summary>Starts the recurring check on the heartbeat interval (no-op while already started).</summary>
    public static void Start()                    // ticks on the UI dispatcher: Tick() only schedules the background work
    {
        // A second Start would otherwise add a second timer and double every heartbeat.
        if (_timer is not null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Heartbeat };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // The immediate tick means a lapsed licence stops the program at start-up, not five
        // minutes later.
        Tick();   // …and once right away, rather than waiting out the first interval
    }

    /// <summary>Same as <see cref="Start"/>.</summary>
    public static void RunInBackground() => Start();

    /// <summary>
    /// One heartbeat: always run the offline check (no network); if that already says the program
    /// must stop, end it; if it asks for a check, ask the server, record the answer and check again.
    /// Reentrancy-guarded so a slow or unreachable server can never stack checks on top of one another.
    /// </summary>
    private static void Tick()
    {
        // Once ending has begun no further checks run.
        if (_stopping) return;
        // Atomic test-and-set: if a previous check is still running this tick is dropped, not
        // queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        // Runs off the UI thread so a slow server never freezes the window; Enforce marshals back.
        _ = Task.Run(async () =>
        {
            try
            {
                var service = new LicenseService();

                // The clock alone needs no network: the hard cut-off is enforced even when the
                // server cannot be reached.
                var before = service.Check();
                // No local licence means nothing to enforce here.
                if (before.License is null) return;
                // The offline verdict alone stops the program, with no network needed.
                if (before.MustStopNow)
                {
                    Enforce(before);
                    return;
                }
                if (!before.NeedsCheck) return;

                var request = service.BuildStatusRequest();
                // Null means nothing was activated locally.
                if (request is null) return;                       // nothing activated locally

                var result = await new ActivationClient().StatusAsync(request);
                // Any failed reply keeps the current state; there is no retry before the next
                // heartbeat.
                if (!result.Ok || result.Status is null) return;   // no network – the next heartbeat tries again

                if (!service.RecordStatus(result.Status))
                    return;                                        // nothing recorded – leave the state as it is

                // Re-checked from what was just recorded, so the server's answer takes effect in
                // this tick.
                var after = service.Check();
                if (after.MustStopNow) Enforce(after);
            }
            catch
            {
                /* a failed check leaves the current licence state untouched; the next heartbeat retries */
            }
            finally
            {
                // Released in finally so an exception or early return never leaves every later
                // tick skipped.
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    /// <summary>Shuts the program down from a heartbeat: show the stop window with its save countdown.</summary>
    private static void Enforce(LicenseCheck check)
    {
        // Null during shutdown, when there is nothing left to stop.
        var app = Application.Current;
        if (app is null) return;
        // Invoke blocks the background task until the stop window closes, keeping _busy held so no
        // overlapping check starts.
        app.Dispatcher.Invoke(() =>
        {
            // Checked and set on the UI thread, so only one stop window is ever shown.
            if (_stopping) return;
            _stopping = true;
            _timer?.Stop();
            try
            {
                var main = app.MainWindow;
                var stopped = new LicenseStoppedWindow(check, SaveGraceSeconds);
                // Owner is set only on a shown main window; owning to an unloaded window would
                // throw.
                if (main is not null && main.IsLoaded && main.IsVisible) stopped.Owner = main;
                stopped.ShowDialog();
            }
            catch
            {
                // The confirmation itself failed – end the program rather than leaving the dialog
                // standing and the heartbeat spent.  SkipCloseConfirm keeps the scripted shutdown
                // from tiptoeing back here through the main window's close guard.
                try { if (app.MainWindow is MainWindow shell) shell.SkipCloseConfirm = true; } catch { }
                // Reached only when showing the window threw.
                app.Shutdown();
            }
        });
    }

    /// <summary>
    /// How many seconds the user has to save the open screen once the stop window is shown.
    /// </summary>
    public const int SaveGraceSeconds = 120;

    /// <summary>
    /// These statics are read and written from the UI thread and the background task; _busy is only
    /// touched through Interlocked.
    /// </summary>
    private static DispatcherTimer? _timer;   // null until Start
    private static int  _busy;                // reentrancy guard for Tick
    private static bool _stopping;            // set once the program is being ended – the heartbeat must not re-enter
}
