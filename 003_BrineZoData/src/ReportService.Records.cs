using BrineZo.Domain;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Each line fills Debit or Credit for its entry.
    /// </summary>
    public sealed record LedgerLine(DateOnly Date, string? No, string Type, string Particulars,
        decimal Debit, decimal Credit);

    /// <summary>An account's net balance with its group identity.</summary>
    private sealed record AcctNet(string Name, string? Group, string? RootGroup,
        AccountNature Nature, decimal Net, string SystemTag, long AccountId, long? GroupId);

    /// <summary>
    /// One row per party: Prev, Cur and Dep each pair a base amount with the TDS on it, so a row
    /// carries three amount/tax pairs.
    /// </summary>
    public record TdsStmtRow(long PartyId, string Party, string? Proprietor, string? Pan, string? City,
        decimal PrevAmount, decimal PrevTds, decimal CurAmount, decimal CurTds,
        decimal DepAmount, decimal DepTds);
    /// <summary>
    /// The six decimals after Rows are the column totals of the matching row fields; RatePct is
    /// kept as text.
    /// </summary>
    public record TdsStmtResult(string RatePct, IReadOnlyList<TdsStmtRow> Rows,
        decimal PrevAmount, decimal PrevTds, decimal CurAmount, decimal CurTds,
        decimal DepAmount, decimal DepTds);

    /// <summary>Per-voucher TDS rows for the statement drill-in, with the row's
    /// document number and date.</summary>
    public record TdsDetailRow(string DocNo, DateOnly Date,
        decimal Amount, decimal V1, decimal V2, decimal V3, decimal V4);
}
