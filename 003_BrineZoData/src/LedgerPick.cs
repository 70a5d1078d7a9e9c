/*
 * Immutable record pairing a ledger account's id and name with its interest rate.
 */
namespace BrineZo.Data;

public record LedgerPick(long AccountId, string Name, decimal InterestRate);
