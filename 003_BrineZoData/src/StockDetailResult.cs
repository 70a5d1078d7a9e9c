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
