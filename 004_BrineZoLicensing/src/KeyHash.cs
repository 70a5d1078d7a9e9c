using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Licensing;

/// <summary>
/// Salted, slow hashes for the secrets the app verifies — the SCRATCH unlock key and the
/// UNLOCK key.
///
/// The stored value is PBKDF2-SHA256 with a random salt and 50,000 rounds, so neither
/// string is stored in the clear and a brute-force over the keys costs real CPU.
///
/// Stored values that are not in this format never verify.
/// </summary>
public static class KeyHash
{
    /// <summary>
    /// The round count is written into every stored value, so changing it leaves existing hashes
    /// verifiable.
    /// </summary>
    const int Iterations = 50_000;
    const int SaltBytes = 16;
    const int HashBytes = 32;

    public static string Compute(string key)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        // The key is normalised before hashing, so case, dashes and I/L/O variants of the same key
        // give the same hash.
        var hash = Derive(SecretKeys.Normalize(key), salt, Iterations);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string key, string stored)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(stored)) return false;
            var parts = stored.Split('$');
            // The stored form is "pbkdf2$rounds$salt$hash". The salt and hash are base64, which
            // has no '$', so the split is unambiguous.
            if (parts.Length != 4 || parts[0] != "pbkdf2") return false; // plain or legacy → treated as "not set"
            if (!int.TryParse(parts[1], out var iterations)) return false;
            // Bad base64 throws FormatException, which the catch below turns into false.
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            var actual = Derive(SecretKeys.Normalize(key), salt, iterations);
            // Constant-time compare, so timing does not reveal how many leading bytes matched. A
            // length mismatch gives false.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch { return false; }
    }

    static byte[] Derive(string normalizedKey, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normalizedKey), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}
