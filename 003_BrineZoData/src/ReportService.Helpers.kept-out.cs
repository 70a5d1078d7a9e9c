/*
 * Builds three report data sets for the current company from the class's database context and
 * helper services. KatmamitiAsync clamps the as-of date, checks the first condition, reads the raw
 * ledger, runs the interest engine and expands its result into report rows. SaleFormIAsync
 * flattens document lines of the chosen document types into one row each, with the value sign set
 * by document type. TagPrintAsync loads register sale bills and first re-derives tax-leg rates for
 * parties whose group IsKarigariGroup accepts. It then emits one row per Form_15_Tax leg, with
 * free-account amounts and a mismatch flag for the whole bill.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.Helpers.cs.
public partial class ReportService
{
    /// <summary>
    /// Only conditions[0] drives the period end, the UseMonths check and the opening cap, so
    /// conditions must hold at least one entry; indexing an empty list throws.
    /// </summary>
    public async Task<KatmaResult> KatmamitiAsync(
        long accountId,
        DateOnly from, DateOnly to, DateOnly onDate, decimal rate,
        decimal openingRate, List<KatmaCondition> conditions,
        bool basis360, int daysBasis365, bool dueDaysNotForBalance)
    {
        DateOnly periodEnd = PeriodEnd(conditions[0].FromDate, conditions[0].Frequency);
        // Clamps the as-of date to the end of the first condition's period. An onDate past that
        // end is treated as the period end for the rest of the calculation.
        if (onDate > periodEnd) onDate = periodEnd;

        // Without due-period rows UseMonths yields no interest for any bill: clear it and tell the user why.
        if (conditions[0].UseMonths && !conditions.Any(c => c.MonthFrom == 0))
        {
            // The flag is cleared on the caller's own condition object before the throw. A second
            // call with the same list therefore passes this check and runs without UseMonths.
            conditions[0].UseMonths = false;
            throw new InvalidOperationException("No due-period rows on this conditions sheet — without them there is no interest for any bill (only UseMonths here). Add row(s) with PFrom = 0, or leave UseMonths untouched with no rows so every bill accrues under the realistic schedule.");
        }

        List<LedgerLine> book = await RawLedger(accountId, from, to);
        List<Row> rows;
        {
            // A zero opening rate falls back to the running rate: openingRate 0 with rate 12 gives
            // 12.
            decimal grcOpeningRate = openingRate != 0m ? openingRate : rate;
            // This runs before the engine call, so whatever it does to the first condition's
            // Opening is in place when Katmamiti reads the conditions.
            KatmaNextDueCap.CapConditionToNextDue(conditions[0].Opening, onDate);
            // The same rate fills both of the engine's first two rate arguments. The engine result
            // is wrapped in KatmaRep and expanded against the same ledger, so the rows line up
            // with book.
            KatmaRep grade = new(KatmaEngine.Katmamiti(book, conditions, rate, rate, grcOpeningRate, onDate, basis360, daysBasis365, "later", AdjMode.None, null, null));
            rows = KatmaReport.Expand(book, grade);
        }

        return new KatmaResult { Rows = rows };
    }

    public async Task<List<SaleFormIRow>> SaleFormIAsync(IReadOnlyCollection<string> docTypeCodes, DateOnly from, DateOnly to)
    {
        // Both ends of the date range are inclusive. Ordering by date, document number and line
        // number fixes the row order.
        var rows = await _db.DocumentLines.AsNoTracking()
            .Include(l => l.Document).ThenInclude(d => d.DocType)
            .Include(l => l.Document).ThenInclude(d => d.Party)
            .Include(l => l.Item)
            .Include(l => l.Warehouse)
            .Where(l => l.Document.CompanyId == _app.CompanyId
                     && docTypeCodes.Contains(l.Document.DocType.Code)
                     && l.Document.DocDate >= from && l.Document.DocDate <= to)
            .OrderBy(l => l.Document.DocDate).ThenBy(l => l.Document.DocNo).ThenBy(l => l.LineNo)
            .ToListAsync();

        var result = new List<SaleFormIRow>(rows.Count);
        foreach (var l in rows)
        {
            var d = l.Document;
            var type = d.DocType;
            // A missing party or warehouse gives empty strings rather than nulls.
            result.Add(new SaleFormIRow
            {
                Id = d.Id, LineId = l.Id,
                DocNo = d.DocNo, PrintDocNo = d.PrintDocNo,
                DocDate = d.DocDate, DocTypeCode = type.Code,
                Company = d.Party?.Name ?? "",
                Place = d.Party?.City ?? "",
                PartyGstin = d.Party?.Gstin ?? "",
                ItemName = l.Item.Name,
                Warehouse = l.Warehouse?.Code ?? "",
                Bags = l.Bags, Qty = l.Qty,
                LorryNo = d.LorryNo ?? "", ParchiNo = d.ParchiNo ?? "",
                Value = MoneyMath.Round2(l.Amount * (type.IsReceipt ? -1 : 1))
            });
        }
        return result;
    }

    // Form VAT — Section 15 register of every tax-group value the bill carried: each TAX leg with its OWN rate and value, tax-free columns, terms. A bill with one slab yields one row; SALE_MULTITAX with two slabs yields two rows of the same invoice
    public async Task<List<TagPrintRow>> TagPrintAsync(DateOnly from, DateOnly to)
    {
        // The party's group, tax group and extra names are loaded for the display and mismatch
        // checks below. Only extra names with a non-null AccountName are loaded.
        var docs = await _db.Documents.AsNoTracking()
            .Include(d => d.DocType)
            .Include(d => d.Party).ThenInclude(p => p.Group)
            .Include(d => d.Party).ThenInclude(p => p.ExtraNames.Where(x => x.AccountName != null))
            .Include(d => d.Party).ThenInclude(p => p.TaxGroup)
            .Include(d => d.Cst1Party)
            .Include(d => d.Lines).ThenInclude(l => l.Totals)
            .Where(d => d.CompanyId == _app.CompanyId && d.DocType.Kind == DocKind.Sale && d.DocType.CountsInRegister
                     && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.DocNo)
            .ToListAsync();

        // Zero-amount and tax-free totals are excluded. A zero tax leg only finds its account
        // below if that account also appears on some non-zero total.
        var acctIds = docs.SelectMany(d => d.Lines).SelectMany(l => l.Totals)
            .Where(t => t.Amount != 0 && t.AccountType != AccountType.TaxFree).Select(t => t.AccountId).Distinct().ToList();
        var accts = await _db.Accounts.AsNoTracking().Where(a => acctIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => new { a.Name, Type = a.AccountType, a.Rate });

        var result = new List<TagPrintRow>();
        foreach (var d in docs)
        {
            // Karigari slab group — re-derive the slab at the current master rate the same way the entry does. Single-term when the re-derived rate lands in exactly one bucket, otherwise pro-rate across buckets.
            if (d.PartyId is int grpPartyId && BrineZo.Domain.ItemService.IsKarigariGroup(await _party.GroupNameOf(grpPartyId)))
            {
                // Each item on the bill adds a 10 or 5 bucket, and the party's default rate is
                // added as a percentage. For example, items without Karigari10 and a default of
                // 0.12 give the set {5, 12}.
                var rateBuckets = (await _db.Items.AsNoTracking().Where(it => d.Lines.Select(l => l.ItemId).Contains(it.Id)).Select(it => it.Karigari10 ? 10m : 5m).Distinct().ToListAsync()).ToHashSet();
                rateBuckets.Add((await _party.DefaultTaxAmtRateAsync(grpPartyId)) * 100m);
                foreach (var line in d.Lines)
                {
                    // Each line must carry exactly one KgFreight total, because Single throws on
                    // none or several.
                    decimal freight = line.Totals.Single(t => t.AccountType == AccountType.KgFreight).Amount;
                    // With BilledQty 0 and AmountToUse 100, a freight of 5 gives 0.05, which
                    // rounds to a derived rate of 5.0. That matches a bucket, so every non-zero
                    // tax leg gets 0.05.
                    decimal freightRate = line.BilledQty != 0 && line.Bags != 0 ? freight * line.Bags / line.BilledQty : freight / line.AmountToUse;
                    decimal derived = decimal.Round(freightRate * 100m, 1);
                    if (rateBuckets.Contains(derived))
                        foreach (var t in line.Totals.Where(t => t.AccountType == AccountType.Tax && t.Amount != 0))
                            t.PerTaxAmtRate = derived / 100m;
                    else
                    {
                        // Zero-amount legs are summed here too but never rewritten, so they keep
                        // their stored rate.
                        decimal totSold = line.Totals.Where(t => t.AccountType == AccountType.Tax).Sum(t => t.Amount);
                        // When the tax legs or the freight sum to zero, the factor falls back to 1
                        // instead of dividing by zero.
                        decimal pA = totSold != 0 && freightRate != 0 ? freightRate * line.AmountToUse / totSold : 1m;
                        // Only legs whose current rate already matches a bucket count toward the
                        // covered amount.
                        decimal coveredIdx = line.Totals.Where(t => t.AccountType == AccountType.Tax && rateBuckets.Contains(decimal.Round(t.PerTaxAmtRate * 100m, 1))).Sum(t => t.PerTaxAmtRate) * line.AmountToUse;
                        foreach (var t in line.Totals.Where(t => t.AccountType == AccountType.Tax && t.Amount != 0))
                            t.PerTaxAmtRate = MoneyMath.Round2((freightRate - coveredIdx) * line.AmountToUse * (t.Amount / totSold)) / line.AmountToUse / pA;
                    }
                }
            }

            var freeTotals = await FreeAccountTotalsAsync(d.Lines);
            string customer = customer_display(d.Party, d.CustomerType);
            string own = Tin(d.Party?.Gstin);
            string end = Tin(d.Cst1Party?.Gstin);
            // The label is filled only when the end party has a TIN; otherwise it stays empty.
            string cst = end == "" ? "" : FY.Label(d.DocDate);
            string supply = IsInter(d.Party, d.BillingCity ?? "") ? "Inter" : "Intra";
            // Soft alert: when enough tax-keyed Form-VAT accounts carry a rate differing from this party's tax group, the bill was built on the wrong slab — chip, don't block, and never fire when the distinct rates can't even satisfy a bill type.
            decimal groupRate = (d.Party?.TaxGroup?.Rate ?? 0) * 100m;
            // The group rate is scaled by 100 to compare with account rates: 0.05 becomes 5. Legs
            // rated 5 and 12 set the flag, while legs all at 12 give one distinct rate and do not.
            // The one flag is copied onto every row of the bill.
            bool mismatch = d.Acct1 is int mA1p && accts.TryGetValue(mA1p, out var a1t) && a1t.Type == AccountType.Form_15_Tax
                && d.Lines.Any(l => l.Totals.Any(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax && (at.Rate ?? 0) != groupRate))
                && d.Lines.SelectMany(l => l.Totals.Where(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax).Select(t => accts[t.AccountId].Rate ?? 0)).Distinct().Count() >= 2;
            foreach (var line in d.Lines)
            {
                // The accts lookups here cannot miss, because the Where clause has already
                // required TryGetValue to succeed. Legs are sorted by effective rate (account rate
                // times PerTaxAmtRate), highest first.
                var taxes = line.Totals.Where(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax).OrderByDescending(t => (accts[t.AccountId].Rate ?? 0) * t.PerTaxAmtRate).ToList();
                for (int i = 0; i < taxes.Count; i++)
                {
                    var t = taxes[i];
                    // Pin and Terms are always blank. Only a "Purchase" customer type is shown as
                    // Seller.
                    var row = new TagPrintRow
                    {
                        Id = d.Id, DocNo = d.DocNo, PrintDocNo = d.PrintDocNo, DocDate = d.DocDate,
                        Customer = customer, Own = own, Place = d.BillingCity ?? "", Pin = "",
                        Terms = "", Supply = supply, Cst = cst, End = end,
                        CustomerType = d.CustomerType == "Purchase" ? "Seller" : "Buyer",
                        ItemName = line.Item.Name, RateText = line.RateText ?? "", Unit = line.Item.Unit,
                        Bags = line.Bags, Qty = line.Qty, BilledQty = line.BilledQty,
                        Amount = line.Amount, AmountToUse = line.AmountToUse,
                        SlabRate = (accts[t.AccountId].Rate ?? 0) * t.PerTaxAmtRate,
                        SlabValue = t.Amount,
                        HammaliAmount = freeTotals[(line.Id, AccountType.Hammali)],
                        DharmaKata = freeTotals[(line.Id, AccountType.HammaliAndDharmakata)],
                        VatMismatch = mismatch
                    };

                    result.Add(row);
                }
            }
        }
        // Bills without a Form_15_Tax leg contribute no rows.
        return result;
    }

    public sealed partial record LedgerLine(DateOnly Date, string No, string Type, string Particulars, decimal Debit, decimal Credit);
}
