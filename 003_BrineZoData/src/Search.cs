namespace BrineZo.Data;

/// <summary>
/// What a search hit points at.
/// </summary>
public enum SearchKind { Voucher, Ledger, Group, StockItem }

/// <summary>One global-search match.</summary>
public sealed record SearchHit(SearchKind Kind, string KindLabel, long Id, string DocTypeCode,
    DateOnly? Date, string No, string Name, string MatchedIn, string MatchedText, decimal Amount, string Status = "");
