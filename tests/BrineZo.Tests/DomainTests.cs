/*
 * Tests accounting and tax rules in memory, with no database. A sale bill is computed by
 * DocumentCalculator and posted by PostingEngine, and the ledger is then checked per account by
 * summing credits minus debits. The other tests cover expense and sale TDS, TCS, document type
 * flags, rounding, supply type, spreading tax over lines, GSTIN checksum and amounts in words.
 * Accounts stands in for the system account lookup, so posting and assertions agree on ids.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Xunit;

namespace BrineZo.Tests;

public class DomainTests
{
    private sealed class Accounts : ISystemAccountResolver
    {
        private readonly Dictionary<string, long> ids = new();
        /// <summary>
        /// The first tag asked for gets 100 and the next gets 101, and after that the same id is
        /// returned. This keeps system accounts apart from the fixed ids 1 and 2.
        /// </summary>
        public long Resolve(string systemTag) => ids.TryGetValue(systemTag, out var id) ? id : ids[systemTag] = 100 + ids.Count;
    }

    private const long PartyAccount = 1, ChargeAccount = 2;

    // A sale bill as the document service assembles it: computed by DocumentCalculator, then
    // posted by PostingEngine.
    private static (Document Doc, List<LedgerEntry> Ledger, Accounts Acc) PostSale(SupplyType supply)
    {
        var acc = new Accounts();
        // 12.5 × 2001.30 = 25016.25, the goods total asserted below. 2.5, 2.5 and 5 are the CGST,
        // SGST and IGST rates that the later comments use.
        var line = new CalcLineInput(1, 10, 50, 0, 12.5m, 2001.30m, 2.5m, 2.5m, 5m);
        // The charge is 1.5% of goods: 1.5% × 25016.25 = 375.24375, rounded to 375.24. It carries
        // 9, 9 and 18 as its GST rates.
        var charge = new CalcChargeInput(7, ChargeCalcBasis.PercentOfGoods, 1.5m, 0m, 9m, 9m, 18m, "LOADING");
        var t = DocumentCalculator.Compute([line], [charge], supply, RoundingMode.NearestRupee, tcsRate: 0.1m);
        var doc = new Document
        {
            DocTypeCode = DocTypes.SaleBill, PartyId = 9, PartyAccountId = PartyAccount,
            GoodsTotal = t.GoodsTotal, ChargesTotal = t.ChargesTotal, TaxTotal = t.TaxTotal, TcsAmount = t.TcsAmount,
            RoundOff = t.RoundOff, GrandTotal = t.GrandTotal,
        };
        foreach (var l in t.Lines)
            doc.Lines.Add(new DocumentLine { LineNo = 1, ItemId = l.Input.ItemId, Qty = l.Input.Qty, Rate = l.Input.Rate, Amount = l.Amount,
                CgstAmount = l.CgstAmount, SgstAmount = l.SgstAmount, IgstAmount = l.IgstAmount });
        foreach (var c in t.Charges)
            doc.Charges.Add(new DocumentCharge { ChargeTypeId = c.Input.ChargeTypeId, AccountId = ChargeAccount, Amount = c.Amount });
        // CGST and SGST go to their output accounts, and any other tax type goes to the IGST
        // output account.
        foreach (var x in t.Taxes)
            doc.Taxes.Add(new DocumentTax { TaxType = x.TaxType, Rate = x.Rate, Amount = x.Amount,
                AccountId = acc.Resolve(x.TaxType switch { TaxType.Cgst => SystemTags.GstOutCgst, TaxType.Sgst => SystemTags.GstOutSgst, _ => SystemTags.GstOutIgst }) });
        // A single goods line yields a single stock movement, as asserted.
        var (ledger, stock) = PostingEngine.BuildPostings(DocTypes.All[DocTypes.SaleBill], doc, null, acc);
        Assert.Single(stock);
        return (doc, ledger, acc);
    }

    /// <summary>
    /// A debit counts as negative here, so the party account debited with the grand total reads as
    /// −GrandTotal.
    /// </summary>
    private static decimal Cr(List<LedgerEntry> ledger, long account) => ledger.Where(e => e.AccountId == account).Sum(e => e.Credit - e.Debit);

    [Fact]
    public void SaleBill_IntraState_BalancesWithCgstAndSgstCredited()
    {
        var (doc, ledger, acc) = PostSale(SupplyType.Intra);
        Assert.Equal(ledger.Sum(e => e.Debit), ledger.Sum(e => e.Credit));
        // goods 25016.25; CGST 2.5% = 625.41 plus 9% on the 375.24 charge = 33.77
        Assert.Equal(659.18m, Cr(ledger, acc.Resolve(SystemTags.GstOutCgst)));
        Assert.Equal(659.18m, Cr(ledger, acc.Resolve(SystemTags.GstOutSgst)));
        Assert.Equal(0m, Cr(ledger, acc.Resolve(SystemTags.GstOutIgst)));
        Assert.Equal(25016.25m, Cr(ledger, acc.Resolve(SystemTags.Sales)));
        Assert.Equal(375.24m, Cr(ledger, ChargeAccount));
        Assert.Equal(doc.TcsAmount, Cr(ledger, acc.Resolve(SystemTags.TcsPayable)));
        Assert.Equal(-doc.GrandTotal, Cr(ledger, PartyAccount));
        // NearestRupee rounding leaves the grand total in whole rupees.
        Assert.Equal(decimal.Truncate(doc.GrandTotal), doc.GrandTotal);
    }

    [Fact]
    public void SaleBill_InterState_PostsIgstOnly()
    {
        var (_, ledger, acc) = PostSale(SupplyType.Inter);
        Assert.Equal(ledger.Sum(e => e.Debit), ledger.Sum(e => e.Credit));
        Assert.Equal(0m, Cr(ledger, acc.Resolve(SystemTags.GstOutCgst)));
        // 5% of 25016.25 = 1250.81, plus 18% of 375.24 = 67.54
        Assert.Equal(1318.35m, Cr(ledger, acc.Resolve(SystemTags.GstOutIgst)));
    }

    private static TdsConfig Tds(bool onDami) => new(true, true, 1000m, 5m, onDami, false, false, true,
        false, 0, 0, true, 500m, 1m, false, 0, 0, true, 0m, 2m, true, 5000000m, 0.1m);

    [Fact]
    public void ExpenseTds_ThresholdCrossing_TaxesWholeCumulativeThenOwnBase()
    {
        // Expense TDS here has a cumulative threshold of 1000 at 5%, and DAMI counts toward it
        // because onDami is true.
        var t = Tds(onDami: true);
        // 500 already paid plus 400 is 900, which is below the threshold, so no TDS.
        Assert.Empty(t.ComputeExpenseTds([("COMMISSION", 400m)], new TdsBase(500m, 0, 0, 0, 0)));
        var crossing = Assert.Single(t.ComputeExpenseTds([("DAMI", 600m)], new TdsBase(500m, 0, 0, 0, 0)));
        // 500 + 600 = 1100 crosses 1000, so the whole 1100 is taxed: 5% = 55 under 194H.
        Assert.Equal(new TdsLine("194H", 1100m, 5m, 55m), crossing);
        var after = Assert.Single(t.ComputeExpenseTds([("COMMISSION", 200m)], new TdsBase(1100m, 0, 0, 0, 0)));
        // Once past the threshold only the new 200 is taxed: 5% = 10.
        Assert.Equal(10m, after.Amount);
    }

    [Fact]
    public void ExpenseTds_SplitsSectionsAndDropsExemptAndUntickedCharges()
    {
        var lines = Tds(onDami: false).ComputeExpenseTds(
            [("market_fee", 5000m), ("DAMI", 5000m), ("LABOUR", 800m), ("SORTING", 100m)]);
        Assert.Equal(["194C", "OTHER"], lines.Select(l => l.Section));
        Assert.Equal([8m, 2m], lines.Select(l => l.Amount));
    }

    [Fact]
    public void CreditNote_SalesReturn_TakesNoExpenseTds_AndKeepsOutputGst()
    {
        var cn = DocTypes.Get(DocTypes.CreditNote);
        Assert.False(cn.SupportsExpenseTds);
        Assert.True(cn.ChargesReduceParty);
        Assert.False(cn.TaxIsInput);
    }

    [Fact]
    public void SaleTds_QualifiesOnlyAboveThreshold_AndTcsIsOnTheInvoiceValue()
    {
        var t = Tds(onDami: true);
        // The threshold is exclusive: exactly 5,000,000 does not qualify, and one paisa more does.
        Assert.False(t.SaleTdsQualifies(5000000m));
        Assert.True(t.SaleTdsQualifies(5000000.01m));
        // 0.1% of 100500 = 100.50.
        Assert.Equal(100.50m, t.SaleTdsOn(100500m));
        // The goods are 10 × 100 = 1000, and GST at 9% + 9% adds 180. TCS is 1% of the invoice
        // value 1180, which is 11.80. TDS under 194Q is 0.1% of the goods, which is 1.
        var calc = DocumentCalculator.Compute([new CalcLineInput(1, 0, 0, 0, 10, 100m, 9m, 9m, 0m)], [],
            SupplyType.Intra, RoundingMode.None, tcsRate: 1m, tdsRate: 0.1m);
        Assert.Equal(11.80m, calc.TcsAmount);
        Assert.Equal(new TdsLine("194Q", 1000m, 0.1m, 1m), Assert.Single(calc.TdsLines));
    }

    /// <summary>
    /// 1234.50 rounds up to 1235 with a round-off of +0.50. 1234.49 rounds down with −0.49. None
    /// leaves the total as it is, with zero round-off.
    /// </summary>
    [Theory]
    [InlineData(1234.50, RoundingMode.NearestRupee, 1235, 0.50)]
    [InlineData(1234.49, RoundingMode.NearestRupee, 1234, -0.49)]
    [InlineData(1234.49, RoundingMode.None, 1234.49, 0)]
    public void ApplyRounding_RoundsHalfAwayFromZero(decimal total, RoundingMode mode, decimal grand, decimal round)
        => Assert.Equal((grand, round), TaxEngine.ApplyRounding(total, mode));

    [Fact]
    public void DetermineSupplyType_BlankOrSameStateIsIntra()
    {
        // The party's code is trimmed before comparing, and a blank party code is treated as the
        // same state.
        Assert.Equal(SupplyType.Intra, TaxEngine.DetermineSupplyType("06", " 06"));
        Assert.Equal(SupplyType.Intra, TaxEngine.DetermineSupplyType("06", ""));
        Assert.Equal(SupplyType.Inter, TaxEngine.DetermineSupplyType("06", "07"));
    }

    [Fact]
    public void ResolveLineGst_SpreadsDocumentTaxWithRemainderOnLastLine()
    {
        var doc = new Document();
        // The lines are added out of LineNo order. Each line is 100 and share the 10 of IGST.
        doc.Lines.AddRange([new DocumentLine { LineNo = 2, Amount = 100m }, new DocumentLine { LineNo = 1, Amount = 100m },
            new DocumentLine { LineNo = 3, Amount = 100m }]);
        doc.Taxes.Add(new DocumentTax { TaxType = TaxType.Igst, Rate = 5m, Amount = 10m });
        var gst = TaxEngine.ResolveLineGst(doc);
        // 10 / 3 gives 3.33 twice. The last entry takes the remainder 10 − 6.66 = 3.34, so the
        // shares add up to the document's tax exactly.
        Assert.Equal([3.33m, 3.33m, 3.34m], gst.Select(g => g.IgstAmount));
        Assert.All(gst, g => Assert.Equal(5m, g.GstRate));
    }

    [Fact]
    public void GstinValidator_AcceptsValidAndRejectsWrongChecksum()
    {
        // The two strings differ only in their last character, which is the check character.
        Assert.True(GstinValidator.IsValid("27AAPFU0939F1ZV"));
        Assert.False(GstinValidator.IsValid("27AAPFU0939F1ZA", out var error));
        Assert.Contains("checksum", error);
    }

    [Theory]
    [InlineData(0, "Rupees Zero Only")]
    [InlineData(1005.5, "Rupees One Thousand Five and Paise Fifty Only")]
    [InlineData(12345678, "Rupees One Crore Twenty Three Lakh Forty Five Thousand Six Hundred Seventy Eight Only")]
    [InlineData(-10.999, "Minus Rupees Eleven Only")]
    public void AmountInWords_UsesIndianGrouping(decimal amount, string words)
        => Assert.Equal(words, AmountInWords.ToRupees(amount));
}
