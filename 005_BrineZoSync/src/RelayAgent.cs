using System.Net.WebSockets;
using BrineZo.RelayProtocol;

namespace BrineZo.Sync;

/// <summary>What this computer needs to keep a channel open to the internet relay.</summary>
/// <param name="RelayHost">The relay's host name (an explicit <c>http://host:port</c> reaches a relay without TLS, such as the stand-in).</param>
/// <param name="Serial">The licence serial the relay knows this computer by.</param>
/// <param name="Fingerprint">This computer's fingerprint, sent on the handshake.</param>
/// <param name="MobileCode">The Mobile Code; the handshake proof is keyed with it.</param>
/// <param name="PcName">The name shown for this computer.</param>
/// <param name="AllowRemotePair">Whether a phone may pair through the relay as well as on the local network.</param>
public sealed record RelayOptions(string RelayHost, string Serial, string Fingerprint, string MobileCode,
                                  string PcName, bool AllowRemotePair);

/// <summary>
/// Keeps a <see cref="RelayAgentClient"/> connected to the relay, connecting again after a drop or
/// a refusal, and hands every relayed request to the host's pipeline.
/// </summary>
public sealed class RelayAgent
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LongestRetry = TimeSpan.FromSeconds(60);

    private readonly Func<RelayFrame, Task<RelayFrame>> handler;
    private CancellationTokenSource? cts;
    private Task? loop;
    private RelayAgentClient? current;

    public RelayAgent(RelayOptions options, Func<RelayFrame, Task<RelayFrame>> handler)
    {
        Options = options;
        this.handler = handler;
    }

    public RelayOptions Options { get; }

    /// <summary>A line for the user: connecting, connected, refused or unreachable.</summary>
    public string Status { get; private set; } = "not started";

    public bool IsConnected { get; private set; }

    /// <summary>Why the relay last refused this computer, until a connection succeeds.</summary>
    public string? LastRefusal { get; private set; }

    /// <summary>The site id the relay gave this computer on the current connection.</summary>
    public string? SiteId => IsConnected ? current?.SiteId : null;

    public event Action? StatusChanged;

    /// <summary>The relay's agent endpoint: wss on the host, or ws when the host names http.</summary>
    public static Uri AgentUri(string relayHost)
    {
        var host = relayHost.Trim().TrimEnd('/');
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = "ws://" + host[7..];
        else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = "wss://" + host[8..];
        else host = "wss://" + host;
        return new Uri(host + Relay.AgentPath);
    }

    public void Start()
    {
        if (loop is not null) return;
        cts = new CancellationTokenSource();
        loop = Task.Run(() => RunAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        if (cts is null || loop is null) return;
        cts.Cancel();
        try { await loop; } catch { }
        cts.Dispose();
        cts = null;
        loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = FirstRetry;
        while (!ct.IsCancellationRequested)
        {
            var client = current = new RelayAgentClient();
            try
            {
                Set("connecting to " + Options.RelayHost + "…", false);
                var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                await client.ConnectAsync(AgentUri(Options.RelayHost), Options.Serial, Options.Fingerprint,
                    Relay.Proof(Options.MobileCode, Options.Serial, ts), ts, Options.PcName, ct);
                LastRefusal = null;
                delay = FirstRetry;
                Set("connected to " + Options.RelayHost, true);
                await client.RunAsync(handler, ct);
                Set("connection to " + Options.RelayHost + " dropped; connecting again", false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (WebSocketException) when (client.RefusedStatus is int status)
            {
                LastRefusal = client.RefusedReason ?? $"refused ({status})";
                Set("refused by " + Options.RelayHost + ": " + LastRefusal, false);
            }
            catch (Exception ex)
            {
                Set("cannot reach " + Options.RelayHost + ": " + ex.Message, false);
            }
            finally
            {
                await client.DisposeAsync();
            }
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            delay = delay * 2 < LongestRetry ? delay * 2 : LongestRetry;
        }
        Set("stopped", false);
    }

    private void Set(string status, bool connected)
    {
        Status = status;
        IsConnected = connected;
        try { StatusChanged?.Invoke(); } catch { /* a listener's fault is not the channel's */ }
    }
}
