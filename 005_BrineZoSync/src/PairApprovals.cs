using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BrineZo.Sync;

/// <summary>What came of a code typed against a pairing request.</summary>
public readonly record struct PairCodeOutcome(PairCodeResult Result, string? Token, int TriesLeft);

/// <summary>One outstanding or finished request to pair with a phone.</summary>
/// <remarks>
/// Every field a caller reads directly is <c>init</c> only, and the things that change while
/// the request is waiting are separate properties with an <c>internal set</c>.
/// </remarks>
public sealed class PendingPair
{
    /// <summary>
    /// Lowercase hex of 16 random bytes, so callers cannot guess the id of another phone's request.
    /// </summary>
    public string Id { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string PublicKey { get; init; } = "";

    /// <summary>The code this computer shows and the phone must type.</summary>
    public string CheckNumber { get; init; } = "";
    /// <summary>
    /// Passing this time does not change Decision by itself; Sweep marks the request Expired when
    /// something next reads it.
    /// </summary>
    public DateTime ExpiresUtc { get; init; }

    /// <summary>
    /// Moves one way only: Waiting, then Allowed, Denied or Expired. Nothing sets it back to
    /// Waiting.
    /// </summary>
    public PairDecision Decision { get; internal set; } = PairDecision.Waiting;

    /// <summary>Wrong codes typed against this request; it is refused after three.</summary>
    public int Tries { get; internal set; }

    /// <summary>The token to hand over. Only ever returned to the matching <c>DeviceId</c>.</summary>
    internal string? Token;

    /// <summary>
    /// Clamped at zero so a countdown never shows a negative time.
    /// </summary>
    public TimeSpan Remaining
    {
        get
        {
            var left = ExpiresUtc - DateTime.UtcNow;
            // Can be zero while Decision is still Waiting, until the next Sweep runs.
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }
}

/// <summary>
/// The pairing decisions waiting on this computer - the one place every phone's
/// <c>pairing-request</c> lands while the cashier decides whether to let it in (HL-312).
/// </summary>
/// <remarks>
/// <para>
/// One request may be outstanding at a time. Another phone that asks while a request is
/// still waiting is turned away rather than replacing it, because otherwise anything on the
/// network could keep the computer's scanner closed just by asking; the asker is told to wait
/// and try again.
/// </para>
/// <para>
/// The allow-list is never hardcoded anywhere - a new phone is simply approved here.
/// </para>
/// </remarks>
public sealed class PairApprovals
{
    /// <summary>How long a request waits on the scanner before it expires (HL-312).</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>How many requests may be opened inside <see cref="BurstWindow"/>.</summary>
    public const int MaxOpenPerBurst = 3;

    /// <summary>The window <see cref="MaxOpenPerBurst"/> counts over.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(10);

    /// <summary>Wrong codes, across every request here, that bring the block below.</summary>
    public const int MaxBadCodes = 5;

    /// <summary>How long new requests are refused once <see cref="MaxBadCodes"/> is reached.</summary>
    public static readonly TimeSpan BadCodeBlock = TimeSpan.FromMinutes(15);

    /// <summary>Wrong codes a single request may take (HL-321).</summary>
    public const int MaxCodeTries = 3;

    /// <summary>Digits in the code the phone must type, generated locally and random (HL-305).</summary>
    public const int CheckDigits = 6;

    /// <summary>
    /// 10 to the power CheckDigits, so 10^6 = 1,000,000 and codes run from 000000 to 999999.
    /// </summary>
    private static readonly int CheckRange = Enumerable.Range(0, CheckDigits)
        .Aggregate(1, (n, _) => n * 10);

    /// <summary>
    /// One lock covers the current request, the burst list and the bad-code counter, so the checks
    /// and updates on them happen together. It is re-entrant, which lets the public methods here
    /// call each other while holding it.
    /// </summary>
    private readonly object gate = new();
    private PendingPair? current;
    /// <summary>
    /// Times when requests were opened or slots claimed; Trim drops any older than BurstWindow.
    /// </summary>
    private readonly List<DateTime> opened = new();
    /// <summary>
    /// Never reset on a correct code. Only reaching MaxBadCodes, or Clear, puts it back to zero.
    /// </summary>
    private int badCodes;
    private DateTime blockedUntilUtc = DateTime.MinValue;

    /// <summary>The request still waiting on the scanner, if there is one.</summary>
    public PendingPair? Waiting
    {
        get
        {
            lock (gate)
            {
                Sweep();
                return current is { Decision: PairDecision.Waiting } p ? p : null;
            }
        }
    }

    /// <summary>Why new requests are being refused right now, or <c>null</c> if they are not.</summary>
    public string? Blocked()
    {
        lock (gate)
        {
            // The bad-code block is checked first, so while it lasts the burst count is neither
            // trimmed nor reported.
            if (DateTime.UtcNow < blockedUntilUtc)
                return "Too many wrong Mobile Codes. This computer will not take connection " +
                       "requests for a few minutes.";
            Trim();
            // Example: three opens inside 10 minutes make the fourth attempt refused until the
            // oldest is more than 10 minutes old.
            return opened.Count >= MaxOpenPerBurst
                ? "Too many connection requests in a short time. Wait a few minutes and try again."
                : null;
        }
    }

    /// <summary>
    /// Counts a request against the burst limit without opening one.
    /// </summary>
    /// <returns>
    /// A message for the phone when new requests are being refused, or <c>null</c> once the
    /// request has been counted.
    /// </returns>
    public string? ClaimBurstSlot()
    {
        lock (gate)
        {
            // Called under the lock, so the check and the Add cannot be split by another thread.
            var blocked = Blocked();
            if (blocked is not null) return blocked;
            opened.Add(DateTime.UtcNow);
            return null;
        }
    }

    /// <summary>Counts a wrong Mobile Code against the whole server, not just one request.</summary>
    public void NoteBadCode()
    {
        lock (gate)
        {
            // The fifth wrong code starts a 15-minute block, and the counter starts again from
            // zero.
            if (++badCodes < MaxBadCodes) return;
            badCodes = 0;
            blockedUntilUtc = DateTime.UtcNow + BadCodeBlock;
        }
    }

    /// <summary>
    /// Opens a request for the cashier to look at.
    /// </summary>
    /// <returns>
    /// The request, or a message explaining why none was opened. A repeat from the same device
    /// replaces its own waiting request rather than being refused, so a phone that gave up
    /// waiting can simply ask again.
    /// </returns>
    public (PendingPair? Request, string? Refused) Open(string deviceId, string deviceName, string publicKey)
    {
        lock (gate)
        {
            var blocked = Blocked();
            // Checked before the "another phone" rule, so a blocked computer refuses everyone,
            // including the phone already waiting.
            if (blocked is not null) return (null, blocked);

            Sweep();
            // Only a request still Waiting holds the slot; one already Allowed, Denied or Expired
            // is replaced freely.
            if (current is { Decision: PairDecision.Waiting } w
                && !string.Equals(w.DeviceId, deviceId, StringComparison.Ordinal))
            {
                // Refused requests are not added to opened, so they do not count against the burst
                // limit.
                return (null, "The computer is already being asked by another phone. Try again in a minute.");
            }

            var pair = new PendingPair
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                DeviceId = deviceId,
                DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "A phone" : deviceName.Trim(),
                PublicKey = publicKey,
                CheckNumber = RandomNumberGenerator.GetInt32(0, CheckRange)
                    .ToString("D" + CheckDigits),
                ExpiresUtc = DateTime.UtcNow + Window,
            };
            // Replacing a request drops the earlier one, and any token on it, so the old id now
            // finds nothing.
            current = pair;
            opened.Add(DateTime.UtcNow);
            return (pair, null);
        }
    }

    /// <summary>The current request, if it matches both the given id and the asking device.</summary>
    public PendingPair? Find(string id, string deviceId)
    {
        lock (gate)
        {
            Sweep();
            // The current request is returned whatever its Decision, so TryCode can report Denied,
            // Expired or Allowed rather than Gone.
            return current is null
                || !string.Equals(current.Id, (id ?? "").Trim(), StringComparison.Ordinal)
                || !string.Equals(current.DeviceId, (deviceId ?? "").Trim(), StringComparison.Ordinal)
                ? null
                : current;
        }
    }

    /// <summary>
    /// Checks the code typed on the phone against the one this computer is showing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The comparison happens here rather than the phone being trusted with the number, because
    /// the whole point of the code is that whoever pairs the phone has to have read it off this
    /// computer's screen.
    /// </para>
    /// <para>
    /// Only digits are compared, so a code typed with spaces or dashes between the digits is
    /// not turned away for it (HL-321).
    /// </para>
    /// </remarks>
    public PairCodeOutcome TryCode(string id, string deviceId, string typed, Func<PendingPair, string> register)
    {
        lock (gate)
        {
            Sweep();
            // Find takes the same lock again, which works because Monitor locks are re-entrant.
            var pair = Find(id, deviceId);
            if (pair is null) return new PairCodeOutcome(PairCodeResult.Gone, null, 0);

            switch (pair.Decision)
            {
                case PairDecision.Denied:
                    return new PairCodeOutcome(PairCodeResult.Denied, null, 0);
                case PairDecision.Expired:
                    return new PairCodeOutcome(PairCodeResult.Expired, null, 0);
                case PairDecision.Allowed:
                    // A second call after success gets Allowed with a null token, since TakeToken
                    // has already cleared it.
                    return new PairCodeOutcome(PairCodeResult.Allowed, TakeToken(pair), 0);
            }

            // With no digits typed this is empty, which never matches and so uses up a try.
            var digits = new string((typed ?? "").Where(char.IsDigit).ToArray());
            if (!string.Equals(pair.CheckNumber, digits, StringComparison.Ordinal))
            {
                // These are per-request tries. Whether NoteBadCode also counts the server-wide
                // total is up to the caller.
                pair.Tries++;
                if (pair.Tries < MaxCodeTries)
                    return new PairCodeOutcome(PairCodeResult.Wrong, null, MaxCodeTries - pair.Tries);
                // The third wrong code closes the request, and its id can never be used again.
                pair.Decision = PairDecision.Denied;
                return new PairCodeOutcome(PairCodeResult.TooManyTries, null, 0);
            }

            try
            {
                // If register throws, Token is never set and the request ends Denied.
                pair.Token = register(pair);
                pair.Decision = PairDecision.Allowed;
                return new PairCodeOutcome(PairCodeResult.Allowed, TakeToken(pair), 0);
            }
            catch
            {
                // A key that would not register is treated like a refusal, so the asker is not
                // left waiting on something that has already gone wrong
                pair.Decision = PairDecision.Denied;
                return new PairCodeOutcome(PairCodeResult.Denied, null, 0);
            }
        }
    }

    /// <summary>
    /// The cashier's answer, given on the desktop Pairing window (HL-330).
    /// </summary>
    /// <returns>
    /// <c>false</c> when there is nothing waiting that matches, so a late click cannot be
    /// turned into a decision for a different request.
    /// </returns>
    public bool Decide(string id, bool allow, Func<PendingPair, string> register)
    {
        lock (gate)
        {
            Sweep();
            // The id must match when one is given. An empty id means whichever request is waiting
            // now.
            if (current is not { Decision: PairDecision.Waiting } pair) return false;
            if (!string.IsNullOrEmpty(id) && !string.Equals(pair.Id, id, StringComparison.Ordinal))
                return false;

            if (!allow)
            {
                pair.Decision = PairDecision.Denied;
                return true;
            }

            try
            {
                // The cashier's approval stores the token on the request; the phone collects it
                // later through TryCode's Allowed branch.
                pair.Token = register(pair);
                pair.Decision = PairDecision.Allowed;
            }
            catch
            {
                // Still returns true: the click was applied to the request, but it ended in a
                // refusal.
                pair.Decision = PairDecision.Denied;
            }
            return true;
        }
    }

    /// <summary>Hands the token over exactly once; the pair it came from is over by then.</summary>
    public string? TakeToken(PendingPair pair)
    {
        lock (gate)
        {
            // Clearing the token makes the hand-over one-time, even when two threads ask at once.
            var token = pair.Token;
            pair.Token = null;
            return token;
        }
    }

    /// <summary>Drops whatever is waiting and resets the request and wrong-code limits.</summary>
    public void Clear()
    {
        lock (gate)
        {
            // Any token not yet collected is lost along with the request.
            current = null;
            opened.Clear();
            badCodes = 0;
            blockedUntilUtc = DateTime.MinValue;
        }
    }

    private void Sweep()
    {
        // Expires only a request that is still Waiting; a decided request keeps its decision after
        // the time runs out.
        if (current is { Decision: PairDecision.Waiting } pair
            && DateTime.UtcNow > pair.ExpiresUtc)
        {
            pair.Decision = PairDecision.Expired;
        }
    }

    private void Trim()
    {
        var cutoff = DateTime.UtcNow - BurstWindow;
        // Called only under gate, since List<T> is not thread-safe.
        opened.RemoveAll(t => t < cutoff);
    }
}
