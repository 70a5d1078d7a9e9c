/*
 * Maps each document-type code string to one DocTypeConfig, and the table is built once into a
 * read-only dictionary keyed by each config's Code. Callers pass one of the string constants. Get
 * returns the matching config or throws, while ShortNameOf falls back to echoing the code itself.
 * The constant's string value is the only link between a code and its table entry, so a code with
 * no entry still compiles but fails lookups. NoteSubTypes is a separate fixed list of sub-type
 * strings that nothing else here uses.
 */
namespace BrineZo.Domain;

/// <summary>Document-type codes and the behavioural flags each one drives.</summary>
public static class DocTypes
{
    /// <summary>
    /// Each constant's value is the exact, case-sensitive key looked up in All. An entry's first
    /// constructor argument must be that same constant, or lookups by the code fail.
    /// </summary>
    public const string Receipt = "RECEIPT";
    public const string Payment = "PAYMENT";
    public const string Contra = "CONTRA";
    public const string CashBook = "CASH_BOOK";
    /// <summary>
    /// JOURNAL_BOOK and JOURNAL are distinct keys, but both map to DocKind.Journal with no party
    /// side.
    /// </summary>
    public const string JournalBook = "JOURNAL_BOOK";
    public const string Journal = "JOURNAL";
    public const string SaleVoucher = "SALE_VOUCHER";       // accounting-only sale
    /// <summary>
    /// PURCHASE_VOUCHER, like SALE_VOUCHER, passes a null stock direction, while the bill types
    /// pass In or Out.
    /// </summary>
    public const string PurchaseVoucher = "PURCHASE_VOUCHER";
    /// <summary>
    /// OPENING_BALANCE and OPENING_STOCK are the only entries that pass a twenty-first argument,
    /// both true. TDS_ON_SALE alone passes a twenty-second.
    /// </summary>
    public const string OpeningBalance = "OPENING_BALANCE";
    public const string OpeningStock = "OPENING_STOCK";     // inventory-side counterpart to Opening Balances
    public const string SaleBill = "SALE_BILL";
    public const string SaleMultitax = "SALE_MULTITAX";
    public const string SaleBillGst = "SALE_BILL_GST";
    public const string PurchaseBill = "PURCHASE_BILL";
    public const string PurchaseMultitax = "PURCHASE_MULTITAX";
    public const string PurchaseBillGst = "PURCHASE_BILL_GST";
    public const string SaleMemo = "SALE_MEMO";
    public const string PurchaseMemo = "PURCHASE_MEMO";
    public const string DebitNote = "DEBIT_NOTE";
    public const string CreditNote = "CREDIT_NOTE";
    /// <summary>
    /// The member name and the stored code differ: TransferOut holds "TRANSFER_CHALLAN". Lookups
    /// and any stored data use this string, not the member name.
    /// </summary>
    public const string TransferOut = "TRANSFER_CHALLAN";
    /// <summary>
    /// Likewise, TransferIn's key is "RECEIVE_TRANSFER".
    /// </summary>
    public const string TransferIn = "RECEIVE_TRANSFER";
    public const string FormICredit = "FORM_I_CR";
    public const string FormIDebit = "FORM_I_DR";
    public const string FormJ = "FORM_J";
    /// <summary>
    /// DELIVERY_CHALLAN, INWARD and OUTWARD are StockOnly entries, with no party side and a null
    /// account string.
    /// </summary>
    public const string DeliveryChallan = "DELIVERY_CHALLAN";
    public const string Inward = "INWARD";
    public const string Outward = "OUTWARD";
    /// <summary>
    /// MILLING uses DocKind.Milling with a null stock direction, unlike Delivery Challan, Inward
    /// and Outward.
    /// </summary>
    public const string Milling = "MILLING";
    /// <summary>
    /// BARDANA_IN and BARDANA_OUT have codes here but no entry in All. Get throws for them, and
    /// ShortNameOf returns the raw code as the label.
    /// </summary>
    public const string BardanaIn = "BARDANA_IN";
    public const string BardanaOut = "BARDANA_OUT";
    /// <summary>
    /// BARDANA_VOUCHER is the only registered Bardana code; its entry uses DocKind.Bardana and
    /// passes only seven arguments.
    /// </summary>
    public const string BardanaVoucher = "BARDANA_VOUCHER";
    public const string StockJournal = "STOCK_JOURNAL";
    /// <summary>
    /// TDS_ON_SALE is declared last, but its entry sits among the finance rows. Position in the
    /// array has no effect on lookup, since All is keyed by code.
    /// </summary>
    public const string TdsOnSale = "TDS_ON_SALE";

    /// <summary>
    /// Built once during static initialisation: the array is turned into a dictionary keyed by each
    /// config's Code, using the default ordinal, case-sensitive string comparer. A duplicate Code
    /// makes ToDictionary throw, which surfaces as a TypeInitializationException on first use of
    /// DocTypes. Entries given only the first seven arguments take whatever DocTypeConfig supplies
    /// for the rest. The longer entries pass their flags by position, so adding a parameter to
    /// DocTypeConfig in the middle would shift every one of them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DocTypeConfig> All = new[]
    {
        new DocTypeConfig(Receipt,        "Receipt Voucher",      "Receipt",      "Finance",   "RCT",  DocKind.SimpleVoucher, PartySide.Credit),
        new DocTypeConfig(Payment,        "Payment Voucher",      "Payment",      "Finance",   "PAY",  DocKind.SimpleVoucher, PartySide.Debit),
        new DocTypeConfig(Contra,         "Bank/Contra Voucher",  "Contra",       "Finance",   "CON",  DocKind.SimpleVoucher, PartySide.None),
        new DocTypeConfig(CashBook,       "Cash Book",            "CB",           "Finance",   "CB",   DocKind.SimpleVoucher, PartySide.None),
        new DocTypeConfig(JournalBook,    "Journal Book",         "JB",           "Finance",   "JBK",  DocKind.Journal,       PartySide.None),
        new DocTypeConfig(Journal,        "Journal Voucher",      "Journal",      "Finance",   "JRN",  DocKind.Journal,       PartySide.None),
        new DocTypeConfig(TdsOnSale,      "TDS on Sale",    "TDS Sale",   "Finance",   "TDSS", DocKind.Journal,       PartySide.None, null, false, null, StockOwnership.Own, false, false, false, false, false, false, false, false, false, false, true),

        new DocTypeConfig(SaleVoucher,     "Sale (Accounting)",    "Sale Acct",    "Finance",   "SLV",  DocKind.Goods,         PartySide.Debit,  "SALES",            false, null,                 StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(PurchaseVoucher, "Purchase (Accounting)","Pur Acct",     "Finance",   "PRV",  DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, null,                 StockOwnership.Own, false, true,  false, true, false, true),
        new DocTypeConfig(OpeningBalance,  "Opening Balances",     "Opening",      "Finance",   "OPB",  DocKind.Journal,       PartySide.None,   null,               false, null,                 StockOwnership.Own, false, false, false, false, false, false, false, false, false, true),
        new DocTypeConfig(OpeningStock,    "Opening Stock",        "Op. Stock",    "Finance",   "OPS",  DocKind.Goods,         PartySide.None,   null,               false, StockDirection.In,    StockOwnership.Own, false, false, false, false, false, false, false, false, false, true),
        new DocTypeConfig(SaleBill,        "Sale Bill / Invoice",  "Sale Bill",    "Trade",     "INV",  DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true, true),
        new DocTypeConfig(SaleMultitax,    "Sale Bill / Invoice (M.Tax)", "Sale MTax", "Trade",     "SBM",  DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true, true),
        new DocTypeConfig(SaleBillGst,     "Sale Bill (GST)",      "Sale GST",     "Trade",     "SBG",  DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, false, false, true, true),
        new DocTypeConfig(PurchaseBill,    "Purchase Bill",        "Pur Bill",     "Trade",     "PINV", DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, false, true, false, true),
        new DocTypeConfig(PurchaseMultitax, "Purchase Bill (M.Tax)","Pur MTax",    "Trade",     "PBM",  DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, false, true, false, true),
        new DocTypeConfig(PurchaseBillGst, "Purchase Bill (GST)",  "Pur GST",      "Trade",     "PBG",  DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, false, false, true, false, true),
        new DocTypeConfig(SaleMemo,        "Sale Memo",            "Sale Memo",    "Trade",     "SCM",  DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(PurchaseMemo,    "Purchase Memo",        "Pur Memo",     "Trade",     "PCM",  DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, false, true),
        new DocTypeConfig(DebitNote,       "Debit Note",           "Dr Note",      "Trade",     "DN",   DocKind.Goods,         PartySide.Debit,  "PURCHASE_RETURNS", false, StockDirection.Out,   StockOwnership.Own, false, true,  true,  true, false, true, false, false, true),
        new DocTypeConfig(CreditNote,      "Credit Note",          "Cr Note",      "Trade",     "CN",   DocKind.Goods,         PartySide.Credit, "SALES_RETURNS",    false, StockDirection.In,    StockOwnership.Own, false, false, true,  true, true,  true, false, false, true),
        new DocTypeConfig(TransferOut,     "Transfer Challan (out)","Trf Out",     "Trade",     "TC",   DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(TransferIn,      "Receive Transfer (in)","Trf In",       "Trade",     "CTC",  DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, false, true),
        new DocTypeConfig(FormICredit,     "Form-I (Cr.) - Purchase","Form-I Cr",  "Mandi",     "IP",   DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, false, true),
        new DocTypeConfig(FormIDebit,      "Form-I (Dr.) - Sale",  "Form-I Dr",    "Mandi",     "IJ",   DocKind.Goods,         PartySide.Debit,  "SALES",            false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true, true),
        new DocTypeConfig(FormJ,           "Form-J - Auction",     "Form-J",       "Mandi",     "JB",   DocKind.Goods,         PartySide.Credit, "PURCHASES",        false, StockDirection.In,    StockOwnership.Own, false, true,  false, true, true,  true),
        new DocTypeConfig(DeliveryChallan, "Delivery Challan",     "D. Challan",   "Inventory", "CHL",  DocKind.StockOnly,     PartySide.None,   null,               false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(Inward,          "Inward",               "Inward",       "Inventory", "INW",  DocKind.StockOnly,     PartySide.None,   null,               false, StockDirection.In,    StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(Outward,         "Outward",              "Outward",      "Inventory", "OUT",  DocKind.StockOnly,     PartySide.None,   null,               false, StockDirection.Out,   StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(Milling,         "Milling",              "Milling",      "Inventory", "ML",   DocKind.Milling,       PartySide.None,   null,               false, null,                 StockOwnership.Own, false, false, false, true, false, true),
        new DocTypeConfig(BardanaVoucher,  "Bardana Voucher",      "Bardana",      "Inventory", "BRV",  DocKind.Bardana,       PartySide.None),
        // StockJournal reuses DocKind.Milling rather than introducing a new kind.
        new DocTypeConfig(StockJournal,    "Stock Journal",        "Stock Jrnl",   "Inventory", "STJ",  DocKind.Milling,       PartySide.None),
    }.ToDictionary(c => c.Code);

    /// <summary>
    /// Strict lookup for a code that must exist. For example, Get("SALE_BILL") returns the Sale
    /// Bill entry, while Get("sale_bill") or Get("BARDANA_IN") throws InvalidOperationException
    /// naming the code. A null code throws ArgumentNullException from TryGetValue before that
    /// message is built.
    /// </summary>
    public static DocTypeConfig Get(string code)
        => All.TryGetValue(code, out var c) ? c : throw new InvalidOperationException($"Unknown document type '{code}'.");

    /// <summary>Compact label used when dockets appear as a table column.</summary>
    public static string ShortNameOf(string code)
        => All.TryGetValue(code, out var c) ? c.ShortName : code;

    /// <summary>Sales bill / credit note sub-types.</summary>
    public static readonly string[] NoteSubTypes = ["RETURN", "SHORTAGE", "GAIN", "GENERAL"];
}
