/*
 * Builds the portal-format GSTR-1 JSON text for a return. Build starts a root dictionary with
 * gstin, fp and version. It adds a key for a section only when that section has rows, so empty
 * sections are absent rather than written as empty arrays. The invoice and note sections group
 * their rate rows into one document each and pass those rows to Itms for the item list. Every
 * amount goes through R.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineZo.Data;

/// <summary>Portal-format GSTR-1 JSON — keys/values per the GST3.2.1 schema, so it can be uploaded (or run
/// through the GST offline-tool) unchanged.</summary>
public static class Gstr1Json
{
    private static string D(DateOnly d) => d.ToString("dd-MM-yyyy");
    /// <summary>
    /// Rounds to two places with halves going away from zero, e.g. 2.345 gives 2.35 and -2.345
    /// gives -2.35, where default rounding would give 2.34.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// One item per rate row of a document, numbered from 1; cess is always written as zero.
    /// </summary>
    private static object Itms(IEnumerable<Gstr1Invoice> rows) => rows.Select((x, i) =>
        new { num = i + 1, itm_det = new { txval = R(x.Taxable), rt = R(x.Rate), iamt = R(x.Igst), camt = R(x.Cgst), samt = R(x.Sgst), csamt = 0m } }).ToArray();

    public static string Build(Gstr1Return g)
    {
        // A dictionary lets a section key be added only when it is needed. Anonymous-object
        // property names are serialised unchanged, so they become the JSON keys.
        var root = new Dictionary<string, object?>
        {
            ["gstin"] = g.Gstin,
            ["fp"] = g.Fp,
            ["version"] = "GST3.2.1",
            ["hash"] = "hash",
        };

        // b2b — grouped by recipient GSTIN.
        var b2b = g.B2b.GroupBy(x => x.Ctin).Select(grp => new
        {
            ctin = grp.Key,
            inv = grp.DistinctBy(x => x.InvNo).Select(x => new
            {
                inum = x.InvNo, idt = D(x.InvDate), val = R(x.InvVal), pos = x.Pos, rchrg = "N", inv_typ = "R",
                itms = Itms(grp.Where(y => y.InvNo == x.InvNo)),
            }).ToList(),
        }).ToList();
        // Within each GSTIN group, DistinctBy keeps the first row of each invoice for the header
        // fields, and Itms gets all of that invoice's rows. For example, invoice 17 at 5% and 18%
        // becomes one inv with items 1 and 2.
        if (b2b.Count > 0) root["b2b"] = b2b;

        // b2cl — grouped by place of supply.
        var b2cl = g.B2cl.GroupBy(x => x.Pos).Select(grp => new
        {
            pos = grp.Key,
            inv = grp.DistinctBy(x => x.InvNo).Select(x => new
            {
                inum = x.InvNo, idt = D(x.InvDate), val = R(x.InvVal),
                itms = Itms(grp.Where(y => y.InvNo == x.InvNo)),
            }).ToList(),
        }).ToList();
        // B2CL has the same shape keyed by place of supply, without the rchrg and inv_typ fields.
        if (b2cl.Count > 0) root["b2cl"] = b2cl;

        // b2cs — one row per (supply type, place of supply, rate).
        var b2cs = g.B2cs.Select(x => new
        {
            sply_ty = x.Inter ? "INTER" : "INTRA", pos = x.Pos, typ = "OE", rt = R(x.Rate),
            txval = R(x.Taxable), iamt = R(x.Igst), camt = R(x.Cgst), samt = R(x.Sgst), csamt = 0m,
        }).ToList();
        // B2CS rows arrive already aggregated, so each one maps straight to one flat entry without
        // grouping.
        if (b2cs.Count > 0) root["b2cs"] = b2cs;

        // cdnr — registered credit/debit notes.
        var cdnr = g.Cdnr.GroupBy(x => x.Ctin).Select(grp => new
        {
            ctin = grp.Key,
            nt = grp.DistinctBy(x => x.InvNo).Select(x => new
            {
                ntty = x.NoteType, nt_num = x.InvNo, nt_dt = D(x.InvDate), val = R(x.InvVal), pos = x.Pos,
                rchrg = "N", inv_typ = "R",
                itms = Itms(grp.Where(y => y.InvNo == x.InvNo)),
            }).ToList(),
        }).ToList();
        if (cdnr.Count > 0) root["cdnr"] = cdnr;

        // cdnur — unregistered credit/debit notes.
        var cdnur = g.Cdnur.DistinctBy(x => x.InvNo).Select(x => new
        {
            typ = "B2CL", ntty = x.NoteType, nt_num = x.InvNo, nt_dt = D(x.InvDate), val = R(x.InvVal), pos = x.Pos,
            itms = Itms(g.Cdnur.Where(y => y.InvNo == x.InvNo)),
        }).ToList();
        // Unregistered notes are not grouped by party; note numbers are made distinct across the
        // whole list, and items are gathered from the whole list by note number.
        if (cdnur.Count > 0) root["cdnur"] = cdnur;

        // nil — 8A-8D.
        var nilRows = new List<object>();
        void Nil(string ty, Gstr1NilRow r)
        {
            // A category whose Total is zero is dropped, so when all four are zero the nil key is
            // left out.
            if (r.Total == 0m) return;
            nilRows.Add(new { sply_ty = ty, expt_amt = R(r.Exempt), nil_amt = R(r.NilRated), ngsup_amt = R(r.NonGst) });
        }
        Nil("INTRB2B", g.Nil.InterReg); Nil("INTRB2C", g.Nil.InterUnreg);
        Nil("INTRAB2B", g.Nil.IntraReg); Nil("INTRAB2C", g.Nil.IntraUnreg);
        if (nilRows.Count > 0) root["nil"] = new { inv = nilRows };

        // hsn — Table 12 with the statutory column set.
        var hsn = g.Hsn.Select((x, i) => new
        {
            num = i + 1, hsn_sc = x.Hsn, desc = x.Description,
            uqc = string.IsNullOrWhiteSpace(x.Uqc) ? "OTH" : x.Uqc,
            qty = R(x.Qty), txval = R(x.Taxable), iamt = R(x.Igst), camt = R(x.Cgst), samt = R(x.Sgst), csamt = 0m,
            rt = R(x.Rate),
        }).ToList();
        // A blank or whitespace UQC falls back to "OTH"; num counts from 1 across the whole HSN
        // list.
        if (hsn.Count > 0) root["hsn"] = new { data = hsn };

        // doc_issue — 13A-13F.
        var docs = g.Docs.GroupBy(x => x.Category).OrderBy(c => c.Key).Select(cat => new
        {
            doc_num = cat.Key,
            docs = cat.Select((x, i) => new
            {
                num = i + 1, from = x.From, to = x.To, totnum = x.Total, cancel = x.Cancelled, net_issue = x.Net,
            }).ToArray(),
        }).ToList();
        // Categories are sorted by key in ascending order, and num starts again at 1 within each
        // category.
        if (docs.Count > 0) root["doc_issue"] = new { doc_det = docs };

        // Output is indented for readability; only the keys added above appear.
        return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
    }
}
