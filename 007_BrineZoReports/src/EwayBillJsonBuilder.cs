/*
 * Builds the portal's bulk e-way bill JSON for one document and separately checks the same inputs
 * for problems. Build takes the party from the document and sorts the lines by LineNo. It gets
 * per-line GST rates from TaxEngine.ResolveLineGst and rounds totals to two decimals. It then
 * fills one BillDto with its items, wraps it in RootDto under SchemaVersion and serializes it.
 * Validate only returns messages and shares Build's parsers (PinNum, StateNum, HsnStr,
 * NormalizeVehicleNo). Build never calls Validate, so bad input still produces JSON with zeros and
 * empty strings where parsing failed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Reports;

//  E-WAY BILL  -  portal "Generate e-Way Bill with JSON"
//
//  Produces the bulk JSON schema "1.0.0621": one document, a top-level "version" and a
//  "billLists" array holding exactly one bill. Every key is always written.
//
//  One bill per document  -  genMode "Excel" is the portal's own add-on marker.
// =============================================================================================
public static class EwayBillJsonBuilder
{
    //  The bulk JSON schema revision written as "version" in the file.
    public const string SchemaVersion = "1.0.0621";

    //  subSupplyType 8 = "Others"; with it the description names the document type.
    private const int SubSupplyOthers = 8;
    //  transType 1 = "Regular".
    private const int TransTypeRegular = 1;

    /// <summary>
    /// With WriteIndented the output is indented, and DefaultIgnoreCondition.Never writes every key
    /// even when its value is null or default; the DTO strings start as "" so they appear as empty
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    //  Wire shape  -  never rename a key.
    private sealed class RootDto
    {
        /// <summary>
        /// Build overwrites this with SchemaVersion, and BillLists receives exactly one BillDto.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("billLists")] public List<BillDto> BillLists { get; set; } = [];
    }

    /// <summary>
    /// Integer fields such as pincodes, state codes, transMode and transDistance hold 0 whenever
    /// Build's parsers could not read the source text.
    /// </summary>
    private sealed class BillDto
    {
        /// <summary>
        /// Build also sets this explicitly, so the default only matters for a BillDto created
        /// elsewhere.
        /// </summary>
        [JsonPropertyName("genMode")] public string GenMode { get; set; } = "Excel";
        [JsonPropertyName("userGstin")] public string UserGstin { get; set; } = "";
        [JsonPropertyName("supplyType")] public string SupplyType { get; set; } = "";
        [JsonPropertyName("subSupplyType")] public int SubSupplyType { get; set; }
        [JsonPropertyName("subSupplyDesc")] public string SubSupplyDesc { get; set; } = "";
        [JsonPropertyName("docType")] public string DocType { get; set; } = "";
        [JsonPropertyName("docNo")] public string DocNo { get; set; } = "";
        [JsonPropertyName("docDate")] public string DocDate { get; set; } = "";
        [JsonPropertyName("transType")] public int TransType { get; set; }
        [JsonPropertyName("fromGstin")] public string FromGstin { get; set; } = "";
        [JsonPropertyName("fromTrdName")] public string FromTrdName { get; set; } = "";
        [JsonPropertyName("fromAddr1")] public string FromAddr1 { get; set; } = "";
        [JsonPropertyName("fromAddr2")] public string FromAddr2 { get; set; } = "";
        [JsonPropertyName("fromPlace")] public string FromPlace { get; set; } = "";
        [JsonPropertyName("fromPincode")] public int FromPincode { get; set; }
        [JsonPropertyName("fromStateCode")] public int FromStateCode { get; set; }
        [JsonPropertyName("actualFromStateCode")] public int ActualFromStateCode { get; set; }
        [JsonPropertyName("toGstin")] public string ToGstin { get; set; } = "";
        [JsonPropertyName("toTrdName")] public string ToTrdName { get; set; } = "";
        [JsonPropertyName("toAddr1")] public string ToAddr1 { get; set; } = "";
        [JsonPropertyName("toAddr2")] public string ToAddr2 { get; set; } = "";
        [JsonPropertyName("toPlace")] public string ToPlace { get; set; } = "";
        [JsonPropertyName("toPincode")] public int ToPincode { get; set; }
        [JsonPropertyName("toStateCode")] public int ToStateCode { get; set; }
        [JsonPropertyName("actualToStateCode")] public int ActualToStateCode { get; set; }
        [JsonPropertyName("totalValue")] public decimal TotalValue { get; set; }
        [JsonPropertyName("cgstValue")] public decimal CgstValue { get; set; }
        [JsonPropertyName("sgstValue")] public decimal SgstValue { get; set; }
        [JsonPropertyName("igstValue")] public decimal IgstValue { get; set; }
        [JsonPropertyName("cessValue")] public decimal CessValue { get; set; }
        /// <summary>
        /// These two keys start with an uppercase letter, and the JsonPropertyName text is exactly
        /// what gets written.
        /// </summary>
        [JsonPropertyName("TotNonAdvolVal")] public decimal TotNonAdvolVal { get; set; }
        [JsonPropertyName("OthValue")] public decimal OthValue { get; set; }
        [JsonPropertyName("totInvValue")] public decimal TotInvValue { get; set; }
        [JsonPropertyName("transMode")] public int TransMode { get; set; }
        [JsonPropertyName("transDistance")] public int TransDistance { get; set; }
        [JsonPropertyName("transporterName")] public string TransporterName { get; set; } = "";
        [JsonPropertyName("transporterId")] public string TransporterId { get; set; } = "";
        [JsonPropertyName("transDocNo")] public string TransDocNo { get; set; } = "";
        [JsonPropertyName("transDocDate")] public string TransDocDate { get; set; } = "";
        [JsonPropertyName("vehicleNo")] public string VehicleNo { get; set; } = "";
        [JsonPropertyName("vehicleType")] public string VehicleType { get; set; } = "";
        [JsonPropertyName("mainHsnCode")] public string MainHsnCode { get; set; } = "";
        [JsonPropertyName("itemList")] public List<ItemDto> ItemList { get; set; } = [];
    }

    /// <summary>
    /// One entry per document line; itemNo is the 1-based position in LineNo order, not the LineNo
    /// itself.
    /// </summary>
    private sealed class ItemDto
    {
        [JsonPropertyName("itemNo")] public int ItemNo { get; set; }
        [JsonPropertyName("productName")] public string ProductName { get; set; } = "";
        [JsonPropertyName("productDesc")] public string ProductDesc { get; set; } = "";
        [JsonPropertyName("hsnCode")] public string HsnCode { get; set; } = "";
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("qtyUnit")] public string QtyUnit { get; set; } = "";
        [JsonPropertyName("taxableAmount")] public decimal TaxableAmount { get; set; }
        [JsonPropertyName("sgstRate")] public decimal SgstRate { get; set; }
        [JsonPropertyName("cgstRate")] public decimal CgstRate { get; set; }
        [JsonPropertyName("igstRate")] public decimal IgstRate { get; set; }
        [JsonPropertyName("cessRate")] public decimal CessRate { get; set; }
        [JsonPropertyName("cessNonAdvol")] public decimal CessNonAdvol { get; set; }
    }

    /// <summary>
    /// Dereferences doc, from and t directly, while doc.Party may be null; the result is the
    /// indented JSON text of a single-bill document.
    /// </summary>
    public static string Build(Document doc, EwayCompany from, EwayTransport t)
    {
        // Every use of the party goes through ?., so a missing party yields empty names and
        // addresses, zero state codes and "URP" as GSTIN.
        var to = doc.Party;
        //  GSTIN  "URP" for an unregistered buyer.
        string toGstin = string.IsNullOrWhiteSpace(to?.Gstin) ? "URP" : to!.Gstin.Trim().ToUpperInvariant();

        // Item i later reads gst[i], pairing the i-th line in LineNo order with the i-th entry
        // returned by TaxEngine.ResolveLineGst.
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        var first = lines.FirstOrDefault();
        // The main HSN comes from the first line in LineNo order, and the line's own HsnCode takes
        // priority over its item's; with no lines the result is "".
        string mainHsn = HsnStr(first?.HsnCode ?? first?.Item?.HsnCode);

        var gst = TaxEngine.ResolveLineGst(doc);

        //  Sub-supply: the numeric code from the transport details; the description is the one
        //  given, else for "Others" the document type's name.
        int subSupply = CodeNum(t.SubSupplyType);
        // Example: a blank description with code "8" and a document type named "Transfer Challan
        // (out)" gives that name, which the 20-character cut below turns into "Transfer Challan
        // (ou".
        string subSupplyDesc = !string.IsNullOrWhiteSpace(t.SubSupplyDesc) ? t.SubSupplyDesc.Trim()
            : subSupply == SubSupplyOthers ? (DocTypes.All.TryGetValue(doc.DocTypeCode, out var dt) ? dt.Name : doc.DocTypeCode)
            : "";
        //  The portal takes at most 20 characters here ("Transfer Challan (out)" has 22).
        if (subSupplyDesc.Length > 20) subSupplyDesc = subSupplyDesc[..20];

        // value is strictly 2dp
        decimal totalValue = Money(doc.Lines.Sum(l => l.Amount));
	// Each tax total comes from GstSum, which uses the document's tax rows first and falls back to
	// line and charge amounts.
	decimal cgst = Money(GstSum(doc, TaxType.Cgst, l => l.CgstAmount, c => c.CgstAmount));
	decimal sgst = Money(GstSum(doc, TaxType.Sgst, l => l.SgstAmount, c => c.SgstAmount));
	decimal igst = Money(GstSum(doc, TaxType.Igst, l => l.IgstAmount, c => c.IgstAmount));
	// Example for oth: lines summing 1000.00, CGST 90.00, SGST 90.00 and a grand total of 1185.00
	// give oth 5.00; it goes negative when the total is below the parts.
	decimal total = Money(doc.GrandTotal);
	// othValue is derived so the amounts reconcile with the invoice total
	decimal oth = Money(total - totalValue - cgst - sgst - igst);


	// Addresses fall back through FirstNonEmpty, so a party with no address gets its city as
	// ToAddr1. ToPincode prefers a nonzero pin entered on the transport details over the party's
	// own. Cess fields are always zero.
	var d = new BillDto
	{
		GenMode = "Excel",
		UserGstin = from.Gstin,
		SupplyType = t.SupplyType,
		SubSupplyType = subSupply,
		SubSupplyDesc = subSupplyDesc,
		DocType = t.DocType,
		DocNo = doc.DocNo,
		DocDate = doc.DocDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
		TransType = TransTypeRegular,
		FromGstin = from.Gstin,
		FromTrdName = from.TradeName,
		FromAddr1 = FirstNonEmpty(from.Addr1, from.Place, from.TradeName),
		FromAddr2 = from.Addr2,
		FromPlace = FirstNonEmpty(from.Place, from.Addr2, from.Addr1),
		FromPincode = t.FromPincode,
		FromStateCode = from.StateCode,
		ActualFromStateCode = from.StateCode,
		ToGstin = toGstin,
		ToTrdName = to?.Name ?? "",
		ToAddr1 = FirstNonEmpty(to?.Address, to?.City, to?.District, to?.Name),
		ToAddr2 = FirstNonEmpty(to?.District, to?.City),
		ToPlace = FirstNonEmpty(to?.City, to?.District, to?.Address),
		ToPincode = t.ToPincode != 0 ? t.ToPincode : PinNum(to?.Pincode),
		ToStateCode = StateNum(to?.StateCode),
		ActualToStateCode = StateNum(to?.StateCode),
		TotalValue = totalValue,
		CgstValue = cgst,
		SgstValue = sgst,
		IgstValue = igst,
		CessValue = 0m,
		TotNonAdvolVal = 0m,
		OthValue = oth,
		TotInvValue = total,
		TransMode = CodeNum(t.TransMode),
		TransDistance = DistNum(t.TransDistance),
		TransporterName = t.TransporterName,
		TransporterId = t.TransporterId,
		TransDocNo = t.TransDocNo,
		TransDocDate = t.TransDocDate ?? "",
		VehicleNo = NormalizeVehicleNo(t.VehicleNo),
		VehicleType = t.VehicleType,
		MainHsnCode = mainHsn,
		ItemList = lines.Select((l, i) => new ItemDto
		{
			ItemNo = i + 1,
			ProductName = l.Item?.Name ?? "",
			ProductDesc = l.Item?.Name ?? "",
			HsnCode = HsnStr(l.HsnCode ?? l.Item?.HsnCode),
			Quantity = Qty(l.Qty),
			QtyUnit = Uqc(l.Item?.Unit?.UqcCode),
			TaxableAmount = Money(l.Amount),
			SgstRate = gst[i].SgstRate,
			CgstRate = gst[i].CgstRate,
			IgstRate = gst[i].IgstRate,
			CessRate = 0m,
			CessNonAdvol = 0m
		}).ToList()
	};

	// Exactly one bill per document.
	var root = new RootDto { Version = SchemaVersion, BillLists = [d] };
	return JsonSerializer.Serialize(root, JsonOpts);
}

/// <summary>
/// Preflight for the exporter. Returns human-readable problems; empty means no problem was found.
/// Checks fields the JSON cannot recover when they are missing.
/// </summary>
public static IReadOnlyList<string> Validate(Document doc, EwayCompany from, EwayTransport t)
{
	// Every check runs, and none stops early, so one call reports all problems at once.
	var errors = new List<string>();

	// Only the length is checked, and Build writes from.Gstin without trimming.
	if (from.Gstin.Length != 15) errors.Add("Company GSTIN is missing or not 15 characters (Company Information).");
	if (from.StateCode == 0) errors.Add("Company GST state code is missing (Company Information).");

	int fromPin = t.FromPincode;
	// The range 100000 to 999999 means six digits with a non-zero first digit, so a zero from a
	// failed parse is rejected as well.
	if (fromPin < 100000 || fromPin > 999999) errors.Add("Dispatch (from) PIN code must be 6 digits.");

	// This chooses the pincode the same way Build does, so the check covers the value actually
	// written.
	int toPin = t.ToPincode != 0 ? t.ToPincode : PinNum(doc.Party?.Pincode);
	if (toPin < 100000 || toPin > 999999) errors.Add("Delivery (to) PIN code must be 6 digits (enter it at export or in the party master).");

	// Name alone is not accepted here, even though Build falls back to it for ToAddr1.
	if (string.IsNullOrWhiteSpace(doc.Party?.Address) && string.IsNullOrWhiteSpace(doc.Party?.City) && string.IsNullOrWhiteSpace(doc.Party?.District))
		errors.Add("Party has no address / city / district - the portal needs a To Address (party master).");

	// StateNum yields 0 for blank or unparsable text, so both cases are reported.
	if (StateNum(doc.Party?.StateCode) == 0) errors.Add("Party GST state code is missing (party master).");

	// A blank GSTIN is allowed because Build writes "URP" for it.
	string toGstin = (doc.Party?.Gstin ?? "").Trim();
	if (toGstin.Length > 0 && toGstin.Length != 15)
		errors.Add("Party GSTIN is present but not 15 characters (use blank for an unregistered buyer → URP).");

	// Parsed with NumberStyles.Any in the invariant culture; a failed parse or a value of zero or
	// less is reported.
	if (!decimal.TryParse(t.TransDistance, NumberStyles.Any, CultureInfo.InvariantCulture, out var km) || km <= 0)
		errors.Add("Transport distance (km) must be greater than zero.");

	// The message treats mode "1" as road; the raw string is compared, without trimming.
	if (t.TransMode == "1" && string.IsNullOrWhiteSpace(t.VehicleNo))
		errors.Add("Vehicle number is required for transport by road.");

	// The vehicle number is checked in the same normalized form Build writes, e.g. "hr-26 ab 1234"
	// becomes "HR26AB1234", ten characters, which passes.
	string vehicle = NormalizeVehicleNo(t.VehicleNo);
	if (vehicle.Length > 0 && !Regex.IsMatch(vehicle, @"^[A-Z0-9]{7,15}$"))
		errors.Add($"Vehicle number \"{vehicle}\" is not in the portal's format (letters and digits only, e.g. HR26AB1234).");

	//  Document number: at most 16 characters and must not start with 0, '/' or '-'.
	string docNo = (doc.DocNo ?? "").Trim();
	// An empty number passes this rule; "0042" or "/A1" fails on its first character.
	if (docNo.Length > 16 || (docNo.Length > 0 && (docNo[0] is '0' or '/' or '-')))
		errors.Add($"Document number \"{docNo}\" must be at most 16 characters and not start with 0, / or - (Configuration → Number Series).");

	foreach (var l in doc.Lines)
	{
		// HsnStr keeps digits only and treats an all-zero code as missing: "0000" gives "",
		// "1234.56" gives "123456" (accepted), and "12345" is flagged.
		string hsn = HsnStr(l.HsnCode ?? l.Item?.HsnCode);
		if (hsn.Length == 0)
			errors.Add($"HSN code missing for item \"{l.Item?.Name}\" (commodity master).");
		else if (hsn.Length is not (4 or 6 or 8))
			errors.Add($"HSN code \"{hsn}\" for item \"{l.Item?.Name}\" should be 4, 6 or 8 digits (commodity master).");
		// Build would write "OTH" here, but a missing unit is still reported.
		if (string.IsNullOrWhiteSpace(l.Item?.Unit?.UqcCode))
			errors.Add($"UQC unit missing for item \"{l.Item?.Name}\" (unit master).");
	}
	return errors;
}

//  Document total of one tax: the sum of the document's tax rows of that type when non-zero,
//  else the line amounts plus the charge amounts.
private static decimal GstSum(Document doc, TaxType type, Func<DocumentLine, decimal> line, Func<DocumentCharge, decimal> charge)
{
	// Example: tax rows of 45 and 45 for CGST give 90 directly; with no such rows, line CGST 80
	// plus charge CGST 10 also gives 90.
	decimal fromTaxes = doc.Taxes.Where(x => x.TaxType == type).Sum(x => x.Amount);
	// A genuine zero from the tax rows is indistinguishable from "no rows", so both fall back to
	// the line and charge amounts.
	if (fromTaxes != 0m) return fromTaxes;
	return doc.Lines.Sum(line) + doc.Charges.Sum(charge);
}

/// <summary>
/// These parsers trim, read integers in the invariant culture and return 0 for null, blank or
/// unparsable text; NumberStyles.Integer accepts a leading sign, so "-5" gives -5.
/// </summary>
private static int StateNum(string? code) => int.TryParse((code ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
private static int PinNum(string? pin) => int.TryParse((pin ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0;
                           
  private static int DistNum(string? km) => int.TryParse((km ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 0;
private static int CodeNum(string? code) => int.TryParse((code ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 0;

/// <summary>
/// Public so callers can show or store the exact form the JSON will carry: uppercase with every
/// non-letter and non-digit removed.
/// </summary>
public static string NormalizeVehicleNo(string? vehicleNo) => new((vehicleNo ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

/// <summary>
/// Returns the first value that is not null or whitespace, trimmed, or "" when none is.
/// </summary>
static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
/// <summary>
/// Example: "ABC" gives "" because no digits remain, and "00" also gives "" because trimming zeros
/// leaves nothing.
/// </summary>
static string HsnStr(string? hsn) { var digits = new string((hsn ?? "").Where(char.IsDigit).ToArray()); return digits.Length > 0 && digits.Trim('0').Length > 0 ? digits : ""; }
/// <summary>
/// A blank unit code becomes "OTH"; otherwise the code is trimmed and uppercased.
/// </summary>
static string Uqc(string? uqc) => string.IsNullOrWhiteSpace(uqc) ? "OTH" : uqc.Trim().ToUpperInvariant();
/// <summary>
/// Rounding away from zero makes 2.345 become 2.35 and -2.345 become -2.35, where banker's rounding
/// would give 2.34.
/// </summary>
static decimal Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
/// <summary>
/// Quantities keep three decimals with the same midpoint rule, so 1.2345 becomes 1.235.
/// </summary>
static decimal Qty(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
}
