namespace BrineZo.Domain;

/// <summary>
/// Configuration-driven document type. The engine (PostingService, report
/// builders, import mapper) only ever asks these flags what to do — it never
/// switches on a document code, so a new Gujarati type with a known posting
/// shape is pure data. This is the deliberate correction of the multiple
/// attributes that hindered legacy implementation projects.
/// A shape with no flag combination (e.g. Grey stock purchase +
/// ownership-dependent processing charges) is named explicitly instead.
/// </summary>
public sealed record DocTypeConfig(
    string          Code,            // canonical 3-letter code, e.g. "PBD"
    string          Name,            // full canonical name, e.g. "Purchase Bill Against Delivery"
    string          ShortName,       // common short form, e.g. "PBRD Bill"
    string          Module,          // legacy module folder: Purchase | Sundry | CashBank | DailyWorking
    string          SeriesCode,      // legacy type-code prefix, e.g. "PBD"
    DocKind         Kind,
    PartySide       PartySide = PartySide.None,
    string?         GoodsTag = null,        // row-filter tag, e.g. "PURCH" / "SALES" / "MILL"
    bool            GoodsOnPartySide = false, // service/job: goods debit to the party (Dr Supplier)
    StockDirection? Stock = null,
    StockOwnership  Ownership = StockOwnership.Own,
    bool IsCashDoc = false,          // Dr Cash instead of the party
    bool TaxIsInput = false,         // ITC (purchase side) vs GST Payable (sales side)
    bool TaxIsReversal = false,      // DNT/CNT: tax direction relative to the voucher
    bool AllowsCharges = true,
    bool ChargesReduceParty = false, // CNT/DNT: extra amounts net against the voucher
    bool AllowsTax = true,
    bool TcsApplies = false,
    bool TdsApplies = false,
    bool HasSubTypes = false,        // J.W. / JOBWORK etc.
    bool IsOpening = false,
    bool Generated = false)          // produced by another doc (CNT/DNT from DLC)
{
    /// <summary>
    /// Milling counts as a stock-affecting kind even when Stock is null, so a milling type needs no
    /// StockDirection to reach stock posting. Any other kind with Stock left null never touches
    /// stock, whatever its Ownership or GoodsTag says. AffectsLedger is independent of this: a
    /// StockOnly type can still affect stock while posting no voucher, and a stock-affecting Goods
    /// type still posts to the ledger. Because the engine reads these two properties rather than
    /// the document code, a new type only has to set Kind and Stock to get the stock and ledger
    /// behaviour it needs.
    /// </summary>
    public bool AffectsStock => Stock.HasValue || Kind == DocKind.Milling;
    /// <summary>StockOnly (Issue / Received) is the only type that never posts a voucher.</summary>
    public bool AffectsLedger => Kind != DocKind.StockOnly;

    /// <summary>
    /// TDS on expense is a finance (component) calculation, not tax-engine tax: Gujarati practice
    /// deducts it at voucher level even on a GST purchase, so it never enters the GST rate
    /// structure (TDS rates carry no UQC/HSN, so the GST engine rejects them) and is not
    /// supported on returns or cash documents (withholding needs a purchase on credit).
    /// </summary>
    public bool SupportsExpenseTds => Kind == DocKind.Goods && PartySide == PartySide.Credit
                                      && AllowsCharges && !ChargesReduceParty;

    /// <summary>
    /// TDS on sales (194Q — 0.1% on turnover with buyer above ₹10 crore): a negative
    /// amount on the Dr-side (party) column, netted off the receivable.
    /// Sales bills/invoices only.
    /// </summary>
    public bool SupportsSaleTds => Kind == DocKind.Goods && PartySide == PartySide.Debit
                                   && GoodsTag == "SALES" && !IsCashDoc;
}
