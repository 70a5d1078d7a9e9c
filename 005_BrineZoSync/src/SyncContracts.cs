/*
 * Immutable positional records carrying request payloads: voucher and bill postings with their
 * line lists, company verification, and device pairing.
 */
namespace BrineZo.Sync;

/// <summary>
/// Record equality compares Lines by reference, so two requests with identical lines are unequal
/// unless they share one list.
/// </summary>
public record VoucherRequest(
    string Company, string DocType, string Date, long CashAccountId,
    string? Narration, List<VoucherLineReq> Lines, string? ClientRef);
public record VoucherLineReq(long AccountId, decimal Amount, string? Remark);

public record BillRequest(
    string Company, string DocType, string Date, long PartyId,
    string? Narration, List<BillLineReq> Lines, string? ClientRef);
public record BillLineReq(long ItemId, decimal Bags, decimal Qty, decimal Rate);

public record VerifyRequest(string Company, int? Fy, string? Password);

public record PairRequest(string Code, string? MobileCode, string? DeviceName,
    string? DeviceId, string? PublicKey);
