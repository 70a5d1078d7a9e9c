/*
 * Positional records for journal and FormJ requests; nullable members such as Fy and ClientRef may
 * be null, and Date stays an unparsed string.
 */
namespace BrineZo.Sync;

public record JournalRequest(
    string Company, int? Fy, string Date, string Narration,
    List<JournalLineReq> Lines, string? ClientRef
);

/// <summary>
/// Each line holds separate decimal Debit and Credit amounts, keeping exact values.
/// </summary>
public record JournalLineReq(long AccountId, decimal Debit, decimal Credit, string? Remark);

public record FormJRequest(
    string Company, int? Fy, string Date,
    long FarmerId, string? Narration,
    long BuyerId, long ItemId,
    decimal Bags, decimal Qty, decimal Rate,
    string? ClientRef
);
