namespace BrineZo.Data;

/// <summary>
/// Segment prothaprokas — credit + debit bhag
/// </summary>
public record DueBalanceResult(
    List<DueBalanceLine> Credits,
    List<DueBalanceLine> Debits,
    decimal CreditTotal,
    decimal DebitTotal);
