using System.ComponentModel.DataAnnotations;

namespace BrineZo.Domain;

/// <summary>
/// Which side of the books a single party ledger line falls on.
/// </summary>
public enum PartySide
{
    /// <summary>Debited.</summary>
    Debit,

    /// <summary>Credited.</summary>
    Credit,

    /// <summary>No party ledger line.</summary>
    None,
}

/// <summary>Intra- or inter-state supply.</summary>
public enum SupplyType
{
    /// <summary>Intra-state supply (CGST + SGST).</summary>
    Intra,

    /// <summary>Inter-state supply (IGST).</summary>
    Inter,
}

/// <summary>Direction of a stock movement.</summary>
public enum StockDirection
{
    /// <summary>Stock coming in.</summary>
    In,

    /// <summary>Stock going out.</summary>
    Out,
}

/// <summary>Ownership class of a stock quantity.</summary>
public enum StockOwnership
{
    /// <summary>Owned by the firm.</summary>
    Own,

    /// <summary>Held on someone else's behalf.</summary>
    Held,
}

/// <summary>Lifecycle state of a posted document.</summary>
public enum DocumentStatus
{
    /// <summary>Live.</summary>
    Posted,

    /// <summary>Cancelled.</summary>
    Cancelled,
}

/// <summary>Broad class of a tax line.</summary>
public enum TaxType
{
    /// <summary>Central GST component.</summary>
    Cgst,

    /// <summary>State GST component.</summary>
    Sgst,

    /// <summary>Integrated GST component.</summary>
    Igst,

    /// <summary>Tax collected at source.</summary>
    Tcs,

    /// <summary>Tax deducted at source.</summary>
    Tds,
}

/// <summary>How a conversion factor is applied.</summary>
public enum ConversionOp
{
    /// <summary>Base quantity = entered quantity x factor.</summary>
    Multiply,

    /// <summary>Base quantity = entered quantity / factor.</summary>
    Divide,
}

/// <summary>Nature of an account.</summary>
public enum AccountNature
{
    /// <summary>Asset.</summary>
    Asset,

    /// <summary>Liability.</summary>
    Liability,

    /// <summary>Capital / equity.</summary>
    Equity,

    /// <summary>Income.</summary>
    Income,

    /// <summary>Expense.</summary>
    Expense,
}

/// <summary>Category of a document.</summary>
public enum DocKind
{
    /// <summary>Simple voucher.</summary>
    SimpleVoucher,

    /// <summary>Journal entry.</summary>
    Journal,

    /// <summary>Goods document.</summary>
    Goods,

    /// <summary>Stock-only document.</summary>
    StockOnly,

    /// <summary>Milling document.</summary>
    Milling,

    /// <summary>Bardana document.</summary>
    Bardana,
}

/// <summary>Automatic rounding applied to a document's payable total.</summary>
public enum RoundingMode
{
    /// <summary>No rounding.</summary>
    None,

    /// <summary>Round to the nearest rupee.</summary>
    NearestRupee,
}

/// <summary>How a charge is computed.</summary>
public enum ChargeCalcBasis
{
    /// <summary>Percentage of the goods amount.</summary>
    PercentOfGoods,

    /// <summary>Rate per quantity unit.</summary>
    PerQty,

    /// <summary>A flat fixed amount.</summary>
    Fixed,

    /// <summary>Rate per bag.</summary>
    PerBag,

    /// <summary>Commodity slab.</summary>
    CommoditySlab,
}

/// <summary>How charge rules are resolved.</summary>
public enum ChargeRuleMode
{
    /// <summary>Slab.</summary>
    Slab,

    /// <summary>Add-up.</summary>
    AddUp,
}

/// <summary>Which document side a charge preset applies to.</summary>
public enum ChargeSide
{
    /// <summary>Applies to both sides.</summary>
    Both,

    /// <summary>Applies only to the purchase side.</summary>
    Purchase,

    /// <summary>Applies only to the sale side.</summary>
    Sale,
}

/// <summary>Stable system-account tags — referenced in code, never by name.</summary>
#pragma warning disable CA1707 // Identifiers should not contain underscores
public static class SystemTags
{
    /// <summary>
    /// These strings are the keys handed to ISystemAccountResolver.Resolve, so changing one breaks
    /// the link to any account already stored under it; add new tags rather than renaming old ones.
    /// </summary>
    public const string Cash = "CASH";
    public const string Bank = "BANK";
    public const string Purchases = "PURCHASES";
    public const string Sales = "SALES";
    public const string SalesReturns = "SALES_RETURNS";
    public const string PurchaseReturns = "PURCHASE_RETURNS";
    /// <summary>
    /// GST_IN tags hold tax on purchases and GST_OUT tags hold tax on sales. An Intra supply uses
    /// the CGST and SGST pair, while an Inter supply uses IGST alone.
    /// </summary>
    public const string GstInCgst = "GST_IN_CGST";
    public const string GstInSgst = "GST_IN_SGST";
    public const string GstInIgst = "GST_IN_IGST";
    public const string GstOutCgst = "GST_OUT_CGST";
    public const string GstOutSgst = "GST_OUT_SGST";
    public const string GstOutIgst = "GST_OUT_IGST";
    public const string RoundOff = "ROUND_OFF";
    /// <summary>
    /// TcsPayable and TdsPayable line up with the Tcs and Tds values of TaxType.
    /// </summary>
    public const string TcsPayable = "TCS_PAYABLE";
    public const string TdsPayable = "TDS_PAYABLE";

    /// <summary>TDS on sale.</summary>
    public const string TdsOnSale = "TDS_ON_SALE";
    /// <summary>
    /// OpeningBalances and OpeningStock are separate tags, so opening party balances and opening
    /// stock value can go to different accounts.
    /// </summary>
    public const string OpeningBalances = "OPENING_BALANCES";
    public const string OpeningStock = "OPENING_STOCK";
    /// <summary>
    /// StockShortage and StockGain are two tags, so a loss and a surplus are booked to separate
    /// accounts instead of one signed account.
    /// </summary>
    public const string StockShortage = "STOCK_SHORTAGE";
    public const string StockGain = "STOCK_GAIN";
    public const string CommissionIncome = "COMMISSION_INCOME";
    public const string CommissionExpense = "COMMISSION_EXPENSE";
    /// <summary>
    /// PROFIT_LOSS is the only tag here that does not stand for a trading, tax or stock account.
    /// </summary>
    public const string ProfitLoss = "PROFIT_LOSS";
}

/// <summary>Stable charge rule codes.</summary>
public static class ChargeCodes
{
    /// <summary>Market fee.</summary>
    public const string MarketFee = "MARKET_FEE";
    /// <summary>HRDF charge.</summary>
    public const string Hrdf = "HRDF";
    /// <summary>Labour charge.</summary>
    public const string Labour = "LABOUR";
}

/// <summary>Stable tags naming the source of a posted line.</summary>
public static class SourceTags
{
    /// <summary>Party ledger line.</summary>
    public const string Party = "PARTY";
    /// <summary>Goods line.</summary>
    public const string Goods = "GOODS";
    /// <summary>Charge line.</summary>
    public const string Charge = "CHARGE";
    /// <summary>Tax line.</summary>
    public const string Tax = "TAX";
    /// <summary>Rounding line.</summary>
    public const string RoundOff = "ROUND_OFF";
    /// <summary>Cash side of a receipt or payment.</summary>
    public const string Cash = "CASH";
    /// <summary>Journal voucher line.</summary>
    public const string Journal = "JOURNAL";
    /// <summary>Opening-balance line.</summary>
    public const string Opening = "OPENING";

    /// <summary>Withholding line.</summary>
    public const string Withholding = "WITHHOLDING";
}
#pragma warning restore CA1707
