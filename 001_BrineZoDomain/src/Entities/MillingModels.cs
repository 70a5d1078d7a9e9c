using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace BrineZo.Domain.Entities;

/// <summary>
/// A milling recipe: its lines are the items consumed or produced, told apart by IsOutput.
/// </summary>
public class MillingBom
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string? Remark { get; set; }
    public List<MillingBomLine> Lines { get; set; } = new();
}

public class MillingBomLine
{
    public long Id { get; set; }
    public long MillingBomId { get; set; }
    public int LineNo { get; set; }
    /// <summary>
    /// True for a line the recipe produces, false for one it consumes.
    /// </summary>
    public bool IsOutput { get; set; }
    public long ItemId { get; set; }
    public Item Item { get; set; } = null!;
    /// <summary>Number of bags (display).</summary>
    public decimal Bags { get; set; }
    /// <summary>Quantity per bag.</summary>
    public decimal PackQty { get; set; }
    /// <summary>Line quantity.</summary>
    public decimal Qty { get; set; }
    /// <summary>Line %.</summary>
    public decimal Percent { get; set; }
}

/// <summary>
/// An additional address in a party's address book. The primary address is not
/// stored here; it is projected from the Party columns (see PartyAddressBook).
/// </summary>
public class PartyAddress
{
    public long Id { get; set; }
    public long PartyId { get; set; }
    public int SortOrder { get; set; }
    public string Label { get; set; } = "";
    public string MailingName { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>Mandi / market code.</summary>
    public string MandiCode { get; set; } = "";
    /// <summary>PAN.</summary>
    public string Pan { get; set; } = "";
    public string District { get; set; } = "";
    public string State { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string Country { get; set; } = "India";
    public string Pincode { get; set; } = "";
    /// <summary>GST registration type, e.g. Regular or Unregistered/Consumer.</summary>
    public string GstRegType { get; set; } = "";
    public string Gstin { get; set; } = "";

    /// <summary>True when the row carries anything worth printing — otherwise it
    /// is just an unused slot in the grid.</summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool HasAnything =>
        !string.IsNullOrWhiteSpace(Label) || !string.IsNullOrWhiteSpace(Address)
        || !string.IsNullOrWhiteSpace(MailingName) || !string.IsNullOrWhiteSpace(Gstin);
}

/// <summary>
/// Pure mapping between the single-address Party columns and the PartyAddress
/// book. The book's PRIMARY row is a projection of the Party columns (always
/// recomputed, never stored).
/// </summary>
public static class PartyAddressBook
{
    public const string PrimaryLabel = "Primary";

    /// <summary>The always-present first row, projected from the Party columns.
    /// Read-only — it is derived, never stored.</summary>
    public static PartyAddress PrimaryOf(Party p) => new()
    {
        PartyId = p.Id,
        SortOrder = 0,
        Label = PrimaryLabel,
        MailingName = p.Name,
        Address = string.Join(", ", new[] { p.Address, p.City, p.District }.Where(s => !string.IsNullOrWhiteSpace(s))),
        City = p.City ?? "",
        State = p.State ?? "",
        StateCode = p.StateCode,
        Country = "India",
        Pincode = p.Pincode ?? "",
        GstRegType = GstRegTypes.IsRegistered(p.GstRegType, p.Gstin) ? "Regular" : "Unregistered/Consumer",
        Gstin = p.Gstin ?? ""
    };

    /// <summary>Primary first, then the additional rows in their saved order.</summary>
    public static List<PartyAddress> All(Party p, IEnumerable<PartyAddress>? extras = null)
    {
        // The primary row always comes first, so index 0 is the projection and every stored extra
        // sits at index 1 or later.
        var all = new List<PartyAddress> { PrimaryOf(p) };
        // Rows with nothing to print are dropped before ordering; ties on SortOrder fall back to
        // Id so the order stays stable between calls.
        if (extras != null)
            all.AddRange(extras.Where(a => a.HasAnything).OrderBy(a => a.SortOrder).ThenBy(a => a.Id));
        // Keep every extra row addressable even if its label is blank.
        for (var i = 1; i < all.Count; i++)
        {
            // The numbering counts the primary row, so the first extra with a blank label becomes
            // "Address 2".
            if (string.IsNullOrWhiteSpace(all[i].Label)) all[i].Label = $"Address {i + 1}";
            // This writes the party name into the caller's own extra row objects, not into copies.
            if (string.IsNullOrWhiteSpace(all[i].MailingName)) all[i].MailingName = p.Name;
        }
        return all;
    }

    /// <summary>
    /// Guards the label "Primary" for the projected row; the comparison trims and ignores case, so
    /// " primary " is also reserved.
    /// </summary>
    public static bool IsReservedName(string? name) =>
        string.Equals((name ?? "").Trim(), PrimaryLabel, StringComparison.OrdinalIgnoreCase);

    /// <summary>More than one real address is on file.</summary>
    public static bool HasMany(IEnumerable<PartyAddress>? extras)
        => extras != null && extras.Any(a => a.HasAnything);
}
