/*
 * Two immutable records hold a party statement: one row per document with debit, credit and a
 * running balance, and one summary around those rows.
 */
namespace BrineZo.Data;

/// Party ledger statement.
public record LedgerSnapshotRow(DateOnly Date, string DocNo, string DocType, decimal Debit, decimal Credit, decimal Running);
/// <summary>
/// TotalEntries is passed separately from Rows, so it need not equal Rows.Count; OldestOpenAmount
/// is a plain decimal, unlike the nullable date and number beside it.
/// </summary>
public record LedgerSnapshot(decimal Closing, IReadOnlyList<LedgerSnapshotRow> Rows, int TotalEntries, DateOnly? OldestOpenDate, string? OldestOpenDocNo, decimal OldestOpenAmount);
