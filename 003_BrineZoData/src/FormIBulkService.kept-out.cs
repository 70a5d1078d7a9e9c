using BrineZo.Domain;
using BrineZo.Domain.Engines;

namespace BrineZo.Data;

/// <summary>
/// A bulk request that turns pending dheris into sales invoices, one per buyer lot.
/// </summary>
public class BulkFormIRequest
{
    public DateOnly DocDate { get; set; }
    public string? SeriesCode { get; set; }
    public decimal GstPercent { get; set; }
    public List<DocChargeDto> Charges { get; set; } = new();
    /// <summary>One lot per buyer.</summary>
    public List<FormJBuyerLot> Lots { get; set; } = new();
}

public class BulkFormIOutcome
{
    /// <summary>
    /// One outcome is produced per lot in the request.
    /// </summary>
    public long BuyerPartyId { get; set; }
    public string BuyerName { get; set; } = "";
    public int Dheris { get; set; }
    /// <summary>
    /// This is meaningful only when Saved is true.
    /// </summary>
    public long DocumentId { get; set; }   // new sales invoice
    public string DocNo { get; set; } = "";
    public decimal GrandTotal { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// A lot counts as saved exactly when no error was recorded, so an empty error string still
    /// counts as a failure.
    /// </summary>
    public bool Saved => Error is null;
}
