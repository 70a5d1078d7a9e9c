/*
 * Lists posted Form-J lines that have a buyer, are dated on or before the given day and are not
 * yet billed, then totals their amounts. It first builds a set of billed line ids, loads every
 * candidate line from the database, and drops billed ones in memory while filling rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> PendingDheriAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();

        // already billed source lines (union)
        var srcBilledA = await db.DocumentLines.AsNoTracking()
            .Where(l => l.SourceLineId != null)
            .Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { l.SourceLineId, d.Status })
            .Where(x => x.Status == DocumentStatus.Posted).Select(x => x.SourceLineId!.Value).Distinct().ToListAsync();
        // A line counts as billed if a posted document line cites it as its source or a dheri mark
        // names it; the hash set absorbs ids found by both.
        var billed = srcBilledA.ToHashSet();
        billed.UnionWith(await db.DheriMarks.AsNoTracking().Select(m => m.SourceLineId).ToListAsync());

        var lines = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty).Include(l => l.BuyerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == "FORM_J" && x.d.Status == DocumentStatus.Posted
                        && x.d.DocDate <= asOn && x.l.BuyerPartyId != null)
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo)
            .ToListAsync();

        var r = new ReportResult { Title = "Pending Dheri (Form-J, unbilled)", SubTitle = $"As on {Date(asOn)}", Landscape = false };
        r.Columns.AddRange(new[] {
            new ReportColumn("date","Date",Width:0.9), new ReportColumn("no","Form-J No"),
            new ReportColumn("farmer","Farmer",Width:1.8), new ReportColumn("purchaser","Purchaser",Width:1.8),
            new ReportColumn("item","Commodity"),
            new ReportColumn("bags","Units",IsQty: true,Width:0.7), new ReportColumn("qty","Qty",IsQty: true,Width:0.7),
            new ReportColumn("amount","Amount",true,Width:1.1)
        });
        decimal amt = 0;
        // Billed lines are filtered here in memory, not in the query above.
        foreach (var x in lines.Where(x => !billed.Contains(x.l.Id)))
        {
            amt += x.l.Amount;
            r.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(x.d.DocDate), ["no"] = x.d.DocNo,
                ["farmer"] = x.l.FarmerParty?.Name ?? x.d.Party?.Name ?? "", ["purchaser"] = x.l.BuyerParty?.Name ?? "",
                ["item"] = x.l.Item.Name, ["bags"] = Qty(x.l.Bags), ["qty"] = x.l.Qty.ToString("0.###"),
                ["amount"] = MoneyZ(x.l.Amount),
                ["__lineid"] = x.l.Id.ToString()
            });
        }
        // The total sums only the unbilled rows shown; with no rows it stays zero.
        r.Totals["amount"] = MoneyZ(amt);
        return r;
    }
}
