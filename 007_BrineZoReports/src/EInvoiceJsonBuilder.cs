/*
 * Turns a persisted, tax-computed document and a seller profile into bulk-upload e-invoice JSON
 * text, and lists data problems that would leave that export incomplete. Build sorts the lines by
 * line number and pairs each with the per-line GST split from the tax engine by position. It
 * rounds every amount through Money, then derives invoice-level totals so the reported total
 * matches the document's grand total. The private DTO classes fix the wire names and how each
 * property is serialized. Validate is separate, and Build does not call it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Reports;

/// <summary>NIC e-invoice bulk-upload JSON (e-Invoice version 1.1) — the B2B companion to the
/// e-way JSON. Built from the persisted, GST-computed document + the selling company profile.
/// Seller state comes from the seller profile's state code. The taxable/IGST/CGST/SGST split is
/// resolved by <see cref="TaxEngine.ResolveLineGst"/>.</summary>
public static class EInvoiceJsonBuilder
{
    public const string SchemaVersion = "1.1";

    /// <summary>
    /// Never is the default, so zero amounts and empty strings are still written; only properties
    /// carrying their own WhenWritingNull override (trade name, place of supply, phone, email) drop
    /// out when null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    // NIC e-invoice uses "PascalCase" property names (TranDtls, DocDtls, ItemList…).
    private sealed class InvoiceDto
    {
        [JsonPropertyName("Version")] public string Version { get; set; } = "";
        [JsonPropertyName("TranDtls")] public TranDto TranDtls { get; set; } = new();
        [JsonPropertyName("DocDtls")] public DocDto DocDtls { get; set; } = new();
        [JsonPropertyName("SellerDtls")] public PartyDto SellerDtls { get; set; } = new();
        [JsonPropertyName("BuyerDtls")] public PartyDto BuyerDtls { get; set; } = new();
        [JsonPropertyName("ItemList")] public List<ItemDto> ItemList { get; set; } = new();
        [JsonPropertyName("ValDtls")] public ValDto ValDtls { get; set; } = new();
    }

    /// <summary>
    /// Build sets all four codes explicitly to these same defaults, so every export is a regular
    /// B2B GST supply without reverse charge.
    /// </summary>
    private sealed class TranDto
    {
        [JsonPropertyName("TaxSch")] public string TaxSch { get; set; } = "GST";
        [JsonPropertyName("SupTyp")] public string SupTyp { get; set; } = "B2B";
        [JsonPropertyName("RegRev")] public string RegRev { get; set; } = "N";
        [JsonPropertyName("IgstOnIntra")] public string IgstOnIntra { get; set; } = "N";
    }

    private sealed class DocDto
    {
        [JsonPropertyName("Typ")] public string Typ { get; set; } = "INV";
        [JsonPropertyName("No")] public string No { get; set; } = "";
        [JsonPropertyName("Dt")] public string Dt { get; set; } = "";
    }

    /// <summary>
    /// Shared by seller and buyer: the seller block leaves Pos null and the buyer block leaves
    /// TrdNm, Ph and Em null, so those keys are absent from the respective objects.
    /// </summary>
    private sealed class PartyDto
    {
        [JsonPropertyName("Gstin")] public string Gstin { get; set; } = "";
        [JsonPropertyName("LglNm")] public string LglNm { get; set; } = "";
        [JsonPropertyName("TrdNm")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TrdNm { get; set; }
        [JsonPropertyName("Pos")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Pos { get; set; }
        [JsonPropertyName("Addr1")] public string Addr1 { get; set; } = "";
        [JsonPropertyName("Loc")] public string Loc { get; set; } = "";
        /// <summary>
        /// Numeric on the wire; Build fills it through PinNum, so an unparseable code becomes 0
        /// here rather than raising an error.
        /// </summary>
        [JsonPropertyName("Pin")] public int Pin { get; set; }
        [JsonPropertyName("Stcd")] public string Stcd { get; set; } = "";
        [JsonPropertyName("Ph")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Ph { get; set; }
        [JsonPropertyName("Em")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Em { get; set; }
    }

    private sealed class ItemDto
    {
        [JsonPropertyName("SlNo")] public string SlNo { get; set; } = "";
        [JsonPropertyName("PrdDesc")] public string PrdDesc { get; set; } = "";
        [JsonPropertyName("IsServc")] public string IsServc { get; set; } = "N";
        [JsonPropertyName("HsnCd")] public string HsnCd { get; set; } = "";
        [JsonPropertyName("Qty")] public decimal Qty { get; set; }
        [JsonPropertyName("Unit")] public string Unit { get; set; } = "";
        [JsonPropertyName("UnitPrice")] public decimal UnitPrice { get; set; }
        [JsonPropertyName("TotAmt")] public decimal TotAmt { get; set; }
        [JsonPropertyName("Discount")] public decimal Discount { get; set; }
        [JsonPropertyName("AssAmt")] public decimal AssAmt { get; set; }
        [JsonPropertyName("GstRt")] public decimal GstRt { get; set; }
        [JsonPropertyName("IgstAmt")] public decimal IgstAmt { get; set; }
        [JsonPropertyName("CgstAmt")] public decimal CgstAmt { get; set; }
        [JsonPropertyName("SgstAmt")] public decimal SgstAmt { get; set; }
        [JsonPropertyName("CesRt")] public decimal CesRt { get; set; }
        [JsonPropertyName("CesAmt")] public decimal CesAmt { get; set; }
        [JsonPropertyName("CesNonAdvlAmt")] public decimal CesNonAdvlAmt { get; set; }
        [JsonPropertyName("StateCesRt")] public decimal StateCesRt { get; set; }
        [JsonPropertyName("StateCesAmt")] public decimal StateCesAmt { get; set; }
        [JsonPropertyName("StateCesNonAdvlAmt")] public decimal StateCesNonAdvlAmt { get; set; }
        [JsonPropertyName("OthChrg")] public decimal OthChrg { get; set; }
        [JsonPropertyName("TotItemVal")] public decimal TotItemVal { get; set; }
    }

    private sealed class ValDto
    {
        [JsonPropertyName("AssVal")] public decimal AssVal { get; set; }
        [JsonPropertyName("CgstVal")] public decimal CgstVal { get; set; }
        [JsonPropertyName("SgstVal")] public decimal SgstVal { get; set; }
        [JsonPropertyName("IgstVal")] public decimal IgstVal { get; set; }
        [JsonPropertyName("CesVal")] public decimal CesVal { get; set; }
        [JsonPropertyName("StCesVal")] public decimal StCesVal { get; set; }
        [JsonPropertyName("Discount")] public decimal Discount { get; set; }
        [JsonPropertyName("OthChrg")] public decimal OthChrg { get; set; }
        [JsonPropertyName("RndOffAmt")] public decimal RndOffAmt { get; set; }
        [JsonPropertyName("TotInvVal")] public decimal TotInvVal { get; set; }
    }

    /// <summary>
    /// Returns a JSON array holding exactly one invoice object. When doc.Party is null, every buyer
    /// field falls back to an empty string or zero.
    /// </summary>
    public static string Build(Document doc, EInvoiceSeller seller)
    {
        var party = doc.Party;
        string buyerState = string.IsNullOrWhiteSpace(party?.StateCode) ? "" : party!.StateCode!.Trim();
        // Place of supply falls back to the buyer's state code when the document leaves it blank;
        // when both are blank, Pos is written as an empty string rather than omitted.
        string pos = string.IsNullOrWhiteSpace(doc.PlaceOfSupplyState) ? buyerState : doc.PlaceOfSupplyState!.Trim();

        // Any other code, including null, is exported as a regular invoice.
        string typ = doc.DocTypeCode switch
        {
            "CREDIT_NOTE" => "CRN",
            "DEBIT_NOTE" => "DBN",
            _ => "INV"
        };

        // Sorting fixes the order of ItemList and of the SlNo values 1, 2, 3, however the lines
        // are stored.
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        var gst = TaxEngine.ResolveLineGst(doc);

        var items = new List<ItemDto>();
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            string hsn = (l.HsnCode ?? l.Item?.HsnCode ?? "").Trim();
            // The line amount after any discount is the assessable value, so Discount is sent as the
            // gap between TotAmt (rate times quantity) and that value.
            decimal taxable = Money(l.Amount);
            // Takes the GST entry at the same position as the sorted line, so the resolved list
            // must follow line-number order and have at least as many entries as there are lines.
            var g = gst[i];
            decimal cgst = Money(g.CgstAmount), sgst = Money(g.SgstAmount), igst = Money(g.IgstAmount);
            // Example: rate 250, quantity 4 and line amount 900 give TotAmt 1000.00, Discount
            // 100.00 and AssAmt 900.00; with CGST and SGST of 81.00 each, TotItemVal is 1062.00.
            // Cess and other-charge fields are always zero.
            items.Add(new ItemDto
            {
                SlNo = (i + 1).ToString(CultureInfo.InvariantCulture),
                PrdDesc = l.Item?.Name ?? "",
                IsServc = "N",
                HsnCd = hsn,
                Qty = Qty(l.Qty),
                Unit = Uqc(l.Item?.Unit?.UqcCode),
                UnitPrice = Money(l.Rate),
                TotAmt = Money(l.Rate * l.Qty),
                Discount = Money(l.Rate * l.Qty) - taxable,
                AssAmt = taxable,
                GstRt = g.GstRate,
                IgstAmt = igst,
                CgstAmt = cgst,
                SgstAmt = sgst,
                CesRt = 0m, CesAmt = 0m, CesNonAdvlAmt = 0m,
                StateCesRt = 0m, StateCesAmt = 0m, StateCesNonAdvlAmt = 0m,
                OthChrg = 0m,
                TotItemVal = Money(taxable + cgst + sgst + igst)
            });
        }

        // Each total is rounded once, after summing the unrounded line values, rather than by
        // adding up the rounded item figures.
        decimal assVal = Money(lines.Sum(l => l.Amount));
        decimal cgstVal = Money(gst.Sum(g => g.CgstAmount));
        decimal sgstVal = Money(gst.Sum(g => g.SgstAmount));
        decimal igstVal = Money(gst.Sum(g => g.IgstAmount));
        // Round-off is passed through with its sign, so unlike Discount and OthChrg it can be
        // negative.
        decimal roundOff = Money(doc.RoundOff);
        // Whatever the document total holds beyond taxable value, tax and round-off is reported as
        // other charges so TotInvVal still equals GrandTotal. Example: total 1190.00, taxable
        // 1000.00, tax 180.00, round-off 0.00 gives 10.00 other charges. A remainder below zero
        // (charges that reduce the total, as on a credit note) is the invoice discount, since the
        // schema takes neither field below zero.
        decimal otherCharges = Money(doc.GrandTotal - assVal - cgstVal - sgstVal - igstVal - roundOff);

        // The document date is formatted as two-digit day, two-digit month and four-digit year
        // with the invariant culture, so the separator is always a slash. The buyer GSTIN is
        // trimmed and upper-cased; the seller's is used as given.
        var invoice = new InvoiceDto
        {
            Version = SchemaVersion,
            TranDtls = new TranDto { TaxSch = "GST", SupTyp = "B2B", RegRev = "N", IgstOnIntra = "N" },
            DocDtls = new DocDto
            {
                Typ = typ, No = doc.DocNo, Dt = doc.DocDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            },
            SellerDtls = new PartyDto
            {
                Gstin = seller.Gstin, LglNm = seller.LegalName, TrdNm = seller.LegalName,
                Addr1 = Blank(seller.Addr1), Loc = Blank(seller.Loc), Pin = PinNum(seller.Pin),
                Stcd = seller.StateCode, Ph = NullIfBlank(seller.Phone), Em = NullIfBlank(seller.Email)
            },
            BuyerDtls = new PartyDto
            {
                Gstin = (party?.Gstin ?? "").Trim().ToUpperInvariant(), LglNm = party?.Name ?? "",
                Pos = pos,
                Addr1 = Blank(party?.Address), Loc = Blank(party?.City), Pin = PinNum(party?.Pincode),
                Stcd = buyerState
            },
            ItemList = items,
            ValDtls = new ValDto
            {
                AssVal = assVal, CgstVal = cgstVal, SgstVal = sgstVal, IgstVal = igstVal,
                CesVal = 0m, StCesVal = 0m, Discount = Math.Max(0m, -otherCharges), OthChrg = Math.Max(0m, otherCharges),
                RndOffAmt = roundOff, TotInvVal = Money(doc.GrandTotal)
            }
        };

        // Wrapping the single invoice in a one-element list makes the output a JSON array rather
        // than a bare object.
        var list = new List<InvoiceDto> { invoice };
        return JsonSerializer.Serialize(list, JsonOpts);
    }

    /// <summary>Friendly validation messages shown before export.</summary>
    public static IReadOnlyList<string> Validate(Document doc, EInvoiceSeller seller)
    {
        // Collects every problem instead of stopping at the first. Lines are checked in stored
        // order, and each can add up to two messages, so a repeated item repeats its messages. An
        // empty list means none of these checks failed.
        var issues = new List<string>();
        if (seller.Gstin.Length != 15) issues.Add("Company GSTIN is missing or not 15 characters (Company Information).");
        // PinNum turns non-numeric text into 0, which falls below the range; a code with a leading
        // zero parses under 100000 and is reported too.
        if (PinNum(seller.Pin) is < 100000 or > 999999) issues.Add("Company PIN code must be 6 digits (Company Information).");
        if (PinNum(doc.Party?.Pincode) is < 100000 or > 999999) issues.Add("Buyer PIN code must be 6 digits (party master).");
        if (string.IsNullOrWhiteSpace(doc.Party?.StateCode)) issues.Add("Buyer GST state code is missing (party master).");
        foreach (var l in doc.Lines)
        {
            // Same lookup as Build: the line's own HSN code wins over the item's.
            string hsn = (l.HsnCode ?? l.Item?.HsnCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(hsn)) issues.Add($"HSN code missing for item \"{l.Item?.Name}\" (commodity master).");
            // Build would export a blank UQC as OTH; this check reports it instead.
            if (string.IsNullOrWhiteSpace(l.Item?.Unit?.UqcCode)) issues.Add($"UQC unit missing for item \"{l.Item?.Name}\" (unit master).");
        }
        return issues;
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a leading sign; null, blank or
    /// non-numeric input, or a value beyond int range, yields 0.
    /// </summary>
    private static int PinNum(string? pin) => int.TryParse((pin ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : 0;

    /// <summary>
    /// A missing unit becomes OTH; otherwise the code is trimmed and upper-cased, so "nos" becomes
    /// "NOS".
    /// </summary>
    private static string Uqc(string? uqc)
        => string.IsNullOrWhiteSpace(uqc) ? "OTH" : uqc.Trim().ToUpperInvariant();

    private static string Blank(string? s) => (s ?? "").Trim();

    /// <summary>
    /// Mapping blank to null makes the WhenWritingNull properties vanish from the JSON instead of
    /// appearing as empty strings.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // round to 2 dp with AwayFromZero (standard commercial rounding)
    private static decimal Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    // quantity: up to 3 dp preserved
    private static decimal Qty(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
}
