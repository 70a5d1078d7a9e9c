/*
 * Builds an interest statement for one account from its ledger rows and the documents behind them.
 * Entries before the start date collapse into one opening entry, and later entries are netted per
 * document line into credit and debit queues in date order. The main loop draws the oldest open
 * item on one side against the other side's items. For each entry it writes one header row via
 * Show, and for each match it writes one interest row, with grace days and rate from ConditionFor.
 * Whatever stays unmatched accrues up to onDate, and the totals are then summed from the collected
 * rows.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data {
    public partial class ReportService {
        //Interest statement for one account: credit and debit entries are closed against each other oldest first,
        //interest runs on each matched amount for the days between them; what stays open runs up to onDate.
        public async Task<KatmaResult> KatmamitiAsync(long accountId,DateOnly from,DateOnly to,DateOnly onDate,decimal rate,decimal openingRate,IReadOnlyList<KatmaCondition> conditions,bool basis360,int daysBasis365,bool dueDaysNotForBalance=false) {
            await using var db=await factory.CreateDbContextAsync();
            // Rows up to the end date are loaded; rows dated before from only feed the opening
            // sum.
            var ledger=await db.LedgerEntries.AsNoTracking()
                .Where(e=>e.AccountId==accountId&&e.EntryDate<=to)
                .Select(e=>new {e.Debit,e.Credit,e.EntryDate,e.DocumentId,e.EntryNo,e.IsOpening})
                .ToListAsync();
            var docIds=ledger.Select(r=>r.DocumentId).Distinct().ToList();
            var docs=await db.Documents.AsNoTracking()
                .Where(d=>docIds.Contains(d.Id))
                .Select(d=>new {d.Id,d.DocNo,d.DocTypeCode})
                .ToListAsync();
            var docMap=docs.ToDictionary(d=>d.Id,d=>(d.DocNo,d.DocTypeCode));

            var credits=new List<KatmaEntry>();
            var debits=new List<KatmaEntry>();
            //everything before the start date is carried in as one opening entry
            decimal opening=MoneyMath.Round2(ledger.Where(r=>r.EntryDate<from).Sum(r=>r.Credit-r.Debit));
            if(opening!=0m) {
                var open=new KatmaEntry{Date=from,Orig=Math.Abs(opening),Amount=Math.Abs(opening),No="Open-1",IsOpening=true,Credit=opening>0m};
                (opening>0m?credits:debits).Add(open);
            }
            var groups=ledger.Where(r=>r.EntryDate>=from)
                .GroupBy(r=>(r.DocumentId,r.EntryNo))
                .OrderBy(x=>x.Min(r=>r.EntryDate))
                .ThenBy(x=>x.Key.Item1)
                .ThenBy(x=>x.Key.Item2);
            foreach(var grp in groups) {
                // A document line whose credits and debits cancel out adds no entry at all.
                decimal groupNet=MoneyMath.Round2(grp.Sum(r=>r.Credit)-grp.Sum(r=>r.Debit));
                if(groupNet==0m) continue;
                // A document missing from the map leaves the default tuple, so the entry gets No
                // "-" and is not treated as an invoice.
                docMap.TryGetValue(grp.Key.Item1,out var doc);
                var ent=new KatmaEntry{
                    Date=grp.Min(r=>r.EntryDate),
                    Orig=Math.Abs(groupNet),
                    Amount=Math.Abs(groupNet),
                    No=string.IsNullOrEmpty(doc.DocNo)?"-":doc.DocNo,
                    IsInvoice=IsInvoiceDocType(doc.DocTypeCode??""),
                    IsOpening=grp.Any(r=>r.IsOpening),
                    Credit=groupNet>0m};
                (groupNet>0m?credits:debits).Add(ent);
            }

            // Year length for the interest formula: 360, or daysBasis365 when positive, else 365.
            decimal yearDays=basis360?360m:(daysBasis365>0?daysBasis365:365);
            // With no tiers, a single tier with no grace and no day limit applies rate to every
            // match.
            conditions=conditions.Count<=0
                ?new List<KatmaCondition>{new KatmaCondition(0,int.MaxValue,rate)}
                :conditions.OrderBy(c=>c.UpToDays).ToList();
            var rows=new List<KatmaRow>();
            var shown=new HashSet<KatmaEntry>();
            decimal crInterest=0m,drInterest=0m;

            while(credits.Count>0&&debits.Count>0) {
                var cr=credits[0];
                var dr=debits[0];
                // On the same date the credit goes first, unless fewer debits than credits remain.
                bool creditFirst=dr.Date>cr.Date||dr.Date==cr.Date&&!(debits.Count<credits.Count);
                var first=creditFirst?cr:dr;
                var others=creditFirst?debits:credits;
                Show(first);
                // The first item is drawn down against the other side oldest first, and an
                // exhausted other item leaves its queue. Example: a credit of 1000 on day 1
                // against a debit of 400 on day 11 gives a 400 match, leaving 600 of the credit
                // open.
                while(first.Amount>0m&&others.Count>0) {
                    var other=others[0];
                    Show(other);
                    decimal matched=Math.Min(first.Amount,other.Amount);
                    // The tier is picked by the gap between booking dates, while the day count
                    // below uses the due dates after grace.
                    var (graceDays,condRate)=ConditionFor(Math.Abs(other.Date.DayNumber-first.Date.DayNumber));
                    DateOnly firstDue=first.IsInvoice?first.Date.AddDays(graceDays):first.Date;
                    DateOnly otherDue=other.IsInvoice?other.Date.AddDays(graceDays):other.Date;
                    int days=basis360?Days360(firstDue,otherDue):otherDue.DayNumber-firstDue.DayNumber;
                    decimal useRate=first.IsOpening?openingRate:condRate;
                    // Example: 1000 at 24 for 30 days on a 360-day year gives 1000*24*30/36000 =
                    // 20.00.
                    decimal interest=MoneyMath.Round2(matched*useRate*Math.Abs(days)/(yearDays*100m));
                    // Interest goes to the first item's side, flipped when the other item falls
                    // due before it.
                    bool onCredit=first.Credit^days<0;
                    rows.Add(onCredit
                        ?new KatmaRow("",null,null,matched,otherDue,null,null,null,null,Math.Abs(days),interest,null)
                        :new KatmaRow("",null,null,null,null,null,null,matched,otherDue,Math.Abs(days),null,interest));
                    if(onCredit) crInterest+=interest; else drInterest+=interest;
                    first.Amount=MoneyMath.Round2(first.Amount-matched);
                    other.Amount=MoneyMath.Round2(other.Amount-matched);
                    if(other.Amount<=0m) others.RemoveAt(0);
                }
                // The item is removed only when fully used; a remainder stays at the head for the
                // next pass.
                if(first.Amount<=0m) (creditFirst?credits:debits).RemoveAt(0);
            }

            //open remainders run up to onDate
            foreach(var ent in credits.Concat(debits)) {
                // After the loop at most one side still holds items, and each remainder accrues
                // from its own booking date, without grace, up to onDate.
                Show(ent);
                int sinceDays=onDate.DayNumber-ent.Date.DayNumber;
                decimal condRate=ConditionFor(Math.Abs(sinceDays)).Rate;
                // Actual days count both ends, so an entry dated onDate accrues one day; the 360
                // method adds no extra day.
                int days=basis360?Days360(ent.Date,onDate):sinceDays+1;
                decimal useRate=ent.IsOpening?openingRate:condRate;
                decimal interest=MoneyMath.Round2(ent.Amount*useRate*Math.Abs(days)/(yearDays*100m));
                rows.Add(ent.Credit
                    ?new KatmaRow("",null,null,ent.Amount,onDate,null,null,null,null,Math.Abs(days),interest,null)
                    :new KatmaRow("",null,null,null,null,null,null,ent.Amount,onDate,Math.Abs(days),null,interest));
                if(ent.Credit) crInterest+=interest; else drInterest+=interest;
            }

            // Totals come from the rows, so balance is credit minus debit, and its sign picks the
            // side label while the absolute value is returned.
            decimal crTotal=MoneyMath.Round2(rows.Where(r=>r.CrAmount.HasValue).Sum(r=>r.CrAmount!.Value));
            decimal drTotal=MoneyMath.Round2(rows.Where(r=>r.DrAmount.HasValue).Sum(r=>r.DrAmount!.Value));
            crInterest=MoneyMath.Round2(crInterest);
            drInterest=MoneyMath.Round2(drInterest);
            decimal balance=MoneyMath.Round2(crTotal-drTotal);
            decimal interestNet=MoneyMath.Round2(crInterest-drInterest);
            decimal total=MoneyMath.Round2(balance+interestNet);
            return new KatmaResult(rows,crTotal,drTotal,crInterest,drInterest,
                Math.Abs(balance),BalanceSideLabel(balance),
                Math.Abs(interestNet),BalanceSideLabel(interestNet),
                Math.Abs(total),BalanceSideLabel(total));

            //grace days and rate of the first tier that covers the given day count
            (int GraceDays,decimal Rate) ConditionFor(int dayCount) {
                // Tiers are sorted by UpToDays, so the lowest tier covering the count wins; past
                // the last limit the last tier applies.
                foreach(var (tierGrace,tierUpTo,tierRate) in conditions) {
                    if(dayCount<=tierUpTo) return (tierGrace,tierRate);
                }
                var (lastGrace,_,lastRate)=conditions[conditions.Count-1];
                return (lastGrace,lastRate);
            }

            //an entry's own line, written once before its first match
            void Show(KatmaEntry entry) {
                // Each entry's original amount and date appear once on its own side, however many
                // matches follow.
                if(!shown.Add(entry)) return;
                rows.Add(entry.Credit
                    ?new KatmaRow(entry.No,entry.Orig,entry.Date,null,null,null,null,null,null,null,null,null)
                    :new KatmaRow(entry.No,null,null,null,null,entry.Orig,entry.Date,null,null,null,null,null));
            }
        }

        /// <summary>A bill (goods document) as against a receipt, payment or journal.</summary>
        private static bool IsInvoiceDocType(string code) => DocTypes.All.TryGetValue(code, out var c) && c.Kind == DocKind.Goods;
    }
}
