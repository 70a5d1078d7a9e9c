/*
 * Builds a PartyDetail snapshot from a Party record. Bill To and Ship To get the same name, joined
 * address, state, pincode, GST registration type and GSTIN, and the country is fixed to India.
 * PlaceOfSupply comes from the argument, or else from the party's state.
 */
using System.Linq;

namespace BrineZo.Domain.Entities;

/// <summary>
/// Pure mapping from a Party master record to a PartyDetail (Bill To / Ship To buyer
/// detail) snapshot.
/// </summary>
public static class PartyDetailFactory
{
    public const string PrimaryAddress = "Primary";

    public static PartyDetail FromParty(Party p, string placeOfSupply = "")
    {
        var name = p.Name;
        // Blank parts are dropped before joining, so a party with only Address and District prints
        // as "Address, District" with no empty commas.
        var printAddress = string.Join(", ", new[] { p.Address, p.City, p.District }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Anything GstRegTypes.IsRegistered rejects is labelled Unregistered/Consumer.
        var regType = GstRegTypes.IsRegistered(p.GstRegType, p.Gstin) ? "Regular" : "Unregistered/Consumer";
        return new PartyDetail
        {
            BillToName = name,
            BillToAddressType = PrimaryAddress,
            BillToMailingName = name,
            BillToAddress = printAddress,
            BillToState = p.State ?? "",
            BillToStateCode = p.StateCode,
            BillToCountry = "India",
            BillToPincode = p.Pincode ?? "",
            BillToGstRegType = regType,
            BillToGstin = p.Gstin ?? "",
            ShipToName = name,
            ShipToAddressType = PrimaryAddress,
            ShipToMailingName = name,
            ShipToAddress = printAddress,
            ShipToState = p.State ?? "",
            ShipToStateCode = p.StateCode,
            ShipToCountry = "India",
            ShipToPincode = p.Pincode ?? "",
            ShipToGstRegType = regType,
            ShipToGstin = p.Gstin ?? "",
            PlaceOfSupply = !string.IsNullOrWhiteSpace(placeOfSupply) ? placeOfSupply : (p.State ?? "")
        };
    }
}
