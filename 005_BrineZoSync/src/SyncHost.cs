using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BrineZo.RelayProtocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace BrineZo.Sync;

/// <summary>
/// The phone-sync service: HTTPS on the local network (and, when set, through the internet relay)
/// that a phone pairs with and then sends entries to. Every request, local or relayed, goes
/// through one pipeline: the licence, then pairing or the device's signature, then the route.
/// </summary>
public sealed partial class SyncHost
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly PairApprovals approvals = new();
    private readonly PairingStore pairing = new();
    private WebApplication? app;
    private DeviceRegistry devices = null!;
    private IdempotencyStore replies = null!;
    private CompanyLocator companies = null!;
    private string mobileCode = "";
    private string? companyNumber;
    private Func<string?> licenceBlock = () => null;
    private Func<string, Task<string>>? mailPairCode;
    private string certSha256 = "";

    public SyncHost() => pairing.Changed += () => PairWindowChanged?.Invoke();

    /// <summary>The address Kestrel listens on: every interface unless set before the start.</summary>
    public IPAddress ListenAddress { get; set; } = IPAddress.Any;

    public bool IsRunning => app is not null;

    /// <summary>The address a phone on the local network uses, e.g. https://192.168.1.20:5443.</summary>
    public string HttpsUrl { get; private set; } = "";

    /// <summary>True once a phone has paired or sent a request that passed.</summary>
    public bool HasClient { get; private set; }

    public DateTime LastActivityUtc { get; private set; }
    public DateTime LastViaRelayUtc { get; private set; }

    /// <summary>The relay agent, when the service was started with relay options.</summary>
    public RelayAgent? Relay { get; private set; }

    /// <summary>A phone asks over the internet to pair; the user sees its check number and may deny it.</summary>
    public event Action<PendingPair>? PairRequested;

    /// <summary>The QR pairing window opened, was used, took a wrong code or closed.</summary>
    public event Action? PairWindowChanged;

    public string PairCode => pairing.Code;
    public DateTime PairExpiresUtc => pairing.ExpiresUtc;
    public int FailedPairAttempts => pairing.FailedAttempts;
    public bool PairWindowOpen => pairing.IsOpen;

    public void DenyPair(string id) => approvals.Decide(id, false, _ => "");

    /// <summary>The pairing QR: the address, the code and the certificate's SHA-256 for the phone to pin.</summary>
    public byte[] QrPng()
    {
        var payload = JsonSerializer.Serialize(new { url = HttpsUrl, code = PairCode, cert = certSha256 }, Json);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }

    /// <summary>Starts the service and opens a fresh QR pairing window.</summary>
    /// <param name="dataRoot">Where the companies, the paired phones and the certificate are kept.</param>
    /// <param name="mobileCode">The Mobile Code a phone must give to pair over the internet.</param>
    /// <param name="companyNumber">The open company, handed to a phone on pairing.</param>
    /// <param name="port">The HTTPS port (0: any free one).</param>
    /// <param name="licenceBlock">Asked on every request; a message refuses it.</param>
    /// <param name="relay">Where to reach the internet relay, or null for the local network only.</param>
    /// <param name="mailPairCode">Mails a pairing code to the licence holder, returning where it went.</param>
    public async Task StartAsync(string dataRoot, string mobileCode, string? companyNumber, int port,
        Func<string?> licenceBlock, RelayOptions? relay, Func<string, Task<string>>? mailPairCode)
    {
        if (IsRunning) return;
        this.mobileCode = mobileCode;
        this.companyNumber = companyNumber;
        this.licenceBlock = licenceBlock;
        this.mailPairCode = mailPairCode;
        devices = new DeviceRegistry(dataRoot);
        replies = new IdempotencyStore(dataRoot);
        companies = new CompanyLocator(dataRoot);
        approvals.Clear();

        var cert = LoadOrCreateCertificate(dataRoot);
        certSha256 = Convert.ToHexStringLower(SHA256.HashData(cert.RawData));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(ListenAddress, port, l => l.UseHttps(cert)));
        var web = builder.Build();
        web.Run(ctx => HandleAsync(ctx, viaRelay: false));
        await web.StartAsync();
        var bound = web.Urls.First().TrimEnd('/');
        HttpsUrl = $"https://{LanAddress()}:{bound[(bound.LastIndexOf(':') + 1)..]}";
        app = web;
        HasClient = false;
        pairing.Open();

        if (relay is not null)
        {
            Relay = new RelayAgent(relay, HandleRelayedAsync);
            Relay.Start();
        }
    }

    public async Task StopAsync()
    {
        if (Relay is not null) await Relay.StopAsync();
        Relay = null;
        if (app is not null)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
        app = null;
        pairing.Close();
        approvals.Clear();
    }

    // ------------------------------------------------------------------ the pipeline

    /// <summary>A relayed request, run through the same pipeline as a local one and marked as relayed.</summary>
    private async Task<RelayFrame> HandleRelayedAsync(RelayFrame frame)
    {
        var ctx = new DefaultHttpContext();
        var target = frame.Path ?? "/";
        int q = target.IndexOf('?');
        ctx.Request.Method = frame.Method ?? "GET";
        ctx.Request.Path = PathString.FromUriComponent(q < 0 ? target : target[..q]);
        if (q >= 0) ctx.Request.QueryString = new QueryString(target[q..]);
        foreach (var (name, value) in frame.Headers ?? new Dictionary<string, string>())
            ctx.Request.Headers[name] = value;
        ctx.Request.Headers[BrineZo.RelayProtocol.Relay.HeaderVia] = "relay";
        ctx.Request.Body = new MemoryStream(frame.BodyBytes());
        var output = new MemoryStream();
        ctx.Response.Body = output;
        await HandleAsync(ctx, viaRelay: true);
        var headers = new Dictionary<string, string>();
        if (ctx.Response.ContentType is { } type) headers["Content-Type"] = type;
        return new RelayFrame(RelayFrame.KindResponse, frame.Id, Headers: headers,
                              Body: RelayFrame.Encode(output.ToArray()), Status: ctx.Response.StatusCode);
    }

    private async Task HandleAsync(HttpContext ctx, bool viaRelay)
    {
        try
        {
            if (viaRelay) LastViaRelayUtc = DateTime.UtcNow;
            var block = licenceBlock();
            if (block is not null) { await Reply(ctx, 403, new { error = block }); return; }

            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            var body = buffer.ToArray();
            var path = (ctx.Request.Path.Value ?? "").TrimEnd('/').ToLowerInvariant();
            bool post = HttpMethods.IsPost(ctx.Request.Method);

            if (post && path.StartsWith("/api/pair", StringComparison.Ordinal))
            {
                await PairAsync(ctx, path, body, viaRelay);
                return;
            }

            var refusal = devices.Authenticate(ctx.Request, DeviceRegistry.Sha256Hex(body));
            if (refusal is not null) { await Reply(ctx, 401, new { error = refusal }); return; }
            HasClient = true;
            LastActivityUtc = DateTime.UtcNow;
            await BooksAsync(ctx, post, path, body, ctx.Request.Headers["X-Mt-Device"].ToString().Trim());
        }
        catch (FormatException ex)
        {
            await Reply(ctx, 400, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            await Reply(ctx, 500, new { error = ex.Message });
        }
    }

    private static async Task Reply(HttpContext ctx, int status, object value)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }

    private static T? Read<T>(byte[] body) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(body, Json); }
        catch (JsonException) { return null; }
    }

    // ------------------------------------------------------------------ pairing

    private async Task PairAsync(HttpContext ctx, string path, byte[] body, bool viaRelay)
    {
        // Over the internet a phone pairs only when the user allowed it, and only with the Mobile Code.
        if (viaRelay && Relay?.Options.AllowRemotePair != true)
        {
            await Reply(ctx, 403, new { error = "Pairing over the internet is switched off on this computer. Pair on the shop Wi-Fi." });
            return;
        }
        switch (path)
        {
            case "/api/pair":
            {
                var req = Read<PairRequest>(body);
                if (req is null || string.IsNullOrWhiteSpace(req.DeviceId) || string.IsNullOrWhiteSpace(req.PublicKey))
                { await Reply(ctx, 400, new { error = "The pairing request was malformed." }); return; }
                if (viaRelay && !await MobileCodeOk(ctx, req.MobileCode)) return;
                switch (pairing.TryCode(req.Code))
                {
                    case PairCodeResult.Allowed:
                        await Paired(ctx, devices.Register(req.DeviceId, req.DeviceName ?? "Phone", req.PublicKey));
                        return;
                    case PairCodeResult.Wrong:
                        await Reply(ctx, 403, new { error = "Wrong pairing code.", triesLeft = PairingStore.MaxWrongTries - pairing.FailedAttempts });
                        return;
                    case PairCodeResult.TooManyTries:
                        await Reply(ctx, 403, new { error = "Too many wrong codes were tried. Connect again on the computer for a fresh code." });
                        return;
                    default:
                        await Reply(ctx, 410, new { error = "This pairing code is no longer usable. Connect again on the computer for a fresh code." });
                        return;
                }
            }
            case "/api/pair/ask":
            {
                var req = Read<PairAskRequest>(body);
                if (req is null || string.IsNullOrWhiteSpace(req.DeviceId) || string.IsNullOrWhiteSpace(req.PublicKey))
                { await Reply(ctx, 400, new { error = "The pairing request was malformed." }); return; }
                if (!await MobileCodeOk(ctx, req.MobileCode)) return;
                var (pending, refused) = approvals.Open(req.DeviceId, req.DeviceName, req.PublicKey);
                if (pending is null) { await Reply(ctx, 429, new { error = refused }); return; }
                PairRequested?.Invoke(pending);
                await Reply(ctx, 200, new { requestId = pending.Id, expiresUtc = pending.ExpiresUtc });
                return;
            }
            case "/api/pair/email":
            {
                var req = Read<PairEmailRequest>(body);
                if (req is null) { await Reply(ctx, 400, new { error = "The request was malformed." }); return; }
                if (!await MobileCodeOk(ctx, req.MobileCode)) return;
                if (approvals.ClaimBurstSlot() is { } busy) { await Reply(ctx, 429, new { error = busy }); return; }
                if (mailPairCode is null) { await Reply(ctx, 503, new { error = "This computer cannot send email." }); return; }
                try
                {
                    var sentTo = await mailPairCode(pairing.Open());
                    await Reply(ctx, 200, new { sentTo });
                }
                catch (InvalidOperationException ex) { await Reply(ctx, 503, new { error = ex.Message }); }
                return;
            }
            case "/api/pair/confirm":
            {
                var req = Read<PairConfirmRequest>(body);
                if (req is null) { await Reply(ctx, 400, new { error = "The request was malformed." }); return; }
                var outcome = approvals.TryCode(req.RequestId, req.DeviceId, req.Code,
                    p => devices.Register(p.DeviceId, p.DeviceName, p.PublicKey));
                switch (outcome.Result)
                {
                    case PairCodeResult.Allowed when outcome.Token is not null:
                        await Paired(ctx, outcome.Token);
                        return;
                    case PairCodeResult.Wrong:
                        approvals.NoteBadCode();
                        await Reply(ctx, 403, new { error = "Wrong number.", triesLeft = outcome.TriesLeft });
                        return;
                    case PairCodeResult.TooManyTries:
                        approvals.NoteBadCode();
                        await Reply(ctx, 403, new { error = "Too many wrong numbers; ask again." });
                        return;
                    case PairCodeResult.Denied:
                        await Reply(ctx, 403, new { error = "The computer denied this phone." });
                        return;
                    default:
                        await Reply(ctx, 410, new { error = "This request is over; ask again." });
                        return;
                }
            }
            default:
                await Reply(ctx, 404, new { error = "Unknown request." });
                return;
        }
    }

    private async Task Paired(HttpContext ctx, string token)
    {
        HasClient = true;
        LastActivityUtc = DateTime.UtcNow;
        await Reply(ctx, 200, new { token, company = companyNumber });
    }

    /// <summary>Compares the digits given with the Mobile Code; a wrong one counts against the whole server.</summary>
    private async Task<bool> MobileCodeOk(HttpContext ctx, string? given)
    {
        if (approvals.Blocked() is { } blocked && blocked.Contains("Mobile Code"))
        { await Reply(ctx, 429, new { error = blocked }); return false; }
        var digits = new string((given ?? "").Where(char.IsDigit).ToArray());
        if (mobileCode.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digits),
                                                                             Encoding.ASCII.GetBytes(mobileCode)))
            return true;
        approvals.NoteBadCode();
        await Reply(ctx, 403, new { error = "Wrong Mobile Code." });
        return false;
    }

    // ------------------------------------------------------------------ setup

    /// <summary>The service's self-signed certificate, made once and kept under the data root.</summary>
    private static X509Certificate2 LoadOrCreateCertificate(string dataRoot)
    {
        var path = Path.Combine(dataRoot, "sync-cert.pfx");
        if (File.Exists(path))
        {
            try { return X509CertificateLoader.LoadPkcs12FromFile(path, null); } catch { /* made again below */ }
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=BrineZo phone sync", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        var pfx = made.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(dataRoot);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    /// <summary>This computer's address on the local network (the listen address when it is a single one).</summary>
    private string LanAddress()
    {
        if (!ListenAddress.Equals(IPAddress.Any) && !ListenAddress.Equals(IPAddress.IPv6Any)) return ListenAddress.ToString();
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        return address?.ToString() ?? Environment.MachineName;
    }
}
