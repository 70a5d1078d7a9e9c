// STAND-IN for the internet relay that phones reach a shop's computer through, which cannot be had
// here. It speaks the relay's side of RelayProtocol: GET /health; the /agent WebSocket, admitted on
// the handshake headers and the proof (checked against the Mobile Code worked out from the serial);
// hello and ping frames out, pong and res frames back; and /s/{siteId}/... forwarded to that
// site's agent as a req frame, its res returned as the HTTP answer. Plain HTTP on loopback only.
// Start: dotnet run --project stubs/RelayServer -- PORT   (binds 127.0.0.1:PORT; 0 picks a free port)
// The program reaches it through its relay-host setting: http://127.0.0.1:PORT

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using BrineZo.Licensing;
using BrineZo.RelayProtocol;
using Microsoft.AspNetCore.Builder;

namespace RelayServer;

/// <summary>
/// Build wires the routes around one map of connected agents keyed by site id: the /agent loop
/// fills it and the /s/ route reads it. Each forwarded request parks a completion source in that
/// agent's Waiting map under a fresh id. The receive loop completes it when a res frame with that
/// id arrives, and a disconnect cancels it. If no answer comes within 30 seconds, the call ends
/// with 504. Agent.SendAsync holds a one-slot semaphore because hello, pings and requests share a
/// socket that allows one send at a time.
/// </summary>
public static class RelayStandIn
{
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(30);

    /// <summary>One connected computer.</summary>
    private sealed class Agent(WebSocket ws)
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);
        public readonly ConcurrentDictionary<string, TaskCompletionSource<RelayFrame>> Waiting = new();

        public async Task SendAsync(RelayFrame frame, CancellationToken ct)
        {
            await sendLock.WaitAsync(ct);
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToJson()), WebSocketMessageType.Text, true, ct); }
            finally { sendLock.Release(); }
        }
    }

    /// <summary>The stand-in, bound to 127.0.0.1 on <paramref name="port"/> (0: a free one); not started.</summary>
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        var agents = new ConcurrentDictionary<string, Agent>(StringComparer.Ordinal);

        app.MapGet("/health", () => "ok");

        app.Map(Relay.AgentPath, async (HttpContext ctx) =>
        {
            var h = ctx.Request.Headers;
            var serial = h[Relay.HeaderSerial].ToString();
            string? refusal =
                !ctx.WebSockets.IsWebSocketRequest ? "Not a WebSocket request."
                : h[Relay.HeaderProtocol].ToString() != Relay.ProtocolVersion.ToString() ? "Unsupported relay protocol."
                : Relay.SiteId(serial).Length == 0 ? "No serial."
                : !long.TryParse(h[Relay.HeaderTs].ToString(), out var ts) || !Relay.TimestampFresh(ts) ? "The computer's clock is wrong."
                : !Relay.ProofMatches(h[Relay.HeaderProof].ToString(), MobileCode.For(serial), serial, ts) ? "The proof does not match this serial."
                : null;
            if (refusal is not null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                ctx.Response.Headers[Relay.HeaderReason] = refusal;
                return;
            }

            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var siteId = Relay.SiteId(serial);
            var agent = new Agent(ws);
            agents[siteId] = agent;
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            try
            {
                await agent.SendAsync(new RelayFrame(RelayFrame.KindHello, Id: siteId), stop.Token);
                _ = PingAsync(agent, stop.Token);
                var buffer = new byte[64 * 1024];
                var text = new StringBuilder();
                var decoder = Encoding.UTF8.GetDecoder();
                while (ws.State == WebSocketState.Open)
                {
                    text.Clear();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buffer, stop.Token);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        // One decoder across chunks, so a character split between two decodes whole.
                        var chars = new char[decoder.GetCharCount(buffer, 0, r.Count, r.EndOfMessage)];
                        decoder.GetChars(buffer, 0, r.Count, chars, 0, r.EndOfMessage);
                        text.Append(chars);
                    } while (!r.EndOfMessage);
                    var frame = RelayFrame.FromJson(text.ToString());
                    if (frame is { Kind: RelayFrame.KindResponse, Id: { } id } && agent.Waiting.TryRemove(id, out var w))
                        w.TrySetResult(frame);
                }
            }
            catch (Exception) { /* the agent went away */ }
            finally
            {
                stop.Cancel();
                // Removing only this exact pair means that a computer which reconnected under the
                // same site id keeps its newer entry when the old connection ends.
                agents.TryRemove(new KeyValuePair<string, Agent>(siteId, agent));
                foreach (var w in agent.Waiting.Values) w.TrySetCanceled();
            }
        });

        app.Map(Relay.SitePrefix + "{siteId}/{**rest}", async (HttpContext ctx, string siteId, string? rest) =>
        {
            if (!agents.TryGetValue(siteId, out var agent))
            {
                ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                ctx.Response.Headers[Relay.HeaderReason] = "That computer is not connected to the relay.";
                return;
            }
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            var headers = Relay.ForwardedRequestHeaders
                .Where(n => ctx.Request.Headers.ContainsKey(n))
                .ToDictionary(n => n, n => ctx.Request.Headers[n].ToString());
            var id = Guid.NewGuid().ToString("N");
            var answer = new TaskCompletionSource<RelayFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            agent.Waiting[id] = answer;
            RelayFrame res;
            try
            {
                await agent.SendAsync(new RelayFrame(RelayFrame.KindRequest, id, ctx.Request.Method,
                    "/" + rest + ctx.Request.QueryString, headers, RelayFrame.Encode(body.ToArray())), ctx.RequestAborted);
                res = await answer.Task.WaitAsync(AnswerWithin, ctx.RequestAborted);
            }
            catch (Exception)
            {
                agent.Waiting.TryRemove(id, out _);
                ctx.Response.StatusCode = StatusCodes.Status504GatewayTimeout;
                return;
            }
            if (res.Error is not null)
            {
                ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
                ctx.Response.Headers[Relay.HeaderReason] = res.Error;
                return;
            }
            ctx.Response.StatusCode = res.Status ?? StatusCodes.Status502BadGateway;
            foreach (var name in Relay.ForwardedResponseHeaders)
                if (res.Headers?.TryGetValue(name, out var value) == true) ctx.Response.Headers[name] = value;
            await ctx.Response.Body.WriteAsync(res.BodyBytes());
        });
        return app;
    }

    private static async Task PingAsync(Agent agent, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PingEvery, ct);
                await agent.SendAsync(new RelayFrame(RelayFrame.KindPing), ct);
            }
        }
        catch (Exception) { /* closed */ }
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        var app = Build(port);
        app.Start();
        Console.WriteLine("Relay stand-in on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }
}
