namespace BrineZo.Licensing;

/// <summary>
/// Why a licence is accepted, refused or tolerated.
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// Members number from 0 in declared order, so inserting a new one shifts the values of every
    /// member after it.
    /// </summary>
    Valid,              // signature OK, right machine, not expired, clock sane
    NoLicense,          // nothing anywhere
    Corrupt,            // a licence file exists but won't parse
    SignatureInvalid,   // signature verification failed
    WrongMachine,       // signed for a different machine
    Expired,            // validity window has passed
    ClockTampered,      // system clock before the licence was issued — refuse
    WrongVersion,       // licence for a different major version
    Revoked,
    Released,           // the customer no longer holds this licence
    CheckOverdue,       // no check for StatusBlockDays
}

/// <summary>Why the licence store produced no licence.</summary>
public enum StoreProblem
{
    /// <summary>
    /// Same numbering rule: add new problems at the end.
    /// </summary>
    None,           // a licence was found, or there is simply none to find
    NotActivated,
    HalfMissing,    // one file there, the other deleted
    Unreadable,     // a licence file exists but is not valid JSON or does not hold together
    Mismatched,     // the copies disagree over who the licence is for
    RolledBack,     // the day counter was wound back
}
