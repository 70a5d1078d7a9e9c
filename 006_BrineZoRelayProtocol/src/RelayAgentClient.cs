using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrineZo.RelayProtocol;

/// <summary>
/// The PC/agent side of the relay channel: dials the relay outbound and multiplexes requests over
/// the one connection. The PC only ever makes outbound connections, so no inbound port or tunnel
/// is needed.
/// </summary>
public sealed class RelayAgentClient : IAsyncDisposable
{
    /// <summary>
    /// One ClientWebSocket serves both directions: <see cref="RunAsync"/> keeps a receive in flight
    /// for its whole life while responses are sent when a request finishes. Every send, pongs
    /// included, goes through one lock because two writes in flight at once are not allowed.
    /// </summary>
    private readonly ClientWebSocket ws = new();

    /// <summary>
    /// Initial count 1 and max 1 make this a mutex. Every write to ws, pongs and responses alike,
    /// must take it, because detached request tasks send concurrently with the receive loop.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);

    /// <summary>The relay's chosen site id for this PC, from its hello frame.</summary>
    public string? SiteId { get; private set; }

    public WebSocketState State => ws.State;

    /// <summary>The HTTP status the relay answered with when it refused the connection.</summary>
    public int? RefusedStatus { get; private set; }

    /// <summary>The plain-text reason the relay sent alongside a refusal, when it sent one.</summary>
    public string? RefusedReason { get; private set; }

    /// <summary>
    /// Open the channel, authenticating on the handshake. Throws <see cref="WebSocketException"/>
    /// when the relay refuses, and reports why through <see cref="RefusedStatus"/> /
    /// <see cref="RefusedReason"/>.
    /// </summary>
    public async Task ConnectAsync(Uri relayWsUrl, string serial, string fingerprint, string proof,
        long ts, string pcName, CancellationToken ct)
    {
        // Header values are set on the options before ConnectAsync. The serial is reduced to its
        // digits here so it matches what Proof signs, since Proof also normalizes it.
        ws.Options.SetRequestHeader(Relay.HeaderSerial, Relay.NormalizeSerial(serial));
        ws.Options.SetRequestHeader(Relay.HeaderFingerprint, fingerprint);
        // ts must be the same value that was passed to Proof. The relay recomputes the HMAC over
        // the serial and this timestamp, so a mismatch fails the proof.
        ws.Options.SetRequestHeader(Relay.HeaderTs, ts.ToString());
        ws.Options.SetRequestHeader(Relay.HeaderProof, proof);
        // The PC name goes into a header, so Sanitize strips it to printable ASCII that header
        // values can carry.
        ws.Options.SetRequestHeader(Relay.HeaderPc, Sanitize(pcName));
        ws.Options.SetRequestHeader(Relay.HeaderProtocol, Relay.ProtocolVersion.ToString());

        // Keep-alive pings so a silent proxy shows up as a close rather than an agent that looks
        // connected while no request is ever delivered to it.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

        // The relay answers a refusal with ordinary HTTP rather than upgrading, so the ClientWebSocket
        // API reports it only as a bare exception. CollectHttpResponseDetails makes the status and
        // headers of that response readable.
        ws.Options.CollectHttpResponseDetails = true;
        try
        {
            await ws.ConnectAsync(relayWsUrl, ct);
        }
        catch (WebSocketException)
        {
            // HttpStatusCode stays 0 when no HTTP response arrived, for example on a DNS or TCP
            // failure. In that case RefusedStatus stays null.
            RefusedStatus = ws.HttpStatusCode != 0 ? (int)ws.HttpStatusCode : null;
            if (ws.HttpResponseHeaders is { } headers
                && headers.TryGetValue(Relay.HeaderReason, out var reason))
            {
                // Multi-valued in wire terms; the relay sends it once.
                RefusedReason = string.Join(" ", reason);
            }
            // The exception is rethrown after the refusal details are captured, so callers still
            // see the failure and can read why.
            throw;
        }
    }

    /// <summary>
    /// Main loop: dispatch requests to <paramref name="handler"/> and write each response back.
    /// Returns when the channel closes. <paramref name="handler"/> runs off the receive loop so a
    /// slow request can't stall pings.
    /// </summary>
    public async Task RunAsync(Func<RelayFrame, Task<RelayFrame>> handler, CancellationToken ct)
    {
        // A 64 KiB buffer is reused for every receive. Larger messages arrive in several chunks
        // and are joined in text until EndOfMessage.
        var buffer = new byte[64 * 1024];
        var text = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            text.Clear();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // One decoder carries state across chunks, so a multi-byte UTF-8 character split
                // across two chunks decodes whole; it is flushed at the end of each message.
                var chars = new char[decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                text.Append(chars);
            } while (!result.EndOfMessage);

            var frame = RelayFrame.FromJson(text.ToString());
            // Unparseable frames are dropped and the loop keeps reading, so one bad message does
            // not close the channel.
            if (frame is null) continue;

            // Kinds not listed here, such as a pong or a response, are ignored.
            switch (frame.Kind)
            {
                case RelayFrame.KindHello:
                    SiteId = frame.Id;
                    break;

                case RelayFrame.KindPing:
                    // The relay's ping is its liveness probe; answering keeps the connection alive.
                    await SendAsync(new RelayFrame(RelayFrame.KindPong), ct);
                    break;

                case RelayFrame.KindRequest:
                    // Detached so the receive loop keeps reading while a request is in flight.
                    _ = Task.Run(async () =>
                    {
                        RelayFrame response;
                        try
                        {
                            response = await handler(frame);
                        }
                        catch (Exception ex)
                        {
                            // Handler exceptions become an error response carrying the same id, so
                            // the relay's waiter is answered rather than left to time out.
                            response = new RelayFrame(RelayFrame.KindResponse, Id: frame.Id, Error: ex.Message);
                        }

                        // A failed send is swallowed rather than thrown from a detached task.
                        try
                        {
                            // Kind and Id are forced here, so a handler cannot send a frame under
                            // the wrong kind or the wrong correlation id.
                            await SendAsync(response with { Kind = RelayFrame.KindResponse, Id = frame.Id }, ct);
                        }
                        catch
                        {
                            /* connection gone; the relay will time the waiter out */
                        }
                    }, ct);
                    break;
            }
        }
    }

    public async Task SendAsync(RelayFrame frame, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJson());
        // The lock is waited on with ct, so cancellation can throw before anything is sent. The
        // finally releases only after a successful wait.
        await sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task CloseAsync()
    {
        try
        {
            // A close handshake is attempted only while the socket can still send. Calling
            // CloseAsync in any other state would throw.
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch
        {
            // The socket may already be gone — closing it is cleanup, not a correctness requirement.
        }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        ws.Dispose();
    }

    private static string Sanitize(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in (s ?? "").Trim())
            if (c is >= ' ' and <= '~') sb.Append(c);
        // Empty input, or input made only of stripped characters, falls back to "PC". Longer names
        // are cut at 60 characters.
        return sb.Length == 0 ? "PC" : sb.ToString(0, Math.Min(sb.Length, 60));
    }
}
