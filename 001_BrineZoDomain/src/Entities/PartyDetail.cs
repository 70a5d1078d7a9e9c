using System.ComponentModel.DataAnnotations.Schema;

namespace BrineZo.Domain.Entities;

/// <summary>
/// Per-document party snapshot: the Bill To / Ship To buyer detail carried on a
/// document. Plain string fields with empty default.
/// </summary>
public class PartyDetail
{
    /// <summary>
    /// The buyer detail is copied onto each document, so later edits to the party record do not
    /// change documents that already hold a snapshot.
    /// </summary>
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public string BillToName { get; set; } = "";
    public string BillToAddressType { get; set; } = "";
    public string BillToMailingName { get; set; } = "";
    public string BillToAddress { get; set; } = "";
    public string BillToState { get; set; } = "";
    public string BillToStateCode { get; set; } = "";
    public string BillToCountry { get; set; } = "";
    public string BillToPincode { get; set; } = "";
    public string BillToGstRegType { get; set; } = "";
    public string BillToGstin { get; set; } = "";
    public string ShipToName { get; set; } = "";
    public string ShipToAddressType { get; set; } = "";
    public string ShipToMailingName { get; set; } = "";
    public string ShipToAddress { get; set; } = "";
    public string ShipToState { get; set; } = "";
    public string ShipToStateCode { get; set; } = "";
    public string ShipToCountry { get; set; } = "";
    public string ShipToPincode { get; set; } = "";
    public string ShipToGstRegType { get; set; } = "";
    public string ShipToGstin { get; set; } = "";
    public string PlaceOfSupply { get; set; } = "";

    /// <summary>True when there is real Bill To / Ship To content worth persisting
    /// (at least one side has a name).</summary>
    [NotMapped]
    public bool HasAnything =>
        !string.IsNullOrWhiteSpace(BillToName) || !string.IsNullOrWhiteSpace(ShipToName);

    /// <summary>
    /// A shallow copy; every field is a value type or a string, so the copy shares no mutable state
    /// with the original.
    /// </summary>
    public PartyDetail Clone() => (PartyDetail)MemberwiseClone();
}
