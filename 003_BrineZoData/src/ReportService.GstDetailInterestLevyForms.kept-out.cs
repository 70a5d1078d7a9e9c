/*
 * Produces the GST reports: a drill-down into one section of a computed return, a GSTR-2B
 * allocation against portal rows, a GSTR-3B summary, Form L-1 and Form E listings, a levy payment
 * lookup, and interest on debtors. Vouchers come from the PurchaseRegister and SalesRegister
 * engines, or from a DbContext opened from the factory. Each report is built as a ReportResult of
 * column definitions, row dictionaries keyed by column id, and totals. L-1 and Form E rows carry a
 * pipe-separated ReportResult.Sign string, and the local E helper parses it back to fill totals
 * and footer hints. FormEAsync relies on GetLevyPaymentsAsync for both market-fee and RD tax
 * figures.
 */
using System.IO.Compression;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.GstDetailInterestLevyForms.cs.
public partial class ReportService
{
    /// <summary>Section drill-down.</summary>
    public async Task<ReportResult> GstrSectionDetailAsync(
        DateOnly from,
        DateOnly to,
        string companyGstin,
        string companyStateCode,
        bool inward,
        string section
    )
    {
        // The whole return is computed first, then one section is chosen from it. An unknown
        // section gives an empty report titled with the upper-cased section name.
        var g = await ReturnAsync(from, to, companyGstin, companyStateCode, inward);
        return section switch
        {
            "b2b" => InvoiceLines(
                $"B2B Sales - {from.ToString("dd-MMM-yyyy")} to {to.ToString("dd-MMM-yyyy")}",
                g.B2b
            ),
            "b2cl" => InvoiceLines(
                $"B2C Large (inter-state > ₹1 lakh) - {from.ToString("dd-MMM-yyyy")} to {to.ToString("dd-MMM-yyyy")}",
                g.B2cl
            ),
            "b2cs" => B2cs(from, to, g),
            "cdnr" => InvoiceLines(
                $"Credit/Debit Notes (Registered) - {from.ToString("dd-MMM-yyyy")} to {to.ToString("dd-MMM-yyyy")}",
                g.Cdnr
            ),
            "cdnur" => InvoiceLines(
                $"Credit/Debit Notes (Unregistered) - {from.ToString("dd-MMM-yyyy")} to {to.ToString("dd-MMM-yyyy")}",
                g.Cdnur
            ),
            "formj" => FormJSec(from, to, g, inward),
            "docs" => Docs(from, to, g),
            "hsn" => Hsn(from, to, g),
            "nil" => NilLines(from, to, g),
            _ => new ReportResult { Title = section.ToUpper() },
        };
    }

    /// <summary>Allocates 2B-portal rows to the vouchers they match.</summary>
    public async Task<ReportResult> Gstr2bReconAsync(DateOnly from, DateOnly to, IReadOnlyList<Gstr2bInvoice> portal)
    {
        // Only B2B-category purchase vouchers in the range take part in the allocation.
        var b2bs = await BrineZo.Domain.Engines.PurchaseRegister.LoadAsync(
            from,
            to,
            supplyCategory: Gstr2bReconciler.SupplyCategoryB2B
        );
        // Compare pairs the book vouchers with the portal rows. FindDeviations turns those pairs
        // into the list that gives one report row each.
        var devs = Gstr2bReconciler.FindDeviations(Gstr2bReconciler.Compare(b2bs, portal));

        var r = new ReportResult { Title = $"GSTR-2B Allocation - {Date(from)} to {Date(to)}" };
        r.Columns =
        [
            new("matched", "Matched"),
            new("podate", "Portal Date", Width: 0.9),
            new("bill", "Book Bill No"),
            new("supplier", "Supplier", Width: 1.5),
            new("amt", "Amount", IsAmount: true, Width: 1.0),
            new("account", "Account", Width: 1.4),
            new("narration", "Narration", Width: 2.0),
            new("voucher", "Voucher", Width: 0.9),
            new("podoc", "Portal Doc No"),
            new("portalsup", "Portal Supplier", Width: 1.5),
            new("portalamt", "Portal Amount", IsAmount: true, Width: 1.0),
        ];

        foreach (var d in devs)
        {
            // Every row starts with Sign "1". FinDay is "1" when the kind starts with Booked,
            // otherwise "0".
            var row = new Dictionary<string, string>
            {
                [ReportResult.Sign] = "1",
                [ReportResult.FinDay] = d.Kind.Starts(Deviation.Booked) ? "1" : "0",
            };
            // Book-side fields are filled only for Booked kinds. Supplier falls back to the GSTIN
            // when the name is null, and the voucher shows as "Pur-" plus its number.
            if (d.Kind.Starts(Deviation.Booked))
            {
                var p = d.Booked!;
                row["supplier"] = p.SupplierName ?? p.Gstin;
                row["bill"] = p.InvoiceNumber;
                row["date"] = Date(p.InvoiceDate);
                row["amt"] = MoneyZ(p.TotalAmount);
                row["account"] = p.PurchaseLedgerName ?? "";
                row["narration"] = p.Narration ?? "";
                row["voucher"] = $"Pur-{p.VoucherNo}";
            }
            // Portal-side fields are filled independently, so a row can carry both sides. The
            // portal amount is taxable plus total tax.
            if (d.Kind.Starts(Deviation.InPortal))
            {
                var i = d.Portal!;
                row["podate"] = Date(i.DocDate);
                row["podoc"] = i.DocNo;
                row["portalsup"] = i.ContributorName;
                row["portalamt"] = MoneyZ(i.Taxable + i.TotalTax);
            }

            // A match shows its date drift in days. Example: a drift of 3 shows "date drift +3d",
            // -2 shows "-2d", and 0 shows "date match". Unlisted kinds show "—".
            row["matched"] = d.Kind switch
            {
                Deviation.Matched => $"Matched ({(d.DateDrift != 0 ? $"date drift {d.DateDrift:+#;-#;0}d" : "date match")})",
                Deviation.Mismatch => "Mismatch",
                Deviation.BookedNotInPortal => "Booked, not in 2B",
                Deviation.InPortalNotBooked => "In 2B, not booked",
                Deviation.CancelledInPortal => "Cancelled in 2B",
                _ => "—",
            };
            r.Rows.Add(row);
        }

        // Sums signed taxable plus signed tax over portal rows whose category is B2B or CDNR.
        // Unless k is RowAll, the sum is further limited to rows whose category equals k.
        decimal Portal(string k) =>
            portal.Where(i =>
                    i.ActionCategory is Gstr2bReconciler.B2bSupplyCategory or Gstr2bReconciler.CdnrSupplyCategory
                    && (k == ReportResult.RowAll || i.ActionCategory == k)
                )
                .Sum(i => i.SignedTaxable + i.SignedTax);

        // Subtotals count the deviations of each kind, and the "portal" subtotal adds the B2B and
        // CDNR portal sums.
        r.Subtotals[Deviation.Matched] = devs.Count(d => d.Kind == Deviation.Matched).ToString();
        r.Subtotals[Deviation.Mismatch] = devs.Count(d => d.Kind == Deviation.Mismatch).ToString();
        r.Subtotals[Deviation.BookedNotInPortal] = devs.Count(d => d.Kind == Deviation.BookedNotInPortal).ToString();
        r.Subtotals[Deviation.InPortalNotBooked] = devs.Count(d => d.Kind == Deviation.InPortalNotBooked).ToString();
        r.Subtotals["portal"] = MoneyZ(Portal(Gstr2bReconciler.B2bSupplyCategory) + Portal(Gstr2bReconciler.CdnrSupplyCategory));

        // Each tag line shows the kind's count and a portal amount. The booked-not-in-2B line
        // always shows 0.00, since those rows have no portal side.
        r.TotalsByTag[Deviation.Matched] = $"Matched    {r.Subtotals[Deviation.Matched]}   {MoneyZ(Portal(Gstr2bReconciler.MatchedCategory))}";
        r.TotalsByTag[Deviation.Mismatch] = $"Mismatch   {r.Subtotals[Deviation.Mismatch]}   {MoneyZ(Portal(Gstr2bReconciler.MismatchCategory))}";
        r.TotalsByTag[Deviation.BookedNotInPortal] = $"Booked, not in 2B   {r.Subtotals[Deviation.BookedNotInPortal]}   0.00";
        r.TotalsByTag[Deviation.InPortalNotBooked] = $"In 2B, not booked   {r.Subtotals[Deviation.InPortalNotBooked]}   {MoneyZ(Portal(Gstr2bReconciler.NotInBooksCategory))}";
        return r;
    }

    /// <summary>GSTR-3B from book.</summary>
    public async Task<Gstr3bResult> Gstr3bDetailAsync(DateOnly from, DateOnly to)
    {
        // Loads every sales and purchase voucher in the period with no category filter. All the
        // figures below are taken from these two lists and from the GstFiling result.
        var outward = await BrineZo.Domain.Engines.SalesRegister.LoadAsync(from, to);
        var inward = await BrineZo.Domain.Engines.PurchaseRegister.LoadAsync(from, to);

        // T adds the taxable values of a voucher set.
        decimal T(IEnumerable<RegisterVoucher> v) => v.Sum(x => x.Taxable);

        // Registered outward supplies are non-composition sales vouchers that carry a GSTIN.
        var regB2b = T(outward.Where(v => !v.IsCompositionSupplyCategory && v.Gstin != ""));
        // Exempt registered supplies also need every item at zero rate and zero cess. A voucher
        // with no items passes, because All is true on an empty list.
        var regExempt = T(
            outward.Where(v =>
                !v.IsCompositionSupplyCategory
                && v.Gstin != ""
                && v.Items.All(i => i.GstRate == 0 && i.Cess == 0)
            )
        );
        var ret = BrineZo.Domain.Engines.GstFiling.ComputeFor(from, to);

        // q1 is true only when DefaultFinanceCreditDays is 1. It switches the billing-date tests
        // below from "on or after the start" to "up to the threshold".
        var q1 = BrineZo.SettingsReader.DefaultFinanceCreditDays == 1;
        var eligDate = from;
        // Moves `from` forward to the next Saturday (the same day if it is already Saturday), then
        // adds 7 × start week, 7 × neg bills and the days override. Example: from a Wednesday,
        // with start week 1, neg bills 0 and override 2, this is 3 + 7 + 0 + 2 = 12 days.
        var threshold = eligDate.AddDays(
            ((int)DayOfWeek.Saturday - (int)eligDate.DayOfWeek + 7) % 7
                + 7 * BrineZo.SettingsReader.DefaultFinanceStartWeek
                + (7 * BrineZo.SettingsReader.DefaultFinanceNegBills + BrineZo.SettingsReader.DefaultFinanceDaysOverride)
        );
        // Mismatch bills are taxable, non-composition, GSTIN-bearing purchases whose party state
        // code is "96" or differs from the place of supply.
        var mismatch = inward.Where(v =>
                !v.IsCompositionSupplyCategory
                && v.IsTaxApplicable
                && v.Gstin != ""
                && (v.PartyStateCode == "96" || v.PartyStateCode != v.PlaceOfSupply)
        )
            .ToList();
        var r31 = mismatch.Sum(m => m.Taxable);
        var t31 = mismatch.Sum(m => m.Igst + m.Cgst + m.Sgst);
        var trap311 = BrineZo.Domain.Engines.GstFiling.TransitionalEx;
        // trap31112 is taken here, before the reverse-charge amounts are added to r31 further
        // down. That later addition therefore does not reach it.
        var trap31112 = q1 ? r31 : BrineZo.Domain.Engines.GstFiling.TransitionalEx;
        // When `from` is before the fixed cutoff date, every mismatch bill counts. Otherwise only
        // bills with a billing date count: up to the threshold when q1, or on or after `from` when
        // not.
        var trap31115 = mismatch
            .Where(m =>
                eligDate < new DateOnly(2017, 7, 1)
                || (
                    m.BillingDate.HasValue
                    && (q1 ? m.BillingDate <= threshold : m.BillingDate >= eligDate)
                )
            )
            .Sum(m => m.Taxable);

        var eligOut = regB2b;
        // Eligible inward is the complement of those tests. It keeps taxable, non-composition,
        // GSTIN-bearing purchases whose state matches the place of supply, and drops those whose
        // billing date fails the date test once the cutoff has passed.
        var eligIn = T(
            inward.Where(v =>
                !v.IsCompositionSupplyCategory
                && v.IsTaxApplicable
                && v.Gstin != ""
                && !(v.PartyStateCode == "96" || v.PartyStateCode != v.PlaceOfSupply)
                && !(
                    eligDate >= new DateOnly(2017, 7, 1)
                    && v.BillingDate.HasValue
                    && (q1 ? v.BillingDate > threshold : v.BillingDate < eligDate)
                )
            )
        );
        // The capital test is applied per item id. A voucher counts as capital when any of its
        // items passes.
        var capital = BrineZo.Approval.AccountCapital.IsCapital;
        var eligOutApplicable = T(
            outward.Where(v =>
                v.IsRegularSupplyCategory && v.Gstin != "" && v.Items.Any(i => capital(i.ItemId))
            )
        );
        // Capital purchases that AccountCategory.IsInput does not classify as input, judged by doc
        // type and indirect account name.
        var eligInApplicable = T(
            inward.Where(v =>
                !v.IsCompositionSupplyCategory
                && !BrineZo.Approval.AccountCategory.IsInput(v.DocTypeCode, v.IndirectAccountName)
                && v.Items.Any(i => capital(i.ItemId))
            )
        );
        // Capital purchases whose indirect account name contains "blocked", compared
        // case-insensitively; a null name never matches.
        var eligNotAvail = T(
            inward.Where(v =>
                !v.IsCompositionSupplyCategory
                && v.Items.Any(i => capital(i.ItemId))
                && (v.IndirectAccountName ?? "").Contains(
                    "blocked",
                    StringComparison.OrdinalIgnoreCase
                )
            )
        );
        var eligInEligible = BrineZo.Domain.Engines.Round.Of(eligIn - eligInApplicable);
        var eligInAll = T(inward.Where(v => !v.IsCompositionSupplyCategory));
        var itcAll = ret.Itc.Igst + ret.Itc.Cgst + ret.Itc.Sgst;

        var netI = eligOut - ret.Itc.Igst;
        var netC = eligOut - ret.Itc.Cgst;
        var netS = eligOut - ret.Itc.Sgst;

        // From here on, r31 includes the 31A reverse-charge totals. This value feeds the first
        // result field and Itc31Flag.
        r31 += ret.Rcm31A.Igst + ret.Rcm31A.Cgst + ret.Rcm31A.Sgst;
        // Ineligible ITC is all non-composition inward minus the rounded eligible-net figure, plus
        // the not-available amount and the fixed Block amount.
        var ineligItc =
            (eligInAll - eligInEligible) + eligNotAvail + BrineZo.Domain.Engines.GstFiling.Block;
        var adjI = ret.Itc.Igst;
        // adjC repeats the ineligible sum and adds outward-eligible minus outward-applicable and
        // the CGST ITC. adjI and adjS carry only their ITC heads.
        var adjC =
            (eligOut - eligOutApplicable)
            + ret.Itc.Cgst
            + ((eligInAll - eligInEligible) + eligNotAvail + BrineZo.Domain.Engines.GstFiling.Block);
        var adjS = ret.Itc.Sgst;
        var pay = BrineZo.Domain.Engines.GstFiling.Payable(
            eligIn,
            eligOutApplicable,
            eligNotAvail,
            ret.Itc,
            ret.Rcm31A.Igst + ret.Rcm31A.Cgst + ret.Rcm31A.Sgst
        );

        // Credit is the rounded sum of paid IGST, CGST and SGST. Negative is cash minus those
        // payments. Itc31Flag is 0 when (not q1 and r31 is nonzero) or t31 is nonzero, otherwise
        // 1. A mismatch bill's posting date falls back to its voucher date.
        var r = new Gstr3bResult(
            r31,
            t31,
            trap311,
            trap31112,
            trap31115,
            ret.GetAdv7 + ret.Rcm31E,
            ret.Adv9 + ret.Rcm31F,
            ret.Rcm31A,
            ret.RcmRegd,
            ret.NonImportRcm,
            ret.ImportRcm,
            ret.Adv7A + ret.Rcm31D,
            ret.Adv7B + ret.Rcm31C,
            BrineZo.Domain.Engines.GstFiling.Cdnr,
            regExempt,
            ret.ExpTurn + ret.Sez,
            ret.NonGst,
            eligIn,
            eligOutApplicable,
            eligNotAvail,
            ret.Itc,
            ret.Rcm31A.Igst + ret.Rcm31A.Cgst + ret.Rcm31A.Sgst,
            ineligItc,
            adjI,
            adjC,
            adjS,
            eligOut,
            ret.Gss,
            ret.GssAdv,
            netI,
            netC,
            netS,
            BrineZo.Domain.Engines.GstFiling.Interest,
            BrineZo.Domain.Engines.GstFiling.Fees,
            ret.Penalty,
            pay,
            ret.Pmt,
            ret.IntPaid,
            Credit: MoneyMath.Round2(ret.Pmt.Igst + ret.Pmt.Cgst + ret.Pmt.Sgst),
            Negative: MoneyMath.Round2(
                (ret.Cash.Igst + ret.Cash.Cgst + ret.Cash.Sgst)
                    - (ret.Pmt.Igst + ret.Pmt.Cgst + ret.Pmt.Sgst)
            ),
            FinanceCreditDays: q1 ? 1 : 0,
            FinanceEligibilityDate: eligDate,
            FinanceStartWeek: BrineZo.SettingsReader.DefaultFinanceStartWeek,
            FinanceNegBills: BrineZo.SettingsReader.DefaultFinanceNegBills,
            FinanceDaysOverride: BrineZo.SettingsReader.DefaultFinanceDaysOverride,
            Itc31Narration: BrineZo.Domain.Engines.GstFiling.Narr,
            Itc31Flag: ((!q1 && r31 != 0) || t31 != 0) ? 0 : 1,
            CheckIneligibleItcFlag: 0,
            MismatchBills: mismatch.Select(m => new Gstr3bMismatchBill(
                    $"Pur-{m.VoucherNo}",
                    m.Date,
                    m.PostingDate ?? m.Date,
                    m.InvoiceNumber,
                    m.BillingDate,
                    m.PartyName,
                    m.PartyStateName,
                    m.Taxable,
                    m.Igst,
                    m.Cgst,
                    m.Sgst
                ))
                .ToList()
        );
        return r;
    }

    /// <summary>Form L-1.</summary>
    public async Task<ReportResult> FormL1Async(DateOnly from, DateOnly to, long? purchaserPartyId = null)
    {
        await using var c = await factory.CreateDbContextAsync();
        // Commodity tax types are loaded synchronously into a dictionary by id. ItemGst.TaxType
        // uses this dictionary to resolve each line.
        var csv = c.TaxTypeMasters.AsNoTracking().Where(t => t.Type == "Commodity").ToDictionary(t => t.Id, t => t);
        var vouchers = await BrineZo.Domain.Engines.PurchaseRegister.LoadAsync(from, to, purchaserPartyId: purchaserPartyId);
        // The purchaser's name is looked up only when one is given. The subtitle shows "(All)"
        // otherwise.
        var commName = purchaserPartyId is null
            ? null
            : await c.Accounts.AsNoTracking().Where(a => a.Id == purchaserPartyId).Select(a => a.Name).FirstOrDefaultAsync();

        // A voucher is a credit note when its code starts with "Pur-CD", or when its type name
        // contains "credit" and its code does not start with "Pur-DD". A null code with a "credit"
        // name still counts.
        bool CreditNote(RegisterVoucher v) =>
            (v.DocTypeCode?.StartsWith("Pur-CD", StringComparison.OrdinalIgnoreCase) == true)
            || ((v.DocTypeName ?? "").Contains("credit", StringComparison.OrdinalIgnoreCase)
                && !(v.DocTypeCode?.StartsWith("Pur-DD", StringComparison.OrdinalIgnoreCase) ?? false));

        // A voucher qualifies when it is not a credit note and either some item has a purchase or
        // sale tax nature above zero, or its taxable value is nonzero.
        bool Qualifies(RegisterVoucher v) =>
            !CreditNote(v) && (v.Items.Any(i => i.PurchTaxNature > 0 || i.SaleTaxNature > 0) || v.Taxable != 0);

        var r = new ReportResult { Title = $"GSTR-9 Form L-1 - {SettingsReader.CompanyName} - {Date(from)} to {Date(to)}" };
        r.SubTitle = $"Desc: {commName ?? "(All)"}   Irecovery Tax g.Type: All   {SettingsReader.GstFLSHeaderText}";
        r.Columns =
        [
            new("date", "Date", Width: 0.8),
            new("type", "Type", Width: 0.7),
            new("bill", "Bill No"),
            new("custGstin", "Cust GSTIN"),
            new("invoice", "Invoice Amt", IsAmount: true, Width: 1.1),
            new("taxable", "Taxable Amt", IsAmount: true, Width: 1.1),
            new("irecov", "Irecoverable", IsAmount: true, Width: 0.8),
            new("supplier", "Supplier", Width: 1.6),
            new("supGstin", "Supplier GSTIN"),
            new("commodity", "Commodity", Width: 1.5),
            new("state", "State", Width: 0.7),
            new("rate", "Rate", IsQty: true, Width: 0.9),
            new("narration", "Narration", Width: 1.8),
            new("flag", "Flag", Width: 0.7),
            new("cgst", "CGST", IsAmount: true),
            new("sgst", "SGST", IsAmount: true),
            new("igst", "IGST", IsAmount: true),
            new("cess", "Cess", IsAmount: true),
            new("itotal", "ITotal", IsAmount: true, Width: 1.1),
            new("ecomm", "E-Comm", Width: 0.7),
        ];

        foreach (var v in vouchers.Where(Qualifies))
        {
            // When any item is taxed, every item of the voucher gets a row. Otherwise one row with
            // a null line uses the voucher's own tax totals.
            var tax = v.Items.Any(i => i.PurchTaxNature > 0 || i.SaleTaxNature > 0) ? v.Items : [null as RegisterItem];
            foreach (var line in tax)
            {
                var t = line is null ? null : ItemGst.TaxType(line.ItemId, false, v, csv);
                // Without a resolved tax type, Chk1 is taken as 0, so the line's taxable part adds
                // nothing to ITotal.
                var chk = t?.Chk1 ?? 0;
                var cgst = MoneyMath.Round2(line?.Cgst ?? v.Cgst);
                var sgst = MoneyMath.Round2(line?.Sgst ?? v.Sgst);
                var igst = MoneyMath.Round2(line?.Igst ?? v.Igst);
                var cess = MoneyMath.Round2(line?.Cess ?? v.CessAmount);
                var taxAmt = line is null ? 0 : MoneyMath.Round2(line.Taxable) * chk;
                // Sign packs "1" followed by IGST, CGST, SGST and cess, in that order. The totals
                // below read these positions back.
                r.Rows.Add(
                    new()
                    {
                        ["date"] = Date(v.Date),
                        ["type"] = v.DocTypeCode ?? v.DocTypeName ?? "",
                        ["bill"] = v.InvoiceNumber ?? "",
                        ["custGstin"] = v.Gstin,
                        ["invoice"] = MoneyZ(v.TotalAmount),
                        ["taxable"] = MoneyZ(v.Taxable),
                        ["irecov"] = "0",
                        ["supplier"] = v.PartyName ?? "",
                        ["supGstin"] = "",
                        ["commodity"] = line is null ? "" : (v.Items.FirstOrDefault(a => a.ItemId == line.ItemId)?.ItemName ?? ""),
                        ["state"] = v.PartyStateCode ?? "",
                        ["rate"] = line is null ? "0" : $"{(t?.Rate ?? line.GstRate)} {(t?.Rate2 ?? 0)}".Trim(),
                        ["narration"] = v.Narration ?? "",
                        ["flag"] = t?.TaxTag ?? "",
                        ["cgst"] = MoneyZ(cgst),
                        ["sgst"] = MoneyZ(sgst),
                        ["igst"] = MoneyZ(igst),
                        ["cess"] = MoneyZ(cess),
                        ["itotal"] = MoneyZ(taxAmt + (cgst + sgst + igst + cess) * 2 / 2),
                        ["ecomm"] = "",
                        [ReportResult.Sign] = $"1|{igst}|{cgst}|{sgst}|{cess}",
                    }
                );
            }
        }

        // E sums, over every row, the pipe-separated Sign field at position k, counting any field
        // that fails to parse as zero.
        decimal E(string k) => r.Rows.Sum(x => decimal.TryParse(x[ReportResult.Sign].Split('|')[int.Parse(k)], out var n) ? n : 0m);
        r.Totals["date"] = $"Total ({r.Rows.Count} lines)";
        r.Totals["cgst"] = MoneyZ(E("1"));
        r.Totals["sgst"] = MoneyZ(E("2"));
        r.Totals["igst"] = MoneyZ(E("0"));
        r.Totals["cess"] = MoneyZ(E("3"));
        r.FooterHints["8a (+CS)"] = MoneyZ(E("0"));
        r.FooterHints["10 (+CS)"] = MoneyZ(E("1"));
        r.FooterHints["11 (+CS)"] = MoneyZ(E("2"));
        r.FooterHints["13 (+CS)"] = MoneyZ(E("3"));
        return r;
    }

    /// <summary>Distinct amounts debited by expense ledgers tagged <paramref name="chargeCode"/> (market fee / RD tax) in Bank and Cash Payment vouchers over the period — from the book, not a hardcoded list.</summary>
    public async Task<List<MarketFeePayment>> GetLevyPaymentsAsync(string chargeCode, DateOnly from, DateOnly to)
    {
        await using var c = await factory.CreateDbContextAsync();
        // Collects the ids of accounts whose charge code equals the requested one, treating a null
        // code as empty text.
        var levies = await c.Accounts.AsNoTracking().Where(a => (a.ChargeCode ?? "") == chargeCode).Select(a => a.Id).ToListAsync();
        // Keeps positive debits on those accounts in Bnk or Csh vouchers dated within the range.
        // Distinct runs over date, number, account name and amount, so identical payments in one
        // voucher to the same account appear once.
        return await c.LedgerEntries.AsNoTracking()
            .Where(e => levies.Contains(e.AccountId) && e.Debit > 0 && e.Vouchers!.Date >= from && e.Vouchers.Date <= to && (e.DocTypeCode == "Bnk" || e.DocTypeCode == "Csh"))
            .Select(e => new MarketFeePayment(e.Vouchers!.Date, e.Vouchers.DocNumber, e.Accounts!.Name, e.Debit))
            .Distinct().OrderBy(x => x.Date).ToListAsync();
    }

    /// <summary>Form E.</summary>
    public async Task<ReportResult> FormEAsync(DateOnly from, DateOnly to, long? purchaserPartyId = null)
    {
        await using var c = await factory.CreateDbContextAsync();
        var csv = c.TaxTypeMasters.AsNoTracking().Where(t => t.Type == "Commodity").ToDictionary(t => t.Id, t => t);
        var vouchers = await BrineZo.Domain.Engines.PurchaseRegister.LoadAsync(from, to, purchaserPartyId: purchaserPartyId);
        // Market-fee payments are kept per date. The RD tax payments are reduced to one period
        // total, which every row then carries in its Sign.
        var tds = await GetLevyPaymentsAsync(MasterData.MarketFeeCode, from, to);
        var rdTax = (await GetLevyPaymentsAsync(MasterData.RdTaxCode, from, to)).Sum(t => t.Amount);

        bool CreditNote(RegisterVoucher v) =>
            (v.DocTypeCode?.StartsWith("Pur-CD", StringComparison.OrdinalIgnoreCase) == true) || ((v.DocTypeName ?? "").Contains("credit", StringComparison.OrdinalIgnoreCase) && !(v.DocTypeCode?.StartsWith("Pur-DD", StringComparison.OrdinalIgnoreCase) ?? false));
        bool Qualifies(RegisterVoucher v) => !CreditNote(v) && (v.Items.Any(i => i.PurchTaxNature > 0 || i.SaleTaxNature > 0) || v.Taxable != 0);

        var r = new ReportResult { Title = $"Advance Tax Reduction Information (Excel Link) -  - From {Date(from)} - To {Date(to)}" };
        r.Columns =
        [
            new("desc", "Description", Width: 1.6), new("unit", "Unit"), new("type", "Type", Width: 0.7),
            new("date", "Date", Width: 0.8), new("bill", "Bill No"), new("invoice", "I.Amt", IsAmount: true, Width: 1.1),
            new("taxable", "TaxAmt", IsAmount: true, Width: 1.1), new("mf", "MF", IsAmount: true), new("hamali", "Hamali", IsAmount: true),
            new("narration", "Narration", Width: 1.8), new("flag", "Flag", Width: 0.7), new("cgst", "CGST", IsAmount: true),
            new("sgst", "SGST", IsAmount: true), new("igst", "IGST", IsAmount: true), new("cesstax", "Cess Tax", IsAmount: true, Width: 0.9),
            new("iitotal", "I->ITotal", IsAmount: true, Width: 1.1), new("partymf", "Party MF"),
        ];

        foreach (var v in vouchers.Where(Qualifies))
        {
            // The market fee for a voucher is the total of fee payments dated the same day, so
            // every voucher on that date shows the same amount.
            var market = tds.Where(t => t.Date == v.Date).Sum(t => t.Amount);
            var hamali = MoneyMath.Round2(v.HamaliAmt);
            // Loading-in vouchers replace the stored hamali with rate × quantity, rounded to two
            // places.
            if (v.IsLoadingIn == true)
                hamali = MoneyMath.Round2(v.LoadingRate * v.LoadingQty);

            var tax = v.Items.Any(i => i.PurchTaxNature > 0 || i.SaleTaxNature > 0) ? v.Items : [null as RegisterItem];
            foreach (var line in tax)
            {
                var t = line is null ? null : ItemGst.TaxType(line.ItemId, false, v, csv);
                var cgst = MoneyMath.Round2(line?.Cgst ?? v.Cgst);
                var sgst = MoneyMath.Round2(line?.Sgst ?? v.Sgst);
                var igst = MoneyMath.Round2(line?.Igst ?? v.Igst);
                var cess = MoneyMath.Round2(line?.Cess ?? v.CessAmount);
                // Unlike L-1, a missing tax type here takes Chk1 as 1, so the line's rounded
                // taxable value still enters the ITotal column.
                var taxAmt = line is null ? 0 : MoneyMath.Round2(line.Taxable) * (t?.Chk1 ?? 1);
                r.Rows.Add(
                    new()
                    {
                        ["desc"] = v.ItemDescription ?? v.PartyName ?? "",
                        ["unit"] = "REDUC", ["type"] = v.DocTypeCode ?? v.DocTypeName ?? "",
                        ["date"] = Date(v.Date), ["bill"] = v.InvoiceNumber ?? "",
                        ["invoice"] = MoneyZ(v.TotalAmount), ["taxable"] = MoneyZ(v.Taxable),
                        ["mf"] = MoneyZ(market), ["hamali"] = MoneyZ(hamali),
                        ["narration"] = v.Narration ?? "", ["flag"] = t?.TaxTag ?? "0",
                        ["cgst"] = MoneyZ(cgst), ["sgst"] = MoneyZ(sgst), ["igst"] = MoneyZ(igst),
                        ["cesstax"] = MoneyZ(cess), ["iitotal"] = MoneyZ(taxAmt + (cgst + sgst + igst + cess) * 2 / 2),
                        ["partymf"] = MoneyZ(v.MarketAmt),
                        [ReportResult.Sign] = $"1|{igst}|{cgst}|{sgst}|{cess}|{market}|{hamali}|{rdTax}",
                    }
                );
            }
        }

        decimal E(string k) => r.Rows.Sum(x => decimal.TryParse(x[ReportResult.Sign].Split('|')[int.Parse(k)], out var n) ? n : 0m);
        r.Totals["date"] = $"Total ({r.Rows.Count} lines)";
        r.Totals["cgst"] = MoneyZ(E("1"));
        r.Totals["sgst"] = MoneyZ(E("2"));
        r.Totals["igst"] = MoneyZ(E("0"));
        r.Totals["cesstax"] = MoneyZ(E("3"));
        r.FooterHints["TDS Mandi"] = MoneyZ(E("4"));
        r.FooterHints["Hamali Charges"] = MoneyZ(E("5"));
        r.FooterHints["RD Tax"] = MoneyZ(E("6"));
        return r;
    }
    /// <summary>
    /// Interest on Debtors — uses the stored interest preferences when present, otherwise the given rate.
    /// </summary>
    public async Task<ReportResult> InterestAsync(DateOnly from, DateOnly to, decimal annualRate, bool debitOnly)
    {
        await using var c = await factory.CreateDbContextAsync();

        // Stored interest preferences, when present, supply the rates.
        var prefs = await c.IflInterests.AsNoTracking().FirstOrDefaultAsync();
        // Stored preferences are used only when their last-day flag is set. Otherwise the method
        // falls through to the given annual rate.
        if (prefs is not null)
        {
            if (prefs.PeroidLastDay)
            {
                var entries = await InterestEntriesAsync(c, e => !e.IsDeemedPositive, from, to, true);
                // The credit rate is passed as stored, while the debit and opening rates are
                // passed multiplied by 4. Days use a 365 basis with the last day added.
                var res = ComputeInterest(entries, from, to, to, prefs.RateOfInterestCredit, prefs.RateOfInterestDebit * 4, prefs.RateOfInterestOpening * 4, basis360: false, daysBasis365: 365, addLastDay: true, applyCondition: false);
                var r = ToReport(res, "Interest on Debtors");
                r.SubTitle = $"Opening {prefs.RateOfInterestOpening:F2}%/day from base switchboard IFL_Interest";
                // The debit-only filter keeps rows whose Sign is "1" and whose days value is above
                // zero. A row whose days are missing or unparsable is also kept.
                if (debitOnly) r.Rows = [.. r.Rows.Where(x => x.GetValueOrDefault(ReportResult.Sign) == "1" && (int.TryParse(x.GetValueOrDefault("days"), out var d) ? d > 0 : true))];
                return r;
            }
        }

        // Fallback: compute with the given annualRate.
        var entries2 = await InterestEntriesAsync(c, e => !e.IsDeemedPositive, from, to, true);
        // The fallback passes annualRate as both the credit and the debit rate, and four times it
        // as the opening rate. The subtitle asks for real rates to be entered.
        var result = ComputeInterest(entries2, from, to, to, annualRate, annualRate, annualRate * 4, basis360: false, daysBasis365: 365, addLastDay: true, applyCondition: false);
        var fb = ToReport(result, "Interest on Debtors");
        fb.SubTitle = $"Debit {annualRate:F2}%/day, Credit {annualRate:F2}%/day (manual — enter real rates on the form)";
        if (debitOnly) fb.Rows = [.. fb.Rows.Where(x => x.GetValueOrDefault(ReportResult.Sign) == "1" && (int.TryParse(x.GetValueOrDefault("days"), out var d) ? d > 0 : true))];
        return fb;
    }
}
