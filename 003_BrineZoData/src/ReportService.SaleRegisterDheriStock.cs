/*
 * Builds report tables from documents in a date range: a Form-J line listing, a register of
 * documents by type with their CGST and SGST, a Bardana packing balance as on a date, and per-line
 * sale or purchase register rows. Each method opens its own context from the factory, loads
 * read-only data with AsNoTracking in one query, then shapes the rows in memory. The first three
 * fill a ReportResult of keyed columns, rows and totals. Some rows carry hidden "__docid" and
 * "__doctype" keys pointing back to their document, and group total rows are marked with "__bold".
 */
using System.Globalization;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Lists one row per line of FORM_J documents with status 0 dated inside the range, both ends
    /// included. The farmer column falls back from the line's farmer to the document's party, then
    /// to an empty string.
    /// </summary>
    public async Task<ReportResult> DheriWiseStockAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // The join pairs each line with its document, so the filter and the date, document and
        // line ordering can use document fields. The Includes bring in the item and party names.
        var cat = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty).Include(l => l.BuyerParty)
            .Join(db.Documents.Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == "FORM_J" && x.d.Status == 0 && x.d.DocDate >= from && x.d.DocDate <= to)
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo).ToListAsync();

        var r = new ReportResult
        {
            Title = "Dheri-wise Stock (Form-J)", SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new()
            {
                new("date", "Date"), new("no", "Form-J No"), new("farmer", "Farmer"), new("purchaser", "Purchaser"),
                new("item", "Commodity"), new("bags", "Units", false, true), new("qty", "Qty", false, true),
                new("rate", "Rate", true), new("amount", "Amount", true),
            },
        };
        // Qty uses "0.###", at most three decimals with trailing zeros dropped, so 12.500 prints
        // as 12.5 and 40 as 40.
        foreach (var x in cat)
            r.Rows.Add(new()
            {
                ["date"] = Date(x.d.DocDate), ["no"] = x.d.DocNo, ["farmer"] = x.l.FarmerParty?.Name ?? x.d.Party?.Name ?? "",
                ["purchaser"] = x.l.BuyerParty?.Name ?? "", ["item"] = x.l.Item.Name, ["bags"] = Qty(x.l.Bags),
                ["qty"] = x.l.Qty.ToString("0.###"), ["rate"] = Money(x.l.Rate), ["amount"] = MoneyZ(x.l.Amount),
                ["__docid"] = x.d.Id.ToString(), ["__doctype"] = x.d.DocTypeCode,
            });
        // Only the amount column gets a total, summed over the loaded lines, so an empty range
        // gives a sum of zero.
        r.Totals["amount"] = MoneyZ(cat.Sum(x => x.l.Amount));
        return r;
    }

    /// <summary>
    /// Gives one row per posted document whose type code is in types. The caller supplies the
    /// title, and the number column joins the series code and document number.
    /// </summary>
    public async Task<ReportResult> DocumentRegisterAsync(string[] types, DateOnly from, DateOnly to, string title)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Taxes are loaded with each document so CGST and SGST can be summed per document in
        // memory; types.Contains becomes an IN filter in the query.
        var inv = await db.Documents.AsNoTracking().Include(d => d.Party).Include(d => d.Taxes)
            .Where(d => types.Contains(d.DocTypeCode) && d.Status == DocumentStatus.Posted && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.DocNo).ToListAsync();

        var r = new ReportResult
        {
            Title = title, SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new()
            {
                new("date", "Date"), new("no", "No"), new("party", "Party"), new("bags", "Bags", false, true),
                new("qty", "Qty", false, true), new("taxable", "Value", true),
                new("cgst", "CGST", true), new("sgst", "SGST", true), new("amount", "Amount", true),
            },
        };
        // A document with no tax row of a type sums to zero for that column.
        foreach (var d in inv)
            r.Rows.Add(new()
            {
                ["date"] = Date(d.DocDate), ["no"] = $"{d.SeriesCode} {d.DocNo}", ["party"] = d.Party?.Name ?? "",
                ["bags"] = Qty(d.TotalBags), ["qty"] = Qty(d.TotalQty), ["taxable"] = MoneyZ(GstTaxableValue(d)),
                ["cgst"] = MoneyZ(d.Taxes.Where(t => t.TaxType == TaxType.Cgst).Sum(t => t.Amount)),
                ["sgst"] = MoneyZ(d.Taxes.Where(t => t.TaxType == TaxType.Sgst).Sum(t => t.Amount)), ["amount"] = MoneyZ(d.GrandTotal),
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            });
        // Only taxable value and amount are totalled; the CGST, SGST, bag and quantity columns
        // have no total.
        r.Totals["taxable"] = MoneyZ(inv.Sum(d => GstTaxableValue(d)));
        r.Totals["amount"] = MoneyZ(inv.Sum(d => d.GrandTotal));
        return r;
    }


    /// <summary>Bardana (packing) balance per consignee as on a date, from the Bardana vouchers:
    /// bags received from and dispatched to each party, per packing material. Party-wise by default,
    /// packing-wise when <paramref name="byPacking"/>; each group closes with its total.</summary>
    public async Task<ReportResult> ConsigneePackingBalanceAsync(DateOnly asOn, long? partyId, long? packingItemId, bool byPacking)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A line flagged IsOutput counts as dispatched, any other as received. A null partyId or
        // packingItemId skips that filter, and a line without a farmer party groups under an empty
        // name.
        var lines = await db.DocumentLines.AsNoTracking()
            .Join(Docs(db), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == DocTypes.BardanaVoucher && x.d.Status == DocumentStatus.Posted && x.d.DocDate <= asOn
                        && (partyId == null || x.l.FarmerPartyId == partyId) && (packingItemId == null || x.l.ItemId == packingItemId))
            .Select(x => new
            {
                Party = x.l.FarmerParty != null ? x.l.FarmerParty.Name : "", Packing = x.l.Item!.Name,
                Received = x.l.IsOutput ? 0m : x.l.Qty, Dispatched = x.l.IsOutput ? x.l.Qty : 0m,
            }).ToListAsync();

        var r = new ReportResult
        {
            Title = "Bardana Consignee Balance" + (byPacking ? " (Packing-wise)" : " (Party-wise)"),
            SubTitle = "As on " + Date(asOn),
            Columns =
            [
                new("group", byPacking ? "Packing Material" : "Party", Width: 2), new("name", byPacking ? "Party" : "Packing Material", Width: 2),
                new("received", "Received", IsQty: true), new("dispatched", "Dispatched", IsQty: true), new("balance", "Balance", IsQty: true),
            ],
        };
        // The outer group is the packing when byPacking is set, else the party. The inner group is
        // the other key, and both are sorted by key.
        foreach (var g in lines.GroupBy(x => byPacking ? x.Packing : x.Party).OrderBy(g => g.Key))
        {
            foreach (var n in g.GroupBy(x => byPacking ? x.Party : x.Packing).OrderBy(n => n.Key))
            {
                // Balance is received minus dispatched and can go negative: 100 received and 130
                // dispatched prints -30.
                decimal rec = n.Sum(x => x.Received), dis = n.Sum(x => x.Dispatched);
                r.Rows.Add(new() { ["group"] = g.Key, ["name"] = n.Key, ["received"] = Qty(rec), ["dispatched"] = Qty(dis), ["balance"] = (rec - dis).ToString("0.###") });
            }
            // The group's closing row leaves the name column empty and sums every line of the
            // group.
            r.Rows.Add(new()
            {
                ["group"] = g.Key + " - Total", ["received"] = Qty(g.Sum(x => x.Received)), ["dispatched"] = Qty(g.Sum(x => x.Dispatched)),
                ["balance"] = g.Sum(x => x.Received - x.Dispatched).ToString("0.###"), ["__bold"] = "1",
            });
        }
        // Grand totals run over all loaded lines, so they match the sum of the group total rows.
        r.Totals["received"] = Qty(lines.Sum(x => x.Received)); r.Totals["dispatched"] = Qty(lines.Sum(x => x.Dispatched));
        r.Totals["balance"] = lines.Sum(x => x.Received - x.Dispatched).ToString("0.###");
        return r;
    }

    /// <summary>The sale / purchase register screen's rows: one per goods line of the posted bills in
    /// the range (the commission registers: the mandi Form-I / Form-J bills). A line keeps its own GST;
    /// the bill's charges, other tax and total are shared out over its lines by amount, so the lines of
    /// a bill add up to its total.
    /// <paramref name="accountId"/> keeps the bills posted to that sale / purchase account.</summary>
    public async Task<List<SaleRegisterRow>> SaleRegisterDetailAsync(bool purchase, DateOnly from, DateOnly to, long? accountId, bool commission)
    {
        // Commission registers take only Form-J and Form-I credit for purchases, or Form-I debit
        // for sales; otherwise a wider list of type codes is used.
        string[] types = commission
            ? purchase ? [DocTypes.FormJ, DocTypes.FormICredit] : [DocTypes.FormIDebit]
            : purchase ? ["PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER"]
                       : ["SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "FORM_I_DR", "TRANSFER_CHALLAN"];
        await using var db = await factory.CreateDbContextAsync();
        // With accountId set, only documents with at least one ledger entry on that account are
        // kept.
        var docs = await Docs(db).AsNoTracking().Include(d => d.Party)
            .Include(d => d.Lines).ThenInclude(l => l.Item)
            .Include(d => d.Lines).ThenInclude(l => l.FarmerParty)
            .Include(d => d.Lines).ThenInclude(l => l.BuyerParty)
            .Where(d => types.Contains(d.DocTypeCode) && d.Status == DocumentStatus.Posted && d.DocDate >= from && d.DocDate <= to
                        && (accountId == null || d.LedgerEntries.Any(e => e.AccountId == accountId)))
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();

        var rows = new List<SaleRegisterRow>();
        foreach (var d in docs)
        {
            var lines = d.Lines.OrderBy(l => l.LineNo).ToList();
            var gross = lines.Sum(l => l.Amount);
            static decimal Gst(DocumentLine l) => l.CgstAmount + l.SgstAmount + l.IgstAmount;
            var own = lines.Sum(Gst);
            // Other is charges plus commission. Tax and net have the lines' own GST taken out, so
            // each line can add its own GST back later without counting it twice.
            decimal other = d.ChargesTotal + d.CommissionAmount, tax = d.TaxTotal - own, net = d.GrandTotal - own;
            decimal billOther = other, billTax = tax, billNet = net;
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var last = i == lines.Count - 1;
                // Each line's share is its amount over the bill's goods amount. When that amount
                // is zero, the last line takes everything and the others take nothing.
                decimal share = gross == 0 ? (last ? 1 : 0) : l.Amount / gross;
                // Each share is rounded; the last line takes what is left, so the bill adds up.
                decimal o = last ? other : MoneyMath.Round2(billOther * share);
                decimal t = last ? tax : MoneyMath.Round2(billTax * share);
                decimal n = last ? net : MoneyMath.Round2(billNet * share);
                // Example: lines of 300 and 700 with other 10.01. The first line gets
                // Round2(3.003) = 3.00, and the last line gets the 7.01 left over.
                other -= o; tax -= t; net -= n;
                // The rate shown is the IGST rate when it is positive, otherwise the CGST and SGST
                // rates added together.
                var rate = l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate;
                // A purchase line's purchaser is its buyer (none: bought on the firm's own account);
                // on a sale line the bill's party buys for a farmer named on the line.
                var purchaserId = purchase ? l.BuyerPartyId : l.FarmerPartyId != null ? d.PartyId : null;
                // Tax and net per line are the line's share plus its own GST. For purchases, the
                // farmer name falls back to the bill's party when the line has none.
                rows.Add(new SaleRegisterRow(d.DocDate, d.DocNo, d.PartyId, d.Party?.Name ?? "", d.Party?.Gstin,
                    l.ItemId, l.Item?.Name ?? "", l.Qty, l.Amount, o, rate, t + Gst(l), n + Gst(l), d.DocTypeCode, d.Id,
                    l.FarmerParty?.Name ?? (purchase ? d.Party?.Name ?? "" : ""),
                    l.BuyerParty?.Name ?? "", l.Bags, purchaserId, d.SeriesCode));
            }
        }
        return rows;
    }
}
