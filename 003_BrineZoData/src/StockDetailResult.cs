using System.Collections.Generic;

namespace BrineZo.Data;

/// <summary>
/// Totals come with the rows, so callers need not re-add Rows; the balance fields sit beside the
/// opening and the purchase and sale totals they are reckoned from.
/// </summary>
public record StockDetailResult(
    decimal OpeningBags, decimal OpeningQty,
    IReadOnlyList<StockDetailRow> Rows,
    decimal TotPurBags, decimal TotPurQty,
    decimal TotSaleBags, decimal TotSaleQty,
    decimal BalBags, decimal BalQty);

/// <summary>
/// Mutable with empty-string defaults so a row can be filled field by field and never carries null
/// text.
/// </summary>
public class SaleFormIRow
{
    public System.DateOnly Date { get; set; }
    public string DocNo { get; set; } = "";
    public string DocTypeCode { get; set; } = "";
    public long DocId { get; set; }
    public string Party { get; set; } = "";
    public long? PartyId { get; set; }
    public string Commodity { get; set; } = "";
    public long ItemId { get; set; }
    public decimal Bags { get; set; }
    public decimal Extra { get; set; }
    public decimal Qty { get; set; }
    public decimal Amount { get; set; }
    public decimal Dami { get; set; }
    public decimal Labour { get; set; }
    public decimal Auction { get; set; }
    public decimal Dalali { get; set; }
    public decimal Others { get; set; }
    public decimal Tax { get; set; }
    public decimal Net { get; set; }
}

/// <summary>
/// One row of the stock detail: a movement ("Data") or a sub-total line ("Sub") closing a party,
/// dheri or date block; HasBalance is set on rows that carry the running balance.
/// </summary>
public record StockDetailRow(
    string Kind, DateOnly Date, string Party, string Number,
    decimal PurBags, decimal PurQty, decimal SaleBags, decimal SaleQty,
    bool HasBalance, decimal BalBags, decimal BalQty,
    long DocId = 0, string DocTypeCode = "");

/// <summary>
/// One commodity's stock for a period: opening, purchases (in), sales (out) and balance, each in
/// units (bags), extra and quantity.
/// </summary>
public record CommodityBalanceRow(
    long ItemId, string Commodity,
    decimal OpBags, decimal OpExtra, decimal OpQty,
    decimal PurBags, decimal PurExtra, decimal PurQty,
    decimal SaleBags, decimal SaleExtra, decimal SaleQty,
    decimal BalBags, decimal BalExtra, decimal BalQty);

/// <summary>One stock movement of a commodity, as the commodity detail window lists it.</summary>
public class CommodityMoveRow
{
    public System.DateOnly Date { get; set; }
    public string DocNo { get; set; } = "";
    public string DocTypeCode { get; set; } = "";
    public decimal StockIn { get; set; }
    public decimal QtyIn { get; set; }
    public decimal StockOut { get; set; }
    public decimal QtyOut { get; set; }
    public decimal Opening { get; set; }
    public string Party { get; set; } = "";
}
