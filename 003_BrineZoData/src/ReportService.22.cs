using System.Globalization;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> DheriWiseStockAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Form-J lines with Status 0 only, which is the opposite of the Status != 0 filter the
        // other reports use. Ordering by date, document id and line number keeps a form's lines
        // together.
        var cat = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty).Include(l => l.BuyerParty)
            .Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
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
        foreach (var x in cat)
            r.Rows.Add(new()
            {
                ["date"] = Date(x.d.DocDate), ["no"] = x.d.DocNo, ["farmer"] = x.l.FarmerParty?.Name ?? x.d.Party?.Name ?? "",
                ["purchaser"] = x.l.BuyerParty?.Name ?? "", ["item"] = x.l.Item.Name, ["bags"] = Qty(x.l.Bags),
                ["qty"] = x.l.Qty.ToString("0.###"), ["rate"] = Money(x.l.Rate), ["amount"] = MoneyZ(x.l.Amount),
                ["__docid"] = x.d.Id.ToString(), ["__doctype"] = x.d.DocTypeCode,
            });
        // Only the amount column is totalled; the quantity and units columns stay blank in the
        // totals row.
        r.Totals["amount"] = MoneyZ(cat.Sum(x => x.l.Amount));
        return r;
    }

    public async Task<ReportResult> SalesRegisterAsync(string[] types, DateOnly from, DateOnly to, string title)
    {
        await using var db = await factory.CreateDbContextAsync();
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
        foreach (var d in inv)
            r.Rows.Add(new()
            {
                ["date"] = Date(d.DocDate), ["no"] = $"{d.SeriesCode} {d.DocNo}", ["party"] = d.Party?.Name ?? "",
                ["bags"] = Qty(d.TotalBags), ["qty"] = Qty(d.TotalQty), ["taxable"] = MoneyZ(GstTaxableValue(d)),
                ["cgst"] = MoneyZ(d.Taxes.Where(t => t.TaxType == TaxType.Cgst).Sum(t => t.Amount)),
                ["sgst"] = MoneyZ(d.Taxes.Where(t => t.TaxType == TaxType.Sgst).Sum(t => t.Amount)), ["amount"] = MoneyZ(d.GrandTotal),
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            });
        r.Totals["taxable"] = MoneyZ(inv.Sum(d => GstTaxableValue(d)));
        r.Totals["amount"] = MoneyZ(inv.Sum(d => d.GrandTotal));
        return r;
    }

}
