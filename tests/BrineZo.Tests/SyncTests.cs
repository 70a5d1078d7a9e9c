/*
 * Runs a real SyncHost over HTTPS on the loopback address against a temporary data root, and
 * drives it the way a phone would: pairing by code or by approval, then sending requests signed
 * with the phone's ECDSA key. DataRoot writes company.json and, when asked, a SQLite company-year
 * database seeded the way the program seeds one. The Books factory opens that same file so tests
 * can check what the host saved. Every host test stops the host in a finally block, which releases
 * its listener even when an assertion fails. The relay test adds a relay server inside the test
 * process and checks that a phone reaches the host through it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Licensing;
using BrineZo.RelayProtocol;
using BrineZo.Sync;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrineZo.Tests;

public class SyncTests
{
    /// <summary>
    /// Used both to derive the mobile code through MobileCode.For and, in the relay test, to name
    /// the host's site on the relay.
    /// </summary>
    private const string Serial = "941720831";

    /// <summary>A phone as the host sees it: its own key, its token once paired, signed requests.</summary>
    private sealed class Phone : IDisposable
    {
        /// <summary>
        /// P-256 key. The host gets its public half in SubjectPublicKeyInfo form when the phone
        /// pairs, and checks request signatures against it.
        /// </summary>
        public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// The random eight-character suffix gives each Phone its own device id, so two phones in
        /// one test pair as different devices.
        /// </summary>
        public readonly string DeviceId = "phone-" + Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// Filled in from a pairing response. Until then, requests carry "Bearer " with nothing
        /// after it.
        /// </summary>
        public string Token = "";
        public readonly HttpClient Http;

        public Phone(string certSha256 = "")
        {
            // The callback accepts a certificate only when the lowercase hex SHA-256 of its raw
            // bytes equals certSha256, in place of the usual validation. CertOf produces the hash
            // in the same form.
            var handler = new HttpClientHandler
            {
                // The phone pins the certificate the QR names.
                ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                    cert is not null && Convert.ToHexStringLower(SHA256.HashData(cert.RawData)) == certSha256,
            };
            // The timeout stops a stalled host from hanging the test run.
            Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        }

        public string PublicKey => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

        /// <summary>
        /// mobileCode stays null for local pairing and is serialised as null. The relay test fills
        /// it in.
        /// </summary>
        public Task<HttpResponseMessage> Pair(string baseUrl, string code, string? mobileCode = null) =>
            Http.PostAsync(baseUrl + "/api/pair", Body(new { code, mobileCode, deviceName = "Test phone", deviceId = DeviceId, publicKey = PublicKey }));

        /// <summary>
        /// Sends the bearer token, device id, timestamp and a fresh nonce as headers, plus a
        /// signature over DeviceRegistry.SigningString of the method, path, timestamp, nonce and
        /// body hash. Setting sign to false sends an empty signature, and ts lets a test backdate
        /// the timestamp.
        /// </summary>
        public Task<HttpResponseMessage> Send(string baseUrl, HttpMethod method, string path, object? value = null,
                                              bool sign = true, long? ts = null)
        {
            // Without a value the body is empty but is still hashed, so GET signatures cover an
            // empty body.
            var body = value is null ? [] : JsonSerializer.SerializeToUtf8Bytes(value);
            var msg = new HttpRequestMessage(method, baseUrl + path);
            if (value is not null) msg.Content = new ByteArrayContent(body) { Headers = { { "Content-Type", "application/json" } } };
            // A backdated ts is still signed correctly, which leaves the clock check as the only
            // reason the host can refuse it.
            var stamp = (ts ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
            var nonce = Guid.NewGuid().ToString("N");
            // TryAddWithoutValidation sends the header even while Token is still empty.
            msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            msg.Headers.Add("X-Mt-Device", DeviceId);
            msg.Headers.Add("X-Mt-Ts", stamp);
            msg.Headers.Add("X-Mt-Nonce", nonce);
            // Only path is signed, not baseUrl, so the relay site prefix in the relay test is not
            // part of the signature.
            var signing = DeviceRegistry.SigningString(method.Method, path, stamp, nonce, DeviceRegistry.Sha256Hex(body));
            // IEEE P1363 format is r followed by s at fixed length (64 bytes for P-256) rather
            // than DER.
            msg.Headers.Add("X-Mt-Sig", sign ? Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(signing),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) : "");
            return Http.SendAsync(msg);
        }

        public void Dispose() { Http.Dispose(); Key.Dispose(); }
    }

    private static StringContent Body(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// The JsonDocument is not disposed, which keeps the returned RootElement usable after this
    /// method returns.
    /// </summary>
    private static async Task<JsonElement> JsonOf(HttpResponseMessage r) =>
        JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Each call opens a new context on the file through DbKey.ConnString, so tests read the same
    /// database the host writes.
    /// </summary>
    private sealed class Books(string path) : IDbContextFactory<BrineZoDbContext>
    {
        public BrineZoDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(path)).Options);
    }

    /// <summary>
    /// The company folder "1" and the year folder "20252026" match the directories DataRoot creates
    /// and the year listed in company.json.
    /// </summary>
    private static string DbPath(string root) => Path.Combine(root, "1", "20252026", "manditally.db");

    /// <summary>A data root with one company; with its books, made as the program makes a company year.</summary>
    private static string DataRoot(bool books = false)
    {
        // A fresh directory per test keeps one test's certificate and stored host files away from
        // another.
        var root = Directory.CreateTempSubdirectory("sync").FullName;
        Directory.CreateDirectory(Path.Combine(root, "1", "20252026"));
        // Without books, only the folders and company.json exist, which is enough for pairing and
        // listing companies.
        if (books)
        {
            using var db = new Books(DbPath(root)).CreateDbContext();
            db.Database.EnsureCreated();
            // The schema is created, then patched, then seeded. Receipt later expects a CASH
            // account and a GENERAL account among the accounts.
            SchemaPatch.Apply(db);
            SeedData.EnsureSeeded(db, 2025);
            SeedData.EnsureAccountGroups(db);
            SeedData.EnsureSystemAccounts(db);
        }
        // The folder name and start year here match the year directory made above and the 2025
        // seeding.
        File.WriteAllText(Path.Combine(root, "1", "company.json"), JsonSerializer.Serialize(new
        {
            Name = "Test Traders", Number = "1", CurrentFyStartYear = 2025,
            FinancialYears = new[] { new { StartYear = 2025, Folder = "20252026", Period = "01-04-2025 to 31-03-2026" } },
        }));
        return root;
    }

    private static async Task<SyncHost> StartHost(string root, Func<string?>? licenceBlock = null, RelayOptions? relay = null)
    {
        var host = new SyncHost { ListenAddress = IPAddress.Loopback };
        // Without a licence block the callback returns null, which these tests treat as no block.
        await host.StartAsync(root, MobileCode.For(Serial), "1", 0, licenceBlock ?? (() => null), relay, null);
        return host;
    }

    /// <summary>The certificate hash the QR carries, read from the certificate the host keeps.</summary>
    private static string CertOf(string root) => Convert.ToHexStringLower(SHA256.HashData(
        System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(root, "sync-cert.pfx"), null).RawData));

    [Fact]
    public async Task Phone_pairs_by_the_qr_code_and_signed_requests_pass()
    {
        var root = DataRoot();
        var host = await StartHost(root);
        try
        {
            using var phone = new Phone(CertOf(root));
            Assert.True(host.PairWindowOpen);
            Assert.NotEmpty(host.QrPng());

            // The wrong code is chosen so it always differs from the real one.
            var wrong = await phone.Pair(host.HttpsUrl, host.PairCode == "000000" ? "111111" : "000000");
            Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
            Assert.Equal(1, host.FailedPairAttempts);

            var paired = await phone.Pair(host.HttpsUrl, host.PairCode);
            Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
            phone.Token = (await JsonOf(paired)).GetProperty("token").GetString()!;
            Assert.True(host.HasClient);
            Assert.False(host.PairWindowOpen);   // one phone only

            var list = await phone.Send(host.HttpsUrl, HttpMethod.Get, "/api/companies");
            Assert.Equal(HttpStatusCode.OK, list.StatusCode);
            Assert.Equal("Test Traders", (await JsonOf(list))[0].GetProperty("name").GetString());

            // An unsigned request carries a valid token and headers, yet it is still refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await phone.Send(host.HttpsUrl, HttpMethod.Get, "/api/companies", sign: false)).StatusCode);
            // The request is correctly signed but thirty minutes old, and the error message must
            // name the clock.
            var stale = await phone.Send(host.HttpsUrl, HttpMethod.Get, "/api/companies",
                                         ts: DateTimeOffset.UtcNow.AddMinutes(-30).ToUnixTimeSeconds());
            Assert.Equal(HttpStatusCode.Unauthorized, stale.StatusCode);
            Assert.Contains("clock", (await JsonOf(stale)).GetProperty("error").GetString());
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task Fifth_wrong_pairing_code_closes_the_window()
    {
        var root = DataRoot();
        var host = await StartHost(root);
        try
        {
            using var phone = new Phone(CertOf(root));
            var wrongCode = host.PairCode == "000000" ? "111111" : "000000";
            // Exactly MaxWrongTries wrong codes close the window, and after that the right code is
            // refused too.
            for (int i = 0; i < PairingStore.MaxWrongTries; i++)
                Assert.Equal(HttpStatusCode.Forbidden, (await phone.Pair(host.HttpsUrl, wrongCode)).StatusCode);
            Assert.False(host.PairWindowOpen);
            Assert.NotEqual(HttpStatusCode.OK, (await phone.Pair(host.HttpsUrl, host.PairCode)).StatusCode);
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task A_licence_block_refuses_every_request()
    {
        var root = DataRoot();
        // The block returns a message instead of null, and that message makes the host refuse
        // requests.
        var host = await StartHost(root, () => "This computer's licence is not valid right now.");
        try
        {
            using var phone = new Phone(CertOf(root));
            var r = await phone.Pair(host.HttpsUrl, host.PairCode);
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
            Assert.Contains("licence", (await JsonOf(r)).GetProperty("error").GetString());
            // The refusal leaves the pairing window open.
            Assert.True(host.PairWindowOpen);
        }
        finally { await host.StopAsync(); }
    }

    /// <summary>A receipt from the phone: cash received from the first other general account.</summary>
    private static async Task<VoucherRequest> Receipt(Phone phone, string baseUrl, string clientRef)
    {
        // Accounts come through the signed API, so the phone must already be paired. First throws
        // if no account of the wanted kind exists.
        var accounts = (await JsonOf(await phone.Send(baseUrl, HttpMethod.Get, "/api/accounts?company=1"))).EnumerateArray().ToList();
        long Id(Func<JsonElement, bool> pick) => accounts.First(pick).GetProperty("id").GetInt64();
        var cash = Id(a => a.GetProperty("kind").GetString() == "CASH");
        var other = Id(a => a.GetProperty("kind").GetString() == "GENERAL");
        // A receipt of 500 from the other account into cash, dated inside the seeded financial
        // year and tagged with clientRef.
        return new VoucherRequest("1", DocTypes.Receipt, "2025-06-01", cash, "From the phone",
                                  [new VoucherLineReq(other, 500m, null)], clientRef);
    }

    [Fact]
    public async Task Signed_voucher_posts_once_as_an_unreviewed_mobile_entry()
    {
        var root = DataRoot(books: true);
        var host = await StartHost(root);
        try
        {
            using var phone = new Phone(CertOf(root));
            phone.Token = (await JsonOf(await phone.Pair(host.HttpsUrl, host.PairCode))).GetProperty("token").GetString()!;
            var voucher = await Receipt(phone, host.HttpsUrl, "ref-1");

            var first = await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/voucher", voucher);
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            var again = await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/voucher", voucher);
            // The second send reuses the same ClientRef and gets back exactly the same body, and
            // the checks below show only one document was saved.
            Assert.Equal(await first.Content.ReadAsStringAsync(), await again.Content.ReadAsStringAsync());

            var documents = new DocumentService(new Books(DbPath(root)));
            // The receipt appears only in the mobile-only list, so mobile entries stay out of the
            // normal list until they are reviewed.
            var inbox = Assert.Single(await documents.GetListAsync(DocTypes.Receipt, mobileOnly: true));
            Assert.Equal(500m, inbox.GrandTotal);
            Assert.Empty(await documents.GetListAsync(DocTypes.Receipt));

            // A new ClientRef keeps this from being answered from the first result, and its date
            // falls outside the 2025-26 year, so it is refused with 422.
            var refused = await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/voucher", voucher with { ClientRef = "ref-2", Date = "2030-06-01" });
            Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task Voucher_sent_again_while_the_first_is_saving_posts_once()
    {
        var root = DataRoot(books: true);
        var host = await StartHost(root);
        try
        {
            using var phone = new Phone(CertOf(root));
            phone.Token = (await JsonOf(await phone.Pair(host.HttpsUrl, host.PairCode))).GetProperty("token").GetString()!;
            var voucher = await Receipt(phone, host.HttpsUrl, "retry-1");

            // Four identical requests run at once. All must succeed, and only one document may be
            // created.
            var answers = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/voucher", voucher)));
            Assert.All(answers, a => Assert.Equal(HttpStatusCode.OK, a.StatusCode));
            Assert.Single(await new DocumentService(new Books(DbPath(root))).GetListAsync(DocTypes.Receipt, mobileOnly: true));
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public void Idempotency_store_that_cannot_write_its_file_says_so()
    {
        var root = Directory.CreateTempSubdirectory("idem").FullName;
        // A directory standing at the store's temporary file path makes the write fail, and Save
        // must throw rather than carry on.
        Directory.CreateDirectory(Path.Combine(root, "sync-idempotency.json.tmp"));
        Assert.ThrowsAny<Exception>(() => new IdempotencyStore(root).Save("phone:1", "{}"));
    }

    [Fact]
    public async Task Approval_pairing_needs_the_mobile_code_and_the_number_shown_on_the_computer()
    {
        var root = DataRoot();
        var host = await StartHost(root);
        PendingPair? asked = null;
        // PairRequested hands over each PendingPair. Capturing it lets the test read the number
        // shown on the computer.
        host.PairRequested += p => asked = p;
        try
        {
            using var phone = new Phone(CertOf(root));
            var ask = new { mobileCode = MobileCode.For(Serial), deviceName = "Field phone", deviceId = phone.DeviceId, publicKey = phone.PublicKey };
            // A wrong mobile code is refused outright.
            Assert.Equal(HttpStatusCode.Forbidden, (await phone.Http.PostAsync(host.HttpsUrl + "/api/pair/ask", Body(ask with { mobileCode = "1" }))).StatusCode);
            var opened = await JsonOf(await phone.Http.PostAsync(host.HttpsUrl + "/api/pair/ask", Body(ask)));
            Assert.NotNull(asked);
            var requestId = opened.GetProperty("requestId").GetString();

            // The wrong number is chosen so it always differs from the one shown.
            var wrongNumber = asked!.CheckNumber == "000000" ? "111111" : "000000";
            var confirm = (string code) => phone.Http.PostAsync(host.HttpsUrl + "/api/pair/confirm",
                Body(new { requestId, deviceId = phone.DeviceId, code }));
            Assert.Equal(HttpStatusCode.Forbidden, (await confirm(wrongNumber)).StatusCode);
            var paired = await confirm(asked.CheckNumber);
            Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
            phone.Token = (await JsonOf(paired)).GetProperty("token").GetString()!;
            Assert.Equal(PairDecision.Allowed, asked.Decision);
            Assert.Equal(HttpStatusCode.OK, (await phone.Send(host.HttpsUrl, HttpMethod.Get, "/api/companies")).StatusCode);

            // A request the user denies on the computer gives no token.
            using var other = new Phone(CertOf(root));
            // The handler replaces asked with this second PendingPair, so DenyPair acts on the
            // second request. The refused confirm then uses the right number, which shows the
            // denial alone blocks it.
            var second = await JsonOf(await other.Http.PostAsync(host.HttpsUrl + "/api/pair/ask",
                Body(ask with { deviceId = other.DeviceId, publicKey = other.PublicKey })));
            host.DenyPair(asked!.Id);
            Assert.Equal(PairDecision.Denied, asked.Decision);
            var denied = await other.Http.PostAsync(host.HttpsUrl + "/api/pair/confirm",
                Body(new { requestId = second.GetProperty("requestId").GetString(), deviceId = other.DeviceId, code = asked.CheckNumber }));
            Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task Phone_login_checks_the_company_password()
    {
        var root = DataRoot(books: true);
        using (var db = new Books(DbPath(root)).CreateDbContext())
        {
            // Existing security settings are cleared first so the two added keys do not clash with
            // seeded ones.
            db.Settings.RemoveRange(db.Settings.Where(x => x.Key.StartsWith("security.")));
            db.Settings.Add(new BrineZo.Domain.Entities.Setting { Key = "security.enabled", Value = "1" });
            // The stored hash comes from the same Security.Hash the host must check the password
            // against.
            db.Settings.Add(new BrineZo.Domain.Entities.Setting { Key = "security.password_hash", Value = BrineZo.Ui.Security.Hash("open sesame") });
            db.SaveChanges();
        }
        var host = await StartHost(root);
        try
        {
            using var phone = new Phone(CertOf(root));
            phone.Token = (await JsonOf(await phone.Pair(host.HttpsUrl, host.PairCode))).GetProperty("token").GetString()!;
            Assert.Equal(HttpStatusCode.Forbidden, (await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/verify", new VerifyRequest("1", 2025, "wrong"))).StatusCode);
            var ok = await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/verify", new VerifyRequest("1", 2025, "open sesame"));
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            // Company "9" does not exist in the data root, so the host answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await phone.Send(host.HttpsUrl, HttpMethod.Post, "/api/verify", new VerifyRequest("9", null, ""))).StatusCode);
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task Through_the_relay_a_paired_phone_reaches_the_host_and_a_wrong_proof_is_refused()
    {
        await using var relayServer = RelayServer.RelayStandIn.Build(0);
        // The relay runs inside the test process, and the test uses the first URL it listens on.
        await relayServer.StartAsync();
        var relayHost = relayServer.Urls.First().TrimEnd('/');
        var options = new RelayOptions(relayHost, Serial, "mg=a|vol=b|mac=c", MobileCode.For(Serial), "Shop PC", AllowRemotePair: true);
        var root = DataRoot(books: true);
        var host = await StartHost(root, relay: options);
        try
        {
            using var phone = new Phone(CertOf(root));
            // Polls every 50 ms, up to 600 times (30 seconds), for the host's relay agent to
            // connect.
            for (int i = 0; i < 600 && !host.Relay!.IsConnected; i++) await Task.Delay(50);
            Assert.True(host.Relay!.IsConnected);
            // The phone uses the site URL as its base, so every request below goes through the
            // relay.
            var site = relayHost + Relay.SitePrefix + Relay.SiteId(Serial);

            // Pairing through the relay needs the Mobile Code as well as the pairing code.
            Assert.Equal(HttpStatusCode.Forbidden, (await phone.Pair(site, host.PairCode, "12345678")).StatusCode);
            var paired = await phone.Pair(site, host.PairCode, MobileCode.For(Serial));
            Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
            phone.Token = (await JsonOf(paired)).GetProperty("token").GetString()!;

            // Receipt fetches the accounts through the relay as well.
            var posted = await phone.Send(site, HttpMethod.Post, "/api/voucher", await Receipt(phone, site, "via-relay"));
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            Assert.Single(await new DocumentService(new Books(DbPath(root))).GetListAsync(DocTypes.Receipt, mobileOnly: true));
            // The host records when it last served a request through the relay.
            Assert.True(host.LastViaRelayUtc > DateTime.UtcNow.AddMinutes(-1));

            // A second agent with a wrong mobile code. Its handler returns each frame unchanged,
            // and the relay must refuse it with a reason that mentions proof.
            var wrongProof = new RelayAgent(options with { MobileCode = "00000000" }, f => Task.FromResult(f));
            wrongProof.Start();
            for (int i = 0; i < 600 && wrongProof.LastRefusal is null; i++) await Task.Delay(50);
            await wrongProof.StopAsync();
            Assert.False(wrongProof.IsConnected);
            Assert.Contains("proof", wrongProof.LastRefusal);
        }
        finally
        {
            // The host stops before the relay server.
            await host.StopAsync();
            await relayServer.StopAsync();
        }
    }
}
