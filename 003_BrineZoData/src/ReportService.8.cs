using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    private static readonly string[] LiabOrder = { "Capital Account", "Loans (Liability)", "Current Liabilities", "Branch / Divisions", "Suspense A/c" };
    private static readonly string[] AssetOrder = { "Fixed Assets", "Investments", "Current Assets", "Misc. Expenses (Asset)" };
    /// <summary>Invoice-value threshold for the GSTR-1 B2C (Large) table.</summary>
    public static readonly decimal Gstr1B2clThreshold = 1_00_000m;

    /// <summary>Sale-side document types read by GSTR-1.</summary>
    private static readonly string[] Gstr1SaleTypes = { "SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "SALE_VOUCHER", "FORM_I_DR", "TRANSFER_CHALLAN", "CREDIT_NOTE", "DEBIT_NOTE" };
    /// <summary>Purchase-side document types read by GSTR-2.</summary>
    private static readonly string[] Gstr2PurchaseTypes = { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "PURCHASE_VOUCHER", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER", "DEBIT_NOTE", "CREDIT_NOTE" };

    public async Task<KatmaResult> KatmamitiAsync(
        long accountId,
        DateOnly from, DateOnly to, DateOnly onDate, decimal rate,
        decimal openingRate, List<KatmaCondition> conditions,
        bool basis360, int daysBasis365, bool dueDaysNotForBalance)
    {
        // An empty conditions list throws here, because the first row sets the period. The as-on
        // date is clamped to that row's period end, so interest never runs past it.
        DateOnly periodEnd = PeriodEnd(conditions[0].FromDate, conditions[0].Frequency);
        if (onDate > periodEnd) onDate = periodEnd;

        // Without due-period rows UseMonths yields no interest for any bill: clear it and tell the user why.
        if (conditions[0].UseMonths && !conditions.Any(c => c.MonthFrom == 0))
        {
            // This flag is cleared on the caller's own condition object before the throw, so the
            // caller sees UseMonths off after the exception.
            conditions[0].UseMonths = false;
            throw new InvalidOperationException("No due-period rows on this conditions sheet — without them there is no interest for any bill (only UseMonths here). Add row(s) with PFrom = 0, or leave UseMonths untouched with no rows so every bill accrues under the realistic schedule.");
        }

        List<LedgerLine> book = await RawLedger(accountId, from, to);
        List<Row> rows;
        {
            // A zero opening rate means "same as the running rate", so opening balances fall back
            // to rate.
            decimal grcOpeningRate = openingRate != 0m ? openingRate : rate;
            // The opening condition is capped against the clamped as-on date, so this must stay
            // after the clamp above.
            KatmaNextDueCap.CapConditionToNextDue(conditions[0].Opening, onDate);
            KatmaRep grade = new(KatmaEngine.Katmamiti(book, conditions, rate, rate, grcOpeningRate, onDate, basis360, daysBasis365, "later", AdjMode.None, null, null));
            rows = KatmaReport.Expand(book, grade);
        }

        return new KatmaResult { Rows = rows };
    }

    /// <summary>Interest period end for the given frequency; quarters and half-years follow the April financial year.</summary>
    private static DateOnly PeriodEnd(DateOnly d, string frequency) => frequency switch
    {
        "Monthly" => new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)),
        "Quarterly" => new DateOnly(d.Year, (d.Month - 1) / 3 * 3 + 3, DateTime.DaysInMonth(d.Year, (d.Month - 1) / 3 * 3 + 3)),
        "HalfYearly" => d.Month >= 4 && d.Month <= 9 ? new DateOnly(d.Year, 9, 30) : new DateOnly(d.Month >= 10 ? d.Year + 1 : d.Year, 3, 31),
        "Yearly" => new DateOnly(d.Month >= 4 ? d.Year + 1 : d.Year, 3, 31),
        _ => new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)),
    };

    /// <summary>Spreads the net outstanding balance over the most recent bills: a fully outstanding bill gets its interest date stamped; a partly outstanding bill is split into parts matched against the earlier receipts, plus one part for the amount still open.</summary>
    private static void SplitOutstanding(List<Row> rows, decimal netBal)
    {
        // A zero balance leaves every row untouched.
        if (netBal == 0) return;
        // A positive net balance is matched against the Credit column of the bills and the Debit
        // column of the receipts. A negative balance swaps the two columns.
        bool debit = netBal > 0;
        decimal remaining = Math.Abs(netBal);
        // Reverse chronological: the most recent transaction is the unrealised one, then working back in time.
        for (int i = rows.Count - 1; i >= 0 && remaining > 0m; i--)
        {
            decimal amt = debit ? rows[i].Credit : rows[i].Debit;
            if (amt <= 0m) continue;
            if (amt <= remaining)
            {
                // Fully outstanding: stamp the checkpoint so this bill's interest reads to the statement end.
                rows[i].IntDate = rows[i].Date;
                remaining = MoneyMath.Round2(remaining - amt);
                continue;
            }
            // Partly outstanding: the recovered part is split against the earlier receipts, walking back from the bill.
            decimal recovered = MoneyMath.Round2(amt - remaining);
            string oldest = rows[i].Remark;
            DateOnly oldestDue = rows[i].DueDate, oldestDate = rows[i].Date;
            bool oldestOpening = rows[i].IsOpening;
            long oldestDocId = rows[i].DocId;
            string oldestDocType = rows[i].DocType;
            // Parts = progressive chunks of the recovered amount, last one balanced-out.
            List<decimal> chunks = new();
            decimal left = recovered;
            for (int j = i - 1; j >= 0 && left > 0m; j--)
            {
                decimal ra = debit ? rows[j].Debit : rows[j].Credit;
                if (ra <= 0m) continue;
                decimal take = Math.Min(ra, left);
                chunks.Add(MoneyMath.Round2(take));
                left = MoneyMath.Round2(left - take);
            }
            // Whatever the earlier receipts cannot cover becomes one more chunk, so the chunks
            // always add up to recovered.
            if (left > 0m) chunks.Add(left);
            // The chunks were collected newest-first. Reversing them puts the parts in date order.
            chunks.Reverse();
            // The bill row is replaced in place. The recovered parts go first and the open part
            // last, all at the bill's own date and document.
            rows.RemoveAt(i);
            int at = i;
            foreach (decimal ch in chunks)
            {
                // The remark shows the recovered total and that total minus this chunk.
                decimal run = MoneyMath.Round2(recovered - ch);
                rows.Insert(at++, new Row(oldestDate, oldestDue, oldestDue, $"{oldest} {recovered:0}-{run:0}", debit ? ch : 0m, debit ? 0m : ch, oldestOpening, oldestDocId, oldestDocType));
            }
            // The open part carries the bill date in the slot a fully outstanding bill gets
            // stamped with, so only this part reads interest from the bill date.
            rows.Insert(at, new Row(oldestDate, oldestDue, oldestDate, $"{oldest} -({amt:0}-{recovered:0})", debit ? remaining : 0m, debit ? 0m : remaining, oldestOpening, oldestDocId, oldestDocType));
            // Only one bill can be partly outstanding, so the walk stops after it.
            return;
        }
    }

    private static int Days360(DateOnly start, DateOnly end)
    {
        // 30/360 day count: month as 30 days, partial month by day number (capped at 30)
        int d1 = start.Day == 31 ? 30 : start.Day;
        int d2 = end.Day == 31 ? 30 : end.Day;
        // Day 31 counts as 30. For example, Jan 31 to Mar 1 gives 2*30 + (1 - 30) = 31 days.
        return (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + (d2 - d1);
    }

    public async Task<List<SaleFormIRow>> SaleFormIAsync(IReadOnlyCollection<string> docTypeCodes, DateOnly from, DateOnly to)
    {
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

        // Zero and tax-free totals are left out, so the taxes filter below also drops zero-amount
        // tax legs: TryGetValue fails for them.
        var acctIds = docs.SelectMany(d => d.Lines).SelectMany(l => l.Totals)
            .Where(t => t.Amount != 0 && t.AccountType != AccountType.TaxFree).Select(t => t.AccountId).Distinct().ToList();
        var accts = await _db.Accounts.AsNoTracking().Where(a => acctIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => new { a.Name, Type = a.AccountType, a.Rate });

        var result = new List<TagPrintRow>();
        foreach (var d in docs)
        {
            // Karigari slab group — re-derive the slab at the current master rate the same way the entry does. Single-term when the re-derived rate lands in exactly one bucket, otherwise pro-rate across buckets.
            if (d.PartyId is int grpPartyId && BrineZo.Domain.ItemService.IsKarigariGroup(await _party.GroupNameOf(grpPartyId)))
            {
                // Each item falls in the 10% or 5% bucket. The party's default rate is added as a
                // third possible bucket.
                var rateBuckets = (await _db.Items.AsNoTracking().Where(it => d.Lines.Select(l => l.ItemId).Contains(it.Id)).Select(it => it.Karigari10 ? 10m : 5m).Distinct().ToListAsync()).ToHashSet();
                rateBuckets.Add((await _party.DefaultTaxAmtRateAsync(grpPartyId)) * 100m);
                foreach (var line in d.Lines)
                {
                    // Single throws when a line has no KgFreight total or has more than one.
                    decimal freight = line.Totals.Single(t => t.AccountType == AccountType.KgFreight).Amount;
                    // The rate is worked per bag when both billed qty and bags are non-zero.
                    // Otherwise it is taken against AmountToUse, which must then be non-zero.
                    decimal freightRate = line.BilledQty != 0 && line.Bags != 0 ? freight * line.Bags / line.BilledQty : freight / line.AmountToUse;
                    // A rate of 0.05 becomes 5.0 here, compared in the same one-decimal percent
                    // form as the buckets.
                    decimal derived = decimal.Round(freightRate * 100m, 1);
                    if (rateBuckets.Contains(derived))
                        foreach (var t in line.Totals.Where(t => t.AccountType == AccountType.Tax && t.Amount != 0))
                            t.PerTaxAmtRate = derived / 100m;
                    else
                    {
                        decimal totSold = line.Totals.Where(t => t.AccountType == AccountType.Tax).Sum(t => t.Amount);
                        // When the tax legs sum to zero, the factor falls back to 1 instead of
                        // dividing by zero.
                        decimal pA = totSold != 0 ? freightRate * line.AmountToUse / totSold : 1m;
                        decimal coveredIdx = line.Totals.Where(t => t.AccountType == AccountType.Tax && rateBuckets.Contains(decimal.Round(t.PerTaxAmtRate * 100m, 1))).Sum(t => t.PerTaxAmtRate) * line.AmountToUse;
                        foreach (var t in line.Totals.Where(t => t.AccountType == AccountType.Tax && t.Amount != 0))
                            t.PerTaxAmtRate = MoneyMath.Round2((freightRate - coveredIdx) * line.AmountToUse * (t.Amount / totSold)) / line.AmountToUse / pA;
                    }
                }
            }

            var freeTotals = await FreeAccountTotalsAsync(d.Lines);
            // The label is worked out once per bill and repeated on every slab row.
            string customer = customer_display(d.Party, d.CustomerType);
            string own = Tin(d.Party?.Gstin);
            string end = Tin(d.Cst1Party?.Gstin);
            // The financial-year label appears only when an end party GSTIN exists.
            string cst = end == "" ? "" : FY.Label(d.DocDate);
            string supply = IsInter(d.Party, d.BillingCity ?? "") ? "Inter" : "Intra";
            // Soft alert: when enough tax-keyed Form-VAT accounts carry a rate differing from this party's tax group, the bill was built on the wrong slab — chip, don't block, and never fire when the distinct rates can't even satisfy a bill type.
            decimal groupRate = (d.Party?.TaxGroup?.Rate ?? 0) * 100m;
            // All three tests must hold. The bill's first account is a Form 15 tax account, some
            // Form 15 leg differs from the party's group rate, and the legs carry at least two
            // distinct rates. A single-rate bill never raises the flag.
            bool mismatch = d.Acct1 is int mA1p && accts.TryGetValue(mA1p, out var a1t) && a1t.Type == AccountType.Form_15_Tax
                && d.Lines.Any(l => l.Totals.Any(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax && (at.Rate ?? 0) != groupRate))
                && d.Lines.SelectMany(l => l.Totals.Where(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax).Select(t => accts[t.AccountId].Rate ?? 0)).Distinct().Count() >= 2;
            foreach (var line in d.Lines)
            {
                // Legs are ordered by effective slab rate, highest first, so the highest slab of a
                // multi-tax invoice is printed first.
                var taxes = line.Totals.Where(t => t.AccountType == AccountType.Tax && accts.TryGetValue(t.AccountId, out var at) && at.Type == AccountType.Form_15_Tax).OrderByDescending(t => (accts[t.AccountId].Rate ?? 0) * t.PerTaxAmtRate).ToList();
                for (int i = 0; i < taxes.Count; i++)
                {
                    var t = taxes[i];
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
        return result;
    }

    private static string[] RegisterDocTypes(bool purchase) => purchase
        ? new[] { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "PURCHASE_VOUCHER", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER", "DEBIT_NOTE" }
        : new[] { "SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "SALE_VOUCHER", "FORM_I_DR", "TRANSFER_CHALLAN", "CREDIT_NOTE" };

    /// <summary>
    /// Zero reads "Dr." here, while CrDrLabel and BalanceSideLabel treat zero as "Cr.".
    /// </summary>
    internal static string DrCrLabel(decimal signedDrPositive) => signedDrPositive >= 0m ? "Dr." : "Cr.";

    /// <summary>Splits a line's bags and qty into inward and outward columns: (inBags, inQty, outBags, outQty).</summary>
    internal static (decimal InBags, decimal InQty, decimal OutBags, decimal OutQty) SplitInOut(string docType, decimal bags, decimal qty)
    {
        // Notes go to a fixed side whatever their sign. A credit note is negated into the outward
        // columns.
        if (docType == "DEBIT_NOTE") return (bags, qty, 0m, 0m);
        if (docType == "CREDIT_NOTE") return (0m, 0m, -bags, -qty);
        // Any positive qty or bags sends the line inward, even when the other value is negative.
        if (qty > 0m || bags > 0m) return (bags, qty, 0m, 0m);
        if (qty < 0m || bags < 0m) return (0m, 0m, -bags, -qty);
        return (0m, 0m, 0m, 0m);
    }

    /// <summary>Percentage charge on the value, or a per-quintal charge once the rate is above the limit.</summary>
    internal static decimal ChargeAmount(bool enabled, decimal pct, decimal upto, decimal perQtl, decimal rate, decimal value, decimal qty)
    {
        if (!enabled) return 0m;
        // A limit of zero turns the per-quintal branch off. Example percentage path: value 10000
        // at 1.5% gives 150.
        if (upto > 0m && rate > upto) return MoneyMath.Round2(qty * perQtl);
        return MoneyMath.Round2(value * pct / 100m);
    }

    internal static string PartyWithCity(Party? p)
    {
        if (p == null) return "";
        return string.IsNullOrWhiteSpace(p.City) ? p.Name : p.Name + ", " + p.City;
    }

    internal static string QtyOrBlank(decimal q) => q != 0m ? q.ToString("0.###") : "";

    internal static string MoneyOrBlank(decimal a) => a != 0m ? MoneyZ(a) : "";

    internal static string AverageRate(decimal amt, decimal qty) => qty > 0m ? MoneyZ(MoneyMath.Round2(amt / qty)) : "";

    internal static string QtyTextOrBlank(decimal v) => v == 0m ? "" : Qty(v);

    internal static string NormalizeCode(string c) => (c ?? "").Trim().ToUpperInvariant();

    /// <summary>Form J counts only the lines without a buyer; every other document uses its GST taxable value.</summary>
    internal static decimal RegisterTaxableValue(Document d)
    {
        if (d.DocTypeCode != "FORM_J") return GstTaxableValue(d);
        // Form J lines that have a buyer are left out of the register value.
        return MoneyMath.Round2(d.Lines.Where(l => l.BuyerPartyId == null).Sum(l => l.Amount));
    }

    /// <summary>
    /// Notes carry a negative sign so they reduce the register totals.
    /// </summary>
    internal static decimal NoteSign(Document d) => d.DocTypeCode is "CREDIT_NOTE" or "DEBIT_NOTE" ? -1m : 1m;

    /// <summary>Sort key for a GSTIN; blanks sort last.</summary>
    internal static string GstinSortKey(string gstin) => string.IsNullOrWhiteSpace(gstin) ? "\uFFFF" : gstin.Trim().ToUpperInvariant();

    internal static decimal SumOf(IEnumerable<Gstr1Invoice> xs, Func<Gstr1Invoice, decimal> f) => xs.Sum(f);

    /// <summary>Document number reduced to its letters and digits, upper-cased, leading zeros dropped ("0" when nothing is left).</summary>
    internal static string NormalizeDocNo(string s)
    {
        // Only leading zeros are dropped. For example, "007/A" becomes "7A", and "000" ends up as
        // "0".
        string key = new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant().TrimStart('0');
        return key.Length != 0 ? key : "0";
    }

    internal static bool IsBookCode(string code) => code == "CASH_BOOK" || code == "JOURNAL_BOOK";

    internal static string CrDrLabel(decimal v) => v >= 0m ? "Cr." : "Dr.";

    /// <summary>
    /// An unknown code returns false instead of throwing.
    /// </summary>
    internal static bool IsPartyVoucher(string code) =>
        DocTypes.All.TryGetValue(code, out DocTypeConfig cfg) && cfg.Kind == DocKind.Voucher && cfg.PartySide != PartySide.None && !cfg.IsCashDoc;

    internal static bool IsCashOrJournalBook(string code) => code == "CASH_BOOK" || code == "JOURNAL_BOOK";

    internal static string BalanceSideLabel(decimal v) => v >= 0m ? "Cr." : "Dr.";

    public sealed partial record LedgerLine(DateOnly Date, string No, string Type, string Particulars, decimal Debit, decimal Credit);
}
