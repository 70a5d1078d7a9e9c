/*
 * Holds the transport receipt details for one document as plain text fields, linked to the
 * document by DocumentId. The class has no logic, validation or derived values, so every field
 * holds exactly what was last assigned.
 */
namespace BrineZo.Domain.Entities;

/// <summary>
/// GR/Bilty - one row per document. A flat header block of plain string columns the
/// form edits directly.
/// </summary>
public class Bilty
{
    public long Id { get; set; }
    public long DocumentId { get; set; }

    /// <summary>
    /// Every string starts as empty rather than null, so readers can use any field without a null
    /// check until someone assigns null.
    /// </summary>
    public string TransporterName { get; set; } = "";
    public string TransporterAddress { get; set; } = "";
    public string TransporterTin { get; set; } = "";
    public string TransporterPan { get; set; } = "";
    public string FromStation { get; set; } = "";
    public string ToStation { get; set; } = "";
    public string SellerName { get; set; } = "";
    public string SellerAddress { get; set; } = "";
    public string SellerGstin { get; set; } = "";
    public string GrNo { get; set; } = "";
    public string BuyerName { get; set; } = "";
    public string BuyerAddress { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string DeliveryAt { get; set; } = "";
    public string TruckNo { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string GrDate { get; set; } = "";
    public string GrTime { get; set; } = "";
    public string ShippingMarka { get; set; } = "";
    public string ContainerNo { get; set; } = "";
    public string SealNo { get; set; } = "";
    public string Commodity { get; set; } = "";
    /// <summary>
    /// Bags, quantities, rates and amounts are held as text. Nothing here parses them or checks
    /// they are numbers, so "12.5", "" or free text are stored as typed.
    /// </summary>
    public string Bags { get; set; } = "";
    public string Quantity { get; set; } = "";
    public string FreightRate { get; set; } = "";
    public string FreightAmount { get; set; } = "";
    public string BillNos { get; set; } = "";
    public string InvoiceValue { get; set; } = "";
    public string SaleType { get; set; } = "";
    public string Remarks { get; set; } = "";

    // Totals block.
    public string AddKanta { get; set; } = "";
    public string TotalFreight { get; set; } = "";
    public string AdvancePaid { get; set; } = "";
    /// <summary>
    /// NetBalanceFreight is not computed from TotalFreight and AdvancePaid here; it holds whatever
    /// value is set.
    /// </summary>
    public string NetBalanceFreight { get; set; } = "";
}
