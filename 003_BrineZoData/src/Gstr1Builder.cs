using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Sorts posted documents into the GSTR-1 tables: registered parties to B2B (notes to CDNR),
    /// unregistered inter-state invoices above <see cref="Gstr1B2clThreshold"/> to B2CL, other
    /// unregistered invoices summed into B2CS net of intra-state unregistered notes (which cannot be
    /// against a B2CL invoice), inter-state unregistered notes to CDNUR, and the nil, exempt and
    /// non-GST share of each bill (by its items' GST nature) to table 8. One row per (document,
    /// rate); Form-J self-invoices go to their own list.
    /// </summary>
    private sealed class Gstr1Builder(string companyGstin, string companyStateCode)
    {
        private readonly List<Document> docs = new();

        public void Add(Document d) => docs.Add(d);

        public Gstr1Return Build()
        {
            var ret = new Gstr1Return { Gstin = companyGstin };
            var b2cs = new Dictionary<(bool Inter, string Pos, decimal Rate), Gstr1B2cs>();
            foreach (var d in docs.OrderBy(d => d.DocDate).ThenBy(d => d.Id))
            {
                if (d.DocTypeCode == "FORM_J")
                {
                    foreach (var l in d.Lines.Where(l => l.BuyerPartyId == null))
                        ret.FormJSelf.Add(new Gstr1FormJRow
                        {
                            DocNo = d.DocNo, Date = d.DocDate.ToString("dd-MM-yyyy"), Farmer = d.Party?.Name ?? "",
                            Commodity = l.Item?.Name ?? "", Qty = l.Qty, Amount = l.Amount,
                        });
                    continue;
                }
                var gstin = (d.Party?.Gstin ?? "").Trim().ToUpperInvariant();
                bool registered = gstin.Length > 0;
                var pos = string.IsNullOrWhiteSpace(d.PlaceOfSupplyState) ? d.Party?.StateCode ?? companyStateCode : d.PlaceOfSupplyState.Trim();
                bool inter = d.SupplyType == SupplyType.Inter;
                bool note = d.DocTypeCode is "CREDIT_NOTE" or "DEBIT_NOTE";
                var sign = NoteSign(d);

                var split = SplitNilByNature(d, GstTaxableValue(d));
                var nilRow = inter ? (registered ? ret.Nil.InterReg : ret.Nil.InterUnreg)
                                   : (registered ? ret.Nil.IntraReg : ret.Nil.IntraUnreg);
                nilRow.NilRated += split.NilRated * sign;
                nilRow.Exempt += split.Exempt * sign;
                nilRow.NonGst += split.NonGst * sign;

                // Tax rows by combined rate: IGST at its own rate, CGST and SGST at twice theirs.
                var byRate = d.Taxes.Where(t => t.TaxType is TaxType.Igst or TaxType.Cgst or TaxType.Sgst)
                    .GroupBy(t => t.TaxType == TaxType.Igst ? t.Rate : t.Rate * 2).OrderByDescending(g => g.Key).ToList();
                var rows = byRate.Select(g => (Rate: g.Key,
                        Taxable: g.Where(t => t.TaxType != TaxType.Sgst).Sum(t => t.TaxableValue),
                        Igst: g.Where(t => t.TaxType == TaxType.Igst).Sum(t => t.Amount),
                        Cgst: g.Where(t => t.TaxType == TaxType.Cgst).Sum(t => t.Amount),
                        Sgst: g.Where(t => t.TaxType == TaxType.Sgst).Sum(t => t.Amount))).ToList();
                if (rows.Count == 0 && split.Taxable != 0) rows.Add((0m, split.Taxable, 0m, 0m, 0m));

                foreach (var r in rows)
                {
                    if (!registered && !(inter && (note || d.GrandTotal > Gstr1B2clThreshold)))
                    {
                        var key = (inter, pos, r.Rate);
                        if (!b2cs.TryGetValue(key, out var s)) b2cs[key] = s = new Gstr1B2cs { Inter = inter, Pos = pos, Rate = r.Rate };
                        s.Taxable += r.Taxable * sign; s.Igst += r.Igst * sign; s.Cgst += r.Cgst * sign; s.Sgst += r.Sgst * sign;
                        continue;
                    }
                    var inv = new Gstr1Invoice
                    {
                        Ctin = gstin, PartyName = d.Party?.Name ?? "", InvNo = d.DocNo, InvDate = d.DocDate,
                        InvVal = d.GrandTotal, Pos = pos, NoteType = note ? (d.DocTypeCode == "CREDIT_NOTE" ? "C" : "D") : "",
                        Rate = r.Rate, Taxable = r.Taxable, Igst = r.Igst, Cgst = r.Cgst, Sgst = r.Sgst,
                    };
                    (note ? (registered ? ret.Cdnr : ret.Cdnur) : (registered ? ret.B2b : ret.B2cl)).Add(inv);
                }
            }
            ret.B2cs.AddRange(b2cs.Values.OrderBy(x => x.Pos).ThenBy(x => x.Rate));
            // Registered tables read in GSTIN order, blanks last.
            var sorted = ret.B2b.OrderBy(x => GstinSortKey(x.Ctin)).ToList();
            ret.B2b.Clear(); ret.B2b.AddRange(sorted);
            return ret;
        }
    }
}
