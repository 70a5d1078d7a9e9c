using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Licensing;

/// <summary>
/// ECDSA (P-256, SHA-256) signature verification — the ONLY crypto the customer
/// app needs. The signer and this verifier share the canonical licence string
/// (see License.Canonical) and the fixed public key below.
/// </summary>
public static class LicenseCrypto
{
    /// <summary>ECDSA P-256 public key, SubjectPublicKeyInfo DER, base64.</summary>
    private const string PublicKeyDerB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECJ7RfztBoDUJRJII1gkEHnskpp/" +
        "tYfayTW08UtD0BIDCJFZfRAp9JgLqUwGX+Sq4LSZleE+2fwXBwKUjvF3MDg==";

    /// <summary>
    /// Must match the hash the signer used; changing it makes every existing signature fail.
    /// </summary>
    private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;

    /// <summary>
    /// Verify that signatureB64 is a valid signature of the payload.
    /// publicKeyB64 defaults to the fixed product key.
    /// </summary>
    public static bool Verify(string payload, string signatureB64, string? publicKeyB64 = null)
    {
        // Any failure, such as bad base64, a bad key or an empty signature, returns false so a
        // malformed input can never throw out of the licence gate.
        try
        {
            using var ecdsa = ECDsa.Create();
            // A supplied key replaces the built-in one; LicenseService passes PublicKeyOverride
            // here, which is null unless set internally.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64 ?? PublicKeyDerB64),
                                               out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                                     Convert.FromBase64String(signatureB64),
                                     Hash);
        }
        catch
        {
            return false;
        }
    }
}
