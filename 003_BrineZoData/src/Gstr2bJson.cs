/*
 * Turns a GSTR-2B JSON statement into a supplier GSTIN, a return period and a flat list of
 * invoices and notes. Parse steps into "data" when it is there, then hands the b2b and cdnr
 * sections of "docdata" to Read. Read gives every document the GSTIN and trade name of the
 * supplier entry that holds it. Str and Num read a missing or wrongly typed field as an empty
 * string or zero instead of throwing, so a sparse file still yields rows.
 */
using System.Globalization;
using System.Text.Json;

namespace BrineZo.Data;

/// <summary>
/// One supplier document of a GSTR-2B statement: an invoice (ActionCategory "B2B") or a credit /
/// debit note ("CDNR", DocType "C" or "D"). Credit notes count negative in the signed figures.
/// </summary>
public class Gstr2bInvoice
{
    public string ActionCategory { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string ContributorName { get; set; } = "";
    public string DocType { get; set; } = "";
    public string DocNo { get; set; } = "";
    public DateOnly DocDate { get; set; }
    public decimal Value { get; set; }
    public decimal Taxable { get; set; }
    public decimal Igst { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal TotalTax => Igst + Cgst + Sgst;
    /// <summary>
    /// Only a CDNR row with typ "C" turns negative: a credit note with txval 1000 gives
    /// SignedTaxable -1000, while a debit note or a B2B invoice keeps its sign.
    /// </summary>
    private decimal Sign => ActionCategory == "CDNR" && DocType == "C" ? -1m : 1m;
    public decimal SignedTaxable => Taxable * Sign;
    public decimal SignedTax => TotalTax * Sign;
}

/// <summary>Reads the GSTR-2B JSON file downloaded from the GST portal (data.docdata.b2b / cdnr).</summary>
public static class Gstr2bJson
{
    public static (string Gstin, string Period, IReadOnlyList<Gstr2bInvoice> Invoices) Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A file without the "data" wrapper is read from its root, so both shapes parse the same
        // way.
        var data = root.TryGetProperty("data", out var d) ? d : root;
        var list = new List<Gstr2bInvoice>();
        if (data.TryGetProperty("docdata", out var docdata))
        {
            Read(docdata, "b2b", "inv", "B2B", "inum", list);
            Read(docdata, "cdnr", "nt", "CDNR", "ntnum", list);
        }
        // GSTIN and period come from the same element as docdata; a missing key gives "".
        return (Str(data, "gstin"), Str(data, "rtnprd"), list);
    }

    private static void Read(JsonElement docdata, string section, string docs, string category, string noKey, List<Gstr2bInvoice> list)
    {
        // A missing section, or one that is not an array, adds nothing, so a statement with no
        // notes still returns its invoices.
        if (!docdata.TryGetProperty(section, out var suppliers) || suppliers.ValueKind != JsonValueKind.Array) return;
        foreach (var s in suppliers.EnumerateArray())
        {
            if (!s.TryGetProperty(docs, out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
            // A date that is not exactly dd-MM-yyyy leaves DocDate at DateOnly's default instead
            // of failing the whole parse.
            foreach (var x in arr.EnumerateArray())
                list.Add(new Gstr2bInvoice
                {
                    ActionCategory = category, Gstin = Str(s, "ctin"), ContributorName = Str(s, "trdnm"),
                    DocType = Str(x, "typ"), DocNo = Str(x, noKey),
                    DocDate = DateOnly.TryParseExact(Str(x, "dt"), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : default,
                    Value = Num(x, "val"), Taxable = Num(x, "txval"), Igst = Num(x, "igst"), Cgst = Num(x, "cgst"), Sgst = Num(x, "sgst"),
                });
        }
    }

    /// <summary>
    /// A value that is not a string, such as a number, comes back as its raw JSON text.
    /// </summary>
    private static string Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    /// <summary>
    /// Only a JSON number is read; a quoted figure such as "100.00" gives 0.
    /// </summary>
    private static decimal Num(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
}
