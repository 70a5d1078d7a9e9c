using BrineZo.Domain;

namespace BrineZo.Data;

public sealed class DuplicateDocNoException : Exception
{
    public DuplicateDocNoException(string docTypeCode, string docNo)
        : base($"{docNo} is already used by another {docTypeCode} document in this year.")
    {
        DocTypeCode = docTypeCode;
        DocNo = docNo;
    }

    public string DocTypeCode { get; }
    public string DocNo { get; }
}

public sealed class EntriesBlockedException : InvalidOperationException
{
    public EntriesBlockedException(string message) : base(message) { }
}

/// <summary>
/// Blocks document mutation in the data layer for accounting years that are moved
/// away or closed. The guard is injected as a delegate: the shell wires it to its
/// session state at startup. <see cref="Check"/> throws
/// <see cref="EntriesBlockedException"/> when an entry must be blocked; the message
/// is shown to the user verbatim.
/// </summary>
public static class EntryGate
{
    /// <summary>
    /// Set once by the shell. Returns a block reason when document mutation must be
    /// refused (message shown verbatim), or null when the operation may proceed.
    /// <para>The optional date qualifies the reason per entry date: entry rows pass
    /// their effective date so each is judged in its own year. Null = ambient
    /// session date.</para></summary>
    public static Func<DateOnly?, string?>? Blocked { get; set; }

    /// <summary>
    /// The newest date the open settlement window permits for mutation of an
    /// outside-year row, or null when no window is open. A throwing delegate
    /// yields null.
    /// </summary>
    public static DateOnly? LastAllowedEntryDate
    {
        // A missing delegate and a failing delegate both read as "no window open".
        get
        {
            try { return LastEntryDate?.Invoke(); } catch { return null; }
        }
    }

    /// <summary>Set once by the shell: the newest date the open settlement window
    /// permits for entry records of OTHER years, or null when no window is open.</summary>
    public static Func<DateOnly?>? LastEntryDate { get; set; }

    /// <summary>True when entry mutation is blocked now.</summary>
    public static bool IsReadOnly => Reason is not null;

    /// <summary>The current block message, or null. A misbehaving delegate must
    /// never crash a write path, so any exception is treated as "not blocked".</summary>
    public static string? Reason => ReasonFor(null);

    /// <summary>The block message for the given entry date (null = session date),
    /// or null when not blocked.</summary>
    public static string? ReasonFor(DateOnly? entryDate)
    {
        // A missing delegate means nothing is ever blocked, and a throwing one counts as not
        // blocked, so this method never throws.
        try { return Blocked?.Invoke(entryDate); }
        catch { return null; }
    }

    /// <summary>
    /// Throws <see cref="EntriesBlockedException"/> when mutation is refused.
    /// Defense in depth for paths that do not already throw for another reason.
    /// </summary>
    public static void Check(DateOnly? entryDate = null)
    {
        // The date is passed through unchanged. Null asks about the session date, so a caller
        // holding an entry date must pass it, or the row is judged in the session's year.
        string? reason = ReasonFor(entryDate);
        if (reason is not null)
            throw new EntriesBlockedException(reason);
    }
}
