/*
 * Builds a per-line sales report for posted documents of the given type codes dated within an
 * inclusive range. Voucher lines are joined to their documents and sorted by date, document id and
 * line number. All charges for those documents are then loaded and summed per document into five
 * buckets keyed on charge-type code. Each line becomes one row, but document-level charges,
 * commission and tax go only on the line with the document's lowest line number, so summing a
 * column across rows counts each document's charges once.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Form-I: one row per voucher LINE (qty, weight, bags/kattas come from
    /// the line) + that document's charges. Charges are document-level so for
    /// a multi-line bill each is attributed once, on the first line.
    /// Net = amount + dami + labour + auction + dalali + others + tax.
    /// </summary>
    public async Task<List<SaleFormIRow>> SaleFormIAsync(IEnumerable<string> docTypeCodes, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var codes = docTypeCodes.ToList();
        // With no type codes the method returns an empty list without running a query.
        if (codes.Count == 0) return [];

        // Party becomes "Self" when the document has none; for sale and purchase vouchers the
        // commodity is the goods account name, falling back to the item name when that lookup
        // yields null.
        var lines = await db.DocumentLines.AsNoTracking().Include(l => l.Item)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.Status == DocumentStatus.Posted && codes.Contains(x.d.DocTypeCode)
                        && x.d.DocDate >= from && x.d.DocDate <= to)
            .OrderBy(x => x.d.DocDate)
            .ThenBy(x => x.d.Id)
            .ThenBy(x => x.l.LineNo)
            .Select(x => new
            {
                DocId = x.d.Id, x.d.DocNo, x.d.DocTypeCode, x.d.DocDate, x.d.PartyId,
                PartyName = x.d.Party != null ? x.d.Party.Name : "Self",
                x.l.ItemId,
                // Vouchers name the goods account as the commodity.
                ItemName = (x.d.DocTypeCode == "SALE_VOUCHER" || x.d.DocTypeCode == "PURCHASE_VOUCHER"
                        ? db.Accounts.Where(a => a.Id == x.d.GoodsAccountId).Select(a => a.Name).FirstOrDefault()
                        : x.l.Item.Name)
                    ?? x.l.Item.Name,
                x.l.LineNo, x.l.Bags, x.l.ExtraQty, x.l.Qty, x.l.Amount,
                x.d.TaxTotal, x.d.CommissionAmount,
            })
            .ToListAsync();
        // Returning here skips the charge query when nothing matched.
        if (lines.Count == 0) return [];

        var docIds = lines.Select(r => r.DocId).Distinct().ToList();
        // Charges are fetched only for documents that produced at least one line.
        var charges = await db.DocumentCharges.AsNoTracking()
            .Join(db.ChargeTypes, c => c.ChargeTypeId, t => t.Id,
                (c, t) => new { c.DocumentId, t.Code, c.Amount })
            .Where(x => docIds.Contains(x.DocumentId))
            .ToListAsync();

        var buckets = new Dictionary<long, (decimal Dami, decimal Labour, decimal Auction, decimal Dalali, decimal Others)>();
        foreach (var g in charges.GroupBy(x => x.DocumentId))
        {
            decimal dami = 0, labour = 0, auction = 0, dalali = 0, others = 0;
            foreach (var c in g)
            {
                // Codes are null-coalesced, trimmed and upper-cased, so " dami" lands in Dami;
                // empty or unrecognised codes fall to Others.
                switch ((c.Code ?? "").Trim().ToUpperInvariant())
                {
                    case "DAMI":
                        dami += c.Amount; break;
                    case "LABOUR":
                    case "PALLEDARI":
                    case "LOADING":
                        labour += c.Amount; break;
                    case "AUCTION":
                    case "AUCTION_FEE":
                        auction += c.Amount; break;
                    case "DALALI":
                        dalali += c.Amount; break;
                    default:
                        others += c.Amount; break;
                }
            }
            buckets[g.Key] = (dami, labour, auction, dalali, others);
        }

        // Lowest line number per document marks the row that carries the document-level amounts.
        var firstLineNo = lines.GroupBy(r => r.DocId).ToDictionary(g => g.Key, g => g.Min(r => r.LineNo));

        var rows = new List<SaleFormIRow>(lines.Count);
        foreach (var r in lines)
        {
            var isFirst = firstLineNo[r.DocId] == r.LineNo;
            // A document without charges gets the default tuple, so every bucket reads zero.
            var b = buckets.GetValueOrDefault(r.DocId);
            var dami = isFirst ? b.Dami : 0m;
            var labour = isFirst ? b.Labour : 0m;
            var auction = isFirst ? b.Auction : 0m;
            var dalali = isFirst ? b.Dalali : 0m;
            // Document commission is folded into Others, rounded to two places.
            var others = isFirst ? MoneyMath.Round2(b.Others + r.CommissionAmount) : 0m;
            var tax = isFirst ? r.TaxTotal : 0m;
            // Example: first line Amount 1000, Dami 20, Labour 15, Tax 50 gives Net 1085; a second
            // line with Amount 400 gives Net 400.
            var net = MoneyMath.Round2(r.Amount + dami + labour + auction + dalali + others + tax);
            rows.Add(new SaleFormIRow
            {
                Date = r.DocDate, DocNo = r.DocNo, DocId = r.DocId, DocTypeCode = r.DocTypeCode,
                PartyId = r.PartyId, Party = r.PartyName,
                ItemId = r.ItemId, Commodity = r.ItemName,
                Bags = r.Bags, Extra = r.ExtraQty, Qty = r.Qty, Amount = r.Amount,
                Dami = dami, Labour = labour, Auction = auction, Dalali = dalali,
                Others = others, Tax = tax, Net = net,
            });
        }
        return rows;
    }
}
