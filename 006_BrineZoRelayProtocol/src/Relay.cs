using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrineZo.RelayProtocol;

/// <summary>
/// Constants and helpers shared by the relay server, the PC agent and the mobile client — the parts
/// of the relay channel that have to agree byte-for-byte.
/// </summary>
public static class Relay
{
    /// <summary>
    /// Wire version, carried in <see cref="HeaderProtocol"/>.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>The PC's outbound connection. Serial, fingerprint and proof ride the handshake headers.</summary>
    public const string AgentPath = "/agent";

    /// <summary>The mobile endpoint. The serial is NOT in the path — see the note in
    /// <see cref="SiteId"/>.</summary>
    public const string SitePrefix = "/s/";

    public const string HeaderSerial = "X-Mt-Serial";
    public const string HeaderFingerprint = "X-Mt-Fingerprint";
    public const string HeaderTs = "X-Mt-Ts";
    public const string HeaderProof = "X-Mt-Proof";
    public const string HeaderPc = "X-Mt-Pc";
    public const string HeaderProtocol = "X-Mt-Relay";

    /// <summary>
    /// Plain-text reason the relay sends with a refusal.
    /// </summary>
    public const string HeaderReason = "X-Mt-Reason";

    /// <summary>
    /// Marks a request as having come through the relay rather than the local network.
    /// </summary>
    public const string HeaderVia = "X-Mt-Via";

    /// <summary>Request headers the relay passes on to the PC.</summary>
    public static readonly string[] ForwardedRequestHeaders =
        ["Authorization", "X-Mt-Device", "X-Mt-Ts", "X-Mt-Nonce", "X-Mt-Sig", "Content-Type", "Accept"];

    /// <summary>Response headers the relay passes back to the client.</summary>
    public static readonly string[] ForwardedResponseHeaders = ["Content-Type"];

    /// <summary>
    /// The window applies both ways because of Duration(). A timestamp 10 minutes behind or 10
    /// minutes ahead is still accepted.
    /// </summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(10);

    /// <summary>The serial reduced to its digits.</summary>
    public static string NormalizeSerial(string serial) =>
        new string((serial ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// The site id for a serial: a one-way digest. It addresses the endpoint and keeps the serial
    /// off the URL. It is <b>not</b> a credential: the proof HMAC and the fingerprint are what
    /// authenticate.
    /// </summary>
    public static string SiteId(string serial)
    {
        var digits = NormalizeSerial(serial);
        // A serial with no digits yields an empty id rather than a hash of the bare tag.
        if (digits.Length == 0) return "";
        // The domain tag keeps the id from colliding with any other hash derived from the same serial.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ralbevel-relay-site|v1|" + digits));
        // The hex digest is cut to 32 hex characters, which is 128 of the 256 bits. The server,
        // the agent and the mobile client must cut it the same way.
        return Convert.ToHexStringLower(hash)[..32];
    }

    /// <summary>The public URL of a site's mobile endpoint on the given relay host.</summary>
    public static string SiteUrl(string relayHost, string serial) =>
        "https://" + relayHost.Trim().TrimEnd('/') + SitePrefix + SiteId(serial);

    /// <summary>
    /// The HMAC proof: HMAC-SHA256 keyed with the domain tag and the digits of the mobile code,
    /// over the normalized serial and the timestamp.
    /// </summary>
    public static string Proof(string mobileCode, string serial, long unixSeconds)
    {
        // The key uses only the code's digits, so spacing or dashes in the typed code do not
        // change the proof. Changing the tag or "v1" invalidates every proof already issued.
        var key = Encoding.UTF8.GetBytes("ralbevel-relay-agent|v1|" + new string((mobileCode ?? "").Where(char.IsDigit).ToArray()));
        // The message is "digits|seconds", for example "12345|1700000000". Both sides must format
        // it identically.
        var msg = Encoding.UTF8.GetBytes($"{NormalizeSerial(serial)}|{unixSeconds}");
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, msg));
    }

    /// <summary>Constant-time proof check. A timing side channel on the code check would turn
    /// the relay into an oracle for guessing it.</summary>
    public static bool ProofMatches(string presented, string mobileCode, string serial, long unixSeconds)
    {
        var expected = Proof(mobileCode, serial, unixSeconds);
        // Trimming and lowercasing accept a proof sent in uppercase hex. The length check runs
        // first because FixedTimeEquals returns false on a length mismatch anyway.
        var given = (presented ?? "").Trim().ToLowerInvariant();
        return given.Length == expected.Length
               && CryptographicOperations.FixedTimeEquals(
                   Encoding.ASCII.GetBytes(given), Encoding.ASCII.GetBytes(expected));
    }

    public static bool TimestampFresh(long unixSeconds)
    {
        // Times are in UTC, so local time zones play no part in the skew.
        var skew = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        return skew.Duration() <= MaxClockSkew;
    }
}
