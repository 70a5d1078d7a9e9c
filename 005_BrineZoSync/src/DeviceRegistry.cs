using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace BrineZo.Sync;

/// <summary>The phones allowed to talk to this computer.</summary>
public sealed class DeviceRegistry
{
    // ---------------------------------------------------------------- constants

    /// <summary>How far apart the phone's clock and this computer's clock may be (HL-305).</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(10);

    // ---------------------------------------------------------------- data

    private readonly string path;
    /// <summary>
    /// Keys are compared ordinally, so device ids that differ only in case are separate devices.
    /// </summary>
    private readonly ConcurrentDictionary<string, Device> byId =
        new(StringComparer.Ordinal);

    // Remembers the nonce of every signed request, for as long as the clock window still covers
    // them, so a copied request cannot be replayed (HL-303).
    private readonly ConcurrentDictionary<string, DateTime> nonces =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Serialises file writes only; the dictionaries themselves are concurrent and are not guarded
    /// by this lock.
    /// </summary>
    private readonly object fileLock = new();
    private DateTime lastSeenPersistedUtc = DateTime.MinValue;

    public DeviceRegistry(string dataRoot)
    {
        // A failure here is not reported; Load then finds no file and the registry starts empty.
        try { Directory.CreateDirectory(dataRoot); } catch { }
        path = Path.Combine(dataRoot, "mobile-devices.json");
        Load();
    }

    /// <summary>Every phone that has been paired, most recently seen first.</summary>
    public IReadOnlyList<Device> Devices =>
        byId.Values.OrderByDescending(d => d.LastSeenUtc).ToList();

    // ---------------------------------------------------------------- pairing

    /// <summary>Stores a phone whose scanner has approved it, and returns its token.</summary>
    /// <remarks>
    /// <para>
    /// The device id is generated on the phone and sent with every request.
    /// </para>
    /// <para>
    /// Registering the same device id again replaces the earlier key and token rather than adding
    /// a second row, so a phone that has been wiped and paired again does not leave a dead row
    /// behind.
    /// </para>
    /// </remarks>
    public string Register(string deviceId, string deviceName, string publicKeySpkiBase64)
    {
        // A key the phone would never be able to sign with would lock it out with a message
        // nobody can act on, so it is checked now rather than on the first request (HL-327).
        using (var ec = ECDsa.Create())
        {
            // Both a base64 error and a key that will not import end up as the same
            // ArgumentException, which PairApprovals turns into a refusal.
            try { ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _); }
            catch (Exception ex) { throw new ArgumentException("The phone sent an unusable key.", ex); }
        }

        // 32 random bytes give a 43-character token with the padding stripped. Only its SHA-256 is
        // stored, so the returned string is the only copy.
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        var now = DateTime.UtcNow;
        // Replacing the whole record also resets PairedUtc and clears Revoked, so pairing a
        // revoked phone again brings it back.
        byId[deviceId] = new Device(
            deviceId, deviceName, publicKeySpkiBase64,
            Sha256Hex(Encoding.ASCII.GetBytes(token)), now, now, false);
        Persist();
        return token;
    }

    /// <summary>Cuts a phone off without deleting the record of it having been on the network.</summary>
    public bool Revoke(string deviceId)
    {
        if (!byId.TryGetValue(deviceId, out var dev)) return false;
        // The record is replaced rather than removed, so the phone still shows in Devices and a
        // later Register can overwrite it.
        byId[deviceId] = dev with { Revoked = true };
        Persist();
        return true;
    }

    // ---------------------------------------------------------------- authentication

    /// <summary>Checks that a request really comes from the phone it says it comes from.</summary>
    /// <returns>
    /// <c>null</c> when the request may proceed; otherwise a message explaining why it may not.
    /// The phone can show the messages as they are - the one about pairing is also the response
    /// a request whose token is wrong gets, so an attacker learns nothing from them.
    /// </returns>
    public string? Authenticate(HttpRequest http, string bodySha256Hex)
    {
        // The "Bearer " prefix is optional; a bare token in the header is accepted the same way.
        var auth = http.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            auth = auth["Bearer ".Length..];
        auth = auth.Trim();

        var deviceId = http.Headers["X-Mt-Device"].ToString().Trim();
        var tsRaw = http.Headers["X-Mt-Ts"].ToString().Trim();
        var nonce = http.Headers["X-Mt-Nonce"].ToString().Trim();
        var sig = http.Headers["X-Mt-Sig"].ToString().Trim();

        // A missing token or device id gets the pairing message, the same one as an unknown device
        // or a wrong token, so these cases cannot be told apart.
        if (auth.Length == 0 || deviceId.Length == 0)
            return "This phone is not paired with the computer. Scan the QR on the computer to pair.";
        if (tsRaw.Length == 0 || nonce.Length == 0 || sig.Length == 0)
            return "Please update the Ralbevel mobile app - this version can no longer connect.";

        // Only the id lookup and the token check decide pairing; an unknown id and a revoked one
        // give the same answer.
        if (!byId.TryGetValue(deviceId, out var dev) || dev.Revoked)
            return "This phone is not paired with the computer. Scan the QR on the computer to pair.";

        // Hashed before being compared, so both sides are the same length and the comparison
        // takes the same time whatever the token is.
        var tokenHash = Sha256Hex(Encoding.ASCII.GetBytes(auth));
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(tokenHash),
                Encoding.ASCII.GetBytes(dev.TokenHash)))
        {
            return "This phone is not paired with the computer. Scan the QR on the computer to pair.";
        }

        // The timestamp is Unix seconds. It is checked only after the token, so a malformed value
        // is reported only to a caller who already holds a valid token.
        if (!long.TryParse(tsRaw, out var ts))
            return "The request from the phone was malformed.";

        // Duration() makes the check two-sided: a timestamp 10 minutes ahead is refused just like
        // one 10 minutes behind.
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(ts);
        if (age.Duration() > MaxClockSkew)
        {
            // A message the phone can show, never a bare status code
            return "The phone's clock and the computer's clock differ by more than 10 minutes. " +
                   "Set both to the correct time.";
        }

        // Caps the key length stored in the nonce table so one request cannot grow it with a huge
        // header.
        if (nonce.Length > 128)
            return "The request from the phone was malformed.";

        // The nonce must not be seen twice within the window the clock check allows, or a
        // signed request could simply be copied and played back (HL-303).
        PruneNonces();
        // The nonce is recorded before the signature is checked, so a request with a bad signature
        // still uses up its nonce. The key is scoped by device, so two phones may reuse the same
        // nonce.
        if (!nonces.TryAdd(deviceId + ":" + nonce, DateTime.UtcNow))
            return "A repeated request was refused.";

        // The signature covers the path and the body too, not just the headers, so a captured
        // request cannot be aimed at a different endpoint or given a different body (HL-303).
        var signing = SigningString(
            http.Method, http.GetEncodedPathAndQuery(), tsRaw, nonce, bodySha256Hex);
        // A signature that is not valid base64 throws inside VerifySignature and counts as a
        // mismatch.
        if (!VerifySignature(dev.PublicKey, signing, sig))
        {
            // Right token, wrong key: a stolen token is no use on its own (HL-328)
            return "This phone's key does not match the one registered here. Pair the phone again.";
        }

        // Reached only when every check has passed, so last-seen never moves for a refused
        // request.
        TouchLastSeen(dev);
        return null;
    }

    /// <summary>The string every signature in HL-303 is made over.</summary>
    /// <remarks>
    /// Five parts, joined with newlines, so any change to the method, path, timestamp, nonce or
    /// body is caught on the receiving side rather than accepted (HL-303).
    /// </remarks>
    public static string SigningString(
        string method, string encodedPathAndQuery, string ts, string nonce, string bodySha256Hex)
    {
        // The method is upper-cased and the body hash lower-cased, so "post" with an upper-case
        // hash signs the same as "POST" with a lower-case one. The path, timestamp and nonce are
        // used exactly as received.
        ReadOnlySpan<string> parts =
        [
            method.ToUpperInvariant(),
            encodedPathAndQuery,
            ts,
            nonce,
            bodySha256Hex.ToLowerInvariant(),
        ];
        // No part is escaped, so the phone must join the same five strings with a single '\n' and
        // no trailing newline.
        return string.Join('\n', parts);
    }

    /// <summary>Hex SHA-256 of <paramref name="data"/>, in the case the phone produces.</summary>
    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    private static bool VerifySignature(string publicKeySpkiBase64, string message, string sigBase64)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // Expects the raw 64-byte r||s form that P-256 produces, not DER; a DER signature
            // fails verification.
            return ec.VerifyData(
                Encoding.UTF8.GetBytes(message),
                Convert.FromBase64String(sigBase64),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            // A key that will not parse is treated like any other who cannot sign (HL-327)
            return false;
        }
    }

    private void PruneNonces()
    {
        // Only pruned once the table has grown, so most requests skip the scan.
        if (nonces.Count < 2000) return;
        // Keeps entries for twice the skew window (20 minutes), so any timestamp that still passes
        // the clock check has its nonce remembered.
        var cutoff = DateTime.UtcNow - MaxClockSkew - MaxClockSkew;
        // The snapshot is taken with ToList before removing, so concurrent adds do not disturb the
        // loop.
        foreach (var key in nonces.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
            nonces.TryRemove(key, out _);
    }

    private void TouchLastSeen(Device dev)
    {
        var now = DateTime.UtcNow;
        // Only replaces the record if it still matches the snapshot taken at the start of the
        // request, so a Revoke or re-pairing that lands mid-request is kept.
        if (!byId.TryUpdate(dev.DeviceId, dev with { LastSeenUtc = now }, dev)) return;
        // The settings screen reads this, but writing the file on every request would be
        // too much for a constantly changing value, so it is flushed at most once a minute.
        if (now - lastSeenPersistedUtc > TimeSpan.FromMinutes(1))
        {
            // The timestamp is read and set without a lock, so two requests at once may both
            // persist; that only costs an extra write.
            lastSeenPersistedUtc = now;
            Persist();
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private void Load()
    {
        try
        {
            if (!File.Exists(path)) return;
            // A missing file or null JSON leaves the registry empty. Entries with an empty id are
            // skipped, and a later duplicate id overwrites an earlier one.
            var list = JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(path));
            if (list is null) return;
            foreach (var d in list)
                if (!string.IsNullOrEmpty(d.DeviceId)) byId[d.DeviceId] = d;
        }
        catch { /* a registry that cannot be read is the same as one nothing has paired with */ }
    }

    private void Persist()
    {
        lock (fileLock)
        {
            try
            {
                // The full list is written to a temp file first, so a crash during serialisation
                // leaves the old file as it was.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(
                    byId.Values.OrderBy(d => d.PairedUtc).ToList(),
                    new JsonSerializerOptions { WriteIndented = true }));
                // The Copy is not atomic: a crash part-way through can leave a torn file, which
                // Load then reads as empty.
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
            }
            catch { /* a failed write leaves the previous file in place */ }
        }
    }

    /// <summary>One paired phone.</summary>
    public sealed record Device(
        string DeviceId,
        string Name,
        string PublicKey,
        string TokenHash,
        DateTime PairedUtc,
        DateTime LastSeenUtc,
        bool Revoked);
}
