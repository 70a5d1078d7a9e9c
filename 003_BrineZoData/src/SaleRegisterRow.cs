using System;

namespace BrineZo.Data;

/// <summary>
/// PurchaserId drives IsSelfPurchase, so leaving it null marks the row as a sale to oneself.
/// </summary>
public record SaleRegisterRow(
    DateOnly Date, string DocNo, long? PartyId, string Party,
    string? Gstin, long ItemId, string Commodity, decimal Qty,
    decimal Goods, decimal OtherExp, decimal TaxPercent, decimal Tax, decimal Net,
    string DocTypeCode = "", long DocId = 0,
    string Farmer = "", string Purchaser = "", decimal Bags = 0,
    long? PurchaserId = null, string SeriesCode = "")
{
    /// <summary>A sale is self-purchase (Drabedex) when the Foreign Purchaser is absent.</summary>
    public bool IsSelfPurchase => PurchaserId is null;
}
