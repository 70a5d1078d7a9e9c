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
