namespace BrineZo.Domain.Entities;

/// <summary>
/// Stock hook placeholder. Deliberately kept parallel to LedgerEntry rather than a
/// superset of it: bag counts (and the owned/consigned/centre vocabulary) are
/// genuinely stock concepts, not money.
/// </summary>
public class StockMove
{
    /// <summary>
    /// Direction and Ownership together decide which pile is moved and which way.
    /// </summary>
    public long Id { get; set; }
    public long DocumentId { get; set; }
    /// <summary>
    /// When null, the move belongs to the whole document rather than to one line.
    /// </summary>
    public long? DocumentLineId { get; set; }  // bill-entry line bound to this pile; null = whole document
    public long ItemId { get; set; }
    public Item? Item { get; set; }
    public DateOnly MoveDate { get; set; }
    public StockDirection Direction { get; set; }
    public StockOwnership Ownership { get; set; }
    public decimal Qty { get; set; }
    public decimal Bags { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public long? CounterpartyId { get; set; }
    /// <summary>
    /// Opening stock, kept apart from moves raised by transactions.
    /// </summary>
    public bool IsOpening { get; set; }
    // Batch tracking: carries a sale line's batch identity onto the stock move when
    // the sold item is batch-tracked. Null otherwise (no txn behaviour/parity effect).
    public string? BatchNo { get; set; }
    public DateOnly? ExpiryDate { get; set; }
}
