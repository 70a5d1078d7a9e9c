/*
 * Checks how DeviceRegistry accepts or refuses requests from paired devices. A device registers
 * the public half of a P-256 ECDSA key and receives a bearer token. Each request then carries the
 * token, the device id, a timestamp, a nonce and a signature over DeviceRegistry.SigningString.
 * Request builds such a POST on a DefaultHttpContext. Authenticate returns null when it accepts a
 * request and a message when it refuses one.
 */
using System.Security.Cryptography;
using System.Text;
using BrineZo.Sync;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BrineZo.Tests;

public class DeviceRegistryTests
{
    private static DefaultHttpContext Request(string token, string device, string? sigOf, ECDsa? key,
        string nonce, byte[] body)
    {
        var ctx = new DefaultHttpContext();
        var r = ctx.Request;
        r.Method = "POST";
        r.Path = "/api/voucher";
        // The timestamp is the current Unix time in seconds, taken when the request is built, so
        // it is fresh when Authenticate runs right after.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        r.Headers.Authorization = "Bearer " + token;
        r.Headers["X-Mt-Device"] = device;
        r.Headers["X-Mt-Ts"] = ts;
        r.Headers["X-Mt-Nonce"] = nonce;
        // The signing string is built from exactly the values placed in the headers, plus the
        // SHA-256 hex of the body.
        var signing = DeviceRegistry.SigningString("POST", "/api/voucher", ts, nonce, DeviceRegistry.Sha256Hex(body));
        // With a key, the UTF-8 signing string is signed with SHA-256 in IEEE P1363 form,
        // fixed-length r then s (64 bytes for P-256), and base64-encoded. Without a key, sigOf or
        // an empty string is sent.
        r.Headers["X-Mt-Sig"] = key is null ? sigOf ?? "" : Convert.ToBase64String(key.SignData(
            Encoding.UTF8.GetBytes(signing), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return ctx;
    }

    [Fact]
    public void Signed_request_passes_once_and_its_replay_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var reg = new DeviceRegistry(Directory.CreateTempSubdirectory("sync").FullName);
        var token = reg.Register("phone-1", "Test phone", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        var body = Encoding.UTF8.GetBytes("{}");
        var hash = DeviceRegistry.Sha256Hex(body);

        Assert.Null(reg.Authenticate(Request(token, "phone-1", null, key, "n1", body).Request, hash));
        // The same nonce "n1" is sent a second time with a valid signature, so the only reason to
        // refuse it is the nonce already having been seen.
        Assert.Equal("A repeated request was refused.",
            reg.Authenticate(Request(token, "phone-1", null, key, "n1", body).Request, hash));
    }

    [Fact]
    public void Unsigned_or_wrongly_signed_request_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var reg = new DeviceRegistry(Directory.CreateTempSubdirectory("sync").FullName);
        var token = reg.Register("phone-1", "Test phone", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        var body = Encoding.UTF8.GetBytes("{}");
        var hash = DeviceRegistry.Sha256Hex(body);

        // Each case uses a new nonce, so none of these refusals can come from replay. An empty
        // signature gets a message that mentions "update".
        Assert.Contains("update", reg.Authenticate(Request(token, "phone-1", "", null, "n1", body).Request, hash));
        Assert.Contains("key does not match",
            reg.Authenticate(Request(token, "phone-1", null, other, "n2", body).Request, hash));
        Assert.Contains("not paired", reg.Authenticate(Request("wrong", "phone-1", null, key, "n3", body).Request, hash));
    }
}
