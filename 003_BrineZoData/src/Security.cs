/*
 * Hashes and checks secret values with salted PBKDF2-SHA256, stored as "salt:hash" in Base64, and
 * also provides answer normalization and a list of sample security questions. Hash draws a fresh
 * 16-byte salt on each call, so hashing the same value twice gives different strings. Verify reads
 * the salt back from the stored string and derives again with the same iteration count.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Ui {
    public static class Security
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int Iterations = 100_000;

        public static string Hash(string value)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var hash = Rfc2898DeriveBytes.Pbkdf2(value, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool Verify(string value, string? stored)
        {
            // Null, empty or colon-less stored values fail without throwing.
            if (string.IsNullOrEmpty(stored) || !stored.Contains(':')) return false;
            try
            {
                var parts = stored.Split(':', 2);
                var salt = Convert.FromBase64String(parts[0]);
                var expected = Convert.FromBase64String(parts[1]);
                // The derived length follows the stored hash rather than HashBytes, so
                // FixedTimeEquals compares equal-length arrays.
                var actual = Rfc2898DeriveBytes.Pbkdf2(value, salt, Iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch { return false; }
        }

        /// <summary>
        /// Normalizing the same way before Hash and Verify lets " Paris " match "paris".
        /// </summary>
        public static string NormalizeAnswer(string answer) => answer.Trim().ToLowerInvariant();

        public static readonly string[] SampleQuestions =
        {
            "What is your mother's maiden name?",
            "What was the name of your first school?",
            "What is the name of your home town?",
            "What was your childhood nickname?",
            "What is your favourite deity / temple?",
            "What is the name of your first pet?",
        };
    }
}
