using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
/// <summary>
/// Recompute the TDS on Sale entries in the Journal Books up to <paramref name="to"/>.
/// monthWise=false: one JOURNAL_BOOK per bill date; true: one per month (last bill date of
/// that month, one debit line per party). Previously generated TDS on Sale lines are removed and
/// regenerated; with TDS off or sales below threshold nothing is added and any previously
/// generated lines are removed. Returns the number of TDS entries (monthWise=false) or of
/// months (monthWise=true) generated.
/// </summary>
public async Task<int> RegenerateTdsOnSaleAsync(DateOnly to, bool monthWise = false)
{
Dictionary<string, string> settingsMap;
await using (var db = await _factory.CreateDbContextAsync())
settingsMap = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
var settings = settingsMap as IReadOnlyDictionary<string, string>;
var cfg = TdsConfig.FromSettings(settings);

// Drop previously generated TDS on Sale documents first
await using (var db1 = await _factory.CreateDbContextAsync())
{
// These documents are removed before regeneration, so a later failure leaves them deleted.
var stale = await db1.Documents.Where(d => d.DocTypeCode == "TDS_ON_SALE").ToListAsync();
if (stale.Count > 0)
{
db1.Documents.RemoveRange(stale);
await db1.SaveChangesAsync();
}
}

long tdsPartyId = 0;
var entries = new List<(long PartyId, DateOnly Date, string DocNo, decimal Tds)>();
if (cfg.Enabled && cfg.SaleEnabled && cfg.SaleRate > 0)
{
var saleTypes = BrineZo.Domain.DocTypes.All.Values.Where(c => c.SupportsSaleTds).Select(c => c.Code).ToList();
await using var db2 = await _factory.CreateDbContextAsync();
// FirstAsync throws if no account carries the TDS_ON_SALE tag.
tdsPartyId = await db2.Accounts.Where(a => a.SystemTag == "TDS_ON_SALE").Select(a => a.Id).FirstAsync();
var bills = await db2.Documents.AsNoTracking()
.Where(d => d.Status == DocumentStatus.Posted && d.PartyId != null && saleTypes.Contains(d.DocTypeCode) && d.DocDate <= to)
.Select(d => new { d.PartyId, d.DocDate, d.Id, d.DocNo, d.GrandTotal })
.ToListAsync();
var partyAccounts = await db2.Parties.AsNoTracking()
.Where(p => bills.Select(b => b.PartyId!.Value).Distinct().Contains(p.Id))
.ToDictionaryAsync(p => p.Id, p => p.AccountId);
foreach (var by in bills.GroupBy(b => b.PartyId!.Value))
{
decimal running = 0;
foreach (var x in by.OrderBy(x => x.DocDate).ThenBy(x => x.Id))
{
// The threshold is tested on the party's cumulative sales, in date then Id order. Bills before the
// crossing get no TDS, and each later bill is taxed only on its own total.
running += x.GrandTotal;
if (!cfg.SaleTdsQualifies(running)) continue;
var tds = cfg.SaleTdsOn(x.GrandTotal);
// The indexer throws if a bill's party has no row in Parties.
if (tds > 0) entries.Add((partyAccounts[by.Key], x.DocDate, x.DocNo, tds));
}
}
}

var target = new Dictionary<DateOnly, List<JournalLineDto>>();
if (!monthWise)
{
foreach (var e in entries)
{ // Dr bill party / Cr TDS-on-Sale
Add(e.Date, e.PartyId, e.Tds, 0, "TDS on Sale - " + e.DocNo);
Add(e.Date, tdsPartyId, 0, e.Tds, "TDS on Sale - " + e.DocNo);
}
}
else
{
foreach (var grp in entries.GroupBy(e => new { e.Date.Year, e.Date.Month }))
{
// All lines of a month are dated on that month's last bill date.
var last = grp.Max(e => e.Date); // last-bill-date of that month
var label = $"TDS on Sale {grp.Key.Month:00}/{grp.Key.Year}";
decimal total = 0;
foreach (var by in grp.GroupBy(e => e.PartyId))
{
// Each party's month sum is rounded once, not per bill.
var s = MoneyMath.Round2(by.Sum(e => e.Tds));
if (s <= 0) continue;
Add(last, by.Key, s, 0, label);
total += s;
}
// The credit is the sum of the already rounded party debits, so each monthly entry balances.
if (total > 0) Add(last, tdsPartyId, 0, MoneyMath.Round2(total), label);
}
}

List<DateOnly> node;
await using (var db4 = await _factory.CreateDbContextAsync())
node = await db4.Documents.AsNoTracking().Where(d => d.DocTypeCode == "JOURNAL_BOOK"
&& d.JournalLines.Any(l => l.Source == TdsSaleSource)).Select(d => d.DocDate).ToListAsync();
// Dates that held old TDS lines are included so their books get rewritten without them, or
// deleted, even when no new entry lands there.
foreach (var date in node.Concat(target.Keys).Distinct())
{
var fy = await GetJournalBookForDateAsync(date);
// Non-TDS lines are kept in LineNo order and the new TDS lines are appended after them.
var lines = (fy?.JournalLines.Where(l => l.Source != TdsSaleSource)
.OrderBy(l => l.LineNo)
.Select(l => new JournalLineDto { AccountId = l.AccountId, Debit = l.Debit,
Credit = l.Credit, Remark = l.Remark, Source = l.Source })
.ToList() ?? new()).Concat(target.GetValueOrDefault(date, new()))
.ToList();
// A book left with no lines is deleted rather than saved empty.
if (lines.Count == 0) await DeleteJournalBookForDateAsync(date);
else await SaveJournalBookAsync(new DocumentInput
{ DocTypeCode = "JOURNAL_BOOK", DocDate = date, JournalLines = lines });
}

// Counts TDS entries per bill, or months when grouped monthly.
return monthWise ? target.Count : entries.Count;

void Add(DateOnly date, long accountId, decimal debit, decimal credit, string remark)
{
if (!target.TryGetValue(date, out var list)) target[date] = list = new List<JournalLineDto>();
list.Add(new JournalLineDto { AccountId = accountId, Debit = debit, Credit = credit, Remark = remark, Source = TdsSaleSource });
}
}
}
