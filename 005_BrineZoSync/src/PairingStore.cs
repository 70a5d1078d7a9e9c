namespace BrineZo.Sync;

using System.Collections.Concurrent;
using System.Security.Cryptography;

public enum PairDecision
{
    Waiting,
    Allowed,
    Denied,
    Expired
}

/// <summary>
/// Outcomes of checking a submitted pairing code.
/// </summary>
public enum PairCodeResult
{
    Allowed,
    Wrong,
    Denied,
    Expired,
    TooManyTries,
    Gone
}

/// <summary>
/// The QR pairing window: one code at a time, good for five minutes and for one phone; five wrong
/// codes close it. A fresh <see cref="Open"/> starts a new code and a new count.
/// </summary>
public sealed class PairingStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    public const int MaxWrongTries = 5;
    public const int CodeDigits = 6;

    private readonly object gate = new();
    private bool used;

    public string Code { get; private set; } = "";
    public DateTime ExpiresUtc { get; private set; }
    public int FailedAttempts { get; private set; }

    /// <summary>True while the code can still be used.</summary>
    public bool IsOpen
    {
        get { lock (gate) return Code.Length > 0 && !used && FailedAttempts < MaxWrongTries && DateTime.UtcNow <= ExpiresUtc; }
    }

    /// <summary>Raised when the code, its count or its state changes.</summary>
    public event Action? Changed;

    /// <summary>Starts a fresh code and returns it.</summary>
    public string Open()
    {
        lock (gate)
        {
            Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D" + CodeDigits);
            ExpiresUtc = DateTime.UtcNow + Lifetime;
            FailedAttempts = 0;
            used = false;
        }
        Changed?.Invoke();
        return Code;
    }

    /// <summary>
    /// Checks a typed code (digits only count). A right code closes the window for everyone else;
    /// a wrong one counts, and the fifth closes it.
    /// </summary>
    public PairCodeResult TryCode(string? typed)
    {
        PairCodeResult result;
        lock (gate)
        {
            var digits = new string((typed ?? "").Where(char.IsDigit).ToArray());
            if (Code.Length == 0 || used) result = PairCodeResult.Gone;
            else if (FailedAttempts >= MaxWrongTries) result = PairCodeResult.TooManyTries;
            else if (DateTime.UtcNow > ExpiresUtc) result = PairCodeResult.Expired;
            else if (CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(digits),
                                                             System.Text.Encoding.ASCII.GetBytes(Code)))
            {
                used = true;
                result = PairCodeResult.Allowed;
            }
            else result = ++FailedAttempts >= MaxWrongTries ? PairCodeResult.TooManyTries : PairCodeResult.Wrong;
        }
        if (result is PairCodeResult.Allowed or PairCodeResult.Wrong or PairCodeResult.TooManyTries) Changed?.Invoke();
        return result;
    }

    /// <summary>Ends the window at once.</summary>
    public void Close()
    {
        lock (gate) used = true;
        Changed?.Invoke();
    }
}
