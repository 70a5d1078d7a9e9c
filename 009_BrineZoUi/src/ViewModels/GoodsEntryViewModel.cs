using System.Collections.ObjectModel;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Goods Entry (doc-entry.md): one ledger card per doc type — Form J purchase (no tax),
/// Form I / GST bill / purchase bill (GST, per-party), transfer challan / receive transfer
/// (special two-party challan), credit & debit notes (GST of a reference). Amounts are
/// entered WITHOUT tax and the tax breakup (CGST+SGST intra-state, IGST inter-state for
/// GST docs) is added on top; roundoff applies. Subtypes restrict which ledgers are
/// offered — the general option is hidden but stays available for forced entries. Needs a
/// financial year (AppServices.Require) and the class (Admin) to be picked first, or an
/// existing document when editing (doc-entry.md §7.7).
/// </summary>
public partial class GoodsEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private long? documentId;
    /// <summary>True while a saved document is open for editing (not a new one or a copy).</summary>
    public bool IsEdit => documentId is not null;
    private readonly bool copyFrom;
    /// <summary>
    /// Integer is the starting rounding mode.
    /// </summary>
    private RoundingMode roundingMode = RoundingMode.NearestRupee;
    // The document's party tax rates (Form I / Form J / Sale Bill Taxable — opportunity-cost
    // accounting, doc-entry.md §26.5). Zero when the doc credits a ledger instead of a party.
    private decimal tcsRate, tdsRate;
    private TdsConfig tdsConfig;
    private TdsBase tdsPrior;
    // Per-item expense rules, loaded with the picker lists; an empty map = no rules.
    private Dictionary<long, Dictionary<long, ChargeRule>> itemChargeRules = new();
    // Days from the bill date to the date: the document type's default alter-date range
    // (doc-entry.md §7.5) — falling back to the tax rate's credit period in the Ledgers
    // calculation (IT Act s.194Q) — used when no due date is entered (last-saved /
    // type-change rule).
    private int? defaultDueDays;
    // Suppresses per-keystroke recalcs while a saved document is loaded.
    private bool loading;

    /// <summary>
    /// This is fixed at construction. Every Is* and Show* flag reads its code, so a view model
    /// never switches document type.
    /// </summary>
    public DocTypeConfig Config { get; }

    public GoodsEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId, bool copyFrom = false)
    {
        this.main = main;
        this.documentId = documentId;
        this.copyFrom = copyFrom;
        Config = config;
        DocDate = AppServices.EntryDate;
        // Both collections share one handler, so adding or removing a goods line or a charge row
        // triggers the same recalculation path.
        Lines.CollectionChanged += ChildrenChanged;
        Charges.CollectionChanged += ChildrenChanged;
        Series = new SeriesPicker(config.Code);
        // The handler discards the returned task, so a series change never waits on the number
        // lookup. Failures are swallowed inside RefreshDocNoAsync and never reach this event.
        Series.Changed += () => { _ = RefreshDocNoAsync(); };
    }

    [ObservableProperty] private decimal cashPaid;

    // Form J characteristics (doc-entry.md §27): packing material (item option) added as a Stock line,
    // optionally tracked in stack (×) mode and wrapped back per stack at print. Every line's Pack changes with the stack count and the
    // totals recompute. Stacks capped at 25. E-way bill and IRN (export) moved to the
    // common card section, gated by the master-file option toggles.
    private bool packingMaterialOption;
    [ObservableProperty] private Item selectedPackingMaterial;
    private bool ewayOptionOn, einvoiceOptionOn; // master-file option toggles, applied at load
    private bool couponEnabled;
    private bool gatePassFormIEnabled;
    private bool billColDescription, billColUnit, billColPack, billColRateIncTax, billColDisc; // GST-bill column toggles
    private bool billToShipTo;
    // Grid-button state: the party's GSTIN/Address block (bill-to on Form I, transport-copy
    // block on the Sale Bill / Transfer Challan card), the batch-tracking toggle
    // (Batch-wise Details on Memorandum docs), and whether the Commission rows show.
    private PartyDetail partyDetail;
    private long partyDetailForId; // the party the detail block was fetched for
    private bool batchEnabled;
    private bool commissionEnabled;
    [ObservableProperty] private bool commissionOnExpenses;

    // Multitax note docs (doc-entry.md §29): the common card fields beyond party/date/expenses.
    // EWay bill no. and IRN are captured (and printed) only where the master-file e-way /
    // export option is on (AppSettings.EnableEwayFields / EnableEinvoiceFields).
    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private Party selectedParty;
    [ObservableProperty] private Account selectedCashAccount;
    [ObservableProperty] private Account selectedGoodsLedger;
    [ObservableProperty] private string selectedSubType;
    [ObservableProperty] private string piNo;
    [ObservableProperty] private string poNo;
    [ObservableProperty] private string docTime;
    [ObservableProperty] private string ewayBillNo, irn, againstRef, linkedDocNo;
    // Form J: vehicle/Gr. no./date, delivery addresses, arrival doc no.
    [ObservableProperty] private string vehicleNo, grNo, deliverAt;
    [ObservableProperty] private DateTime? grDate;
    /// <summary>
    /// syncingGrDate tells a programmatic copy of the doc date apart from a user edit, so only a
    /// real edit sets grDateEdited.
    /// </summary>
    private bool grDateEdited, syncingGrDate; // GR date stays the doc date until the user edits it
    // Invoice &amp; note cards (Form 38 no., due date, narration, income posting) and
    // memorandum docs (packing transfer, agent/broker).
    [ObservableProperty] private string form38No, narration, agentName;
    [ObservableProperty] private bool packingMaterialTransfer;
    [ObservableProperty] private DateTime? dueDate;
    public string CopiedFrom { get; private set; } = "";
    /// <summary>
    /// Copy state depends only on CopiedFrom being non-empty. Setting it to any non-empty string
    /// marks the entry as a copy and fills the banner.
    /// </summary>
    public bool IsCopy => CopiedFrom != "";
    public string CopyBanner => IsCopy ? $"Copy of {CopiedFrom}" : "";
    /// <summary>
    /// DocNoDisplay is read here, but the title is not notified when the number changes, so it
    /// reflects the number at the time the title is read.
    /// </summary>
    public string Title => Config.Name + (IsEdit ? $"  ·  Editing {DocNoDisplay}" : "");

    public ObservableCollection<Item> PackingMaterials { get; } = new();

    public bool IsFormJ => Config.Code == "FORM_J";
    /// <summary>"Amount Paid to Account" (Cash Sale's HAMP1) — Form J purchases only; other doc types pay via a cash account.</summary>
    public bool ShowCashPaid => IsFormJ;
    public bool IsFormISale => Config.Code == "FORM_I_DR";
    public bool IsFormICredit => Config.Code == "FORM_I_CR";
    public bool IsFormI => IsFormISale || IsFormICredit;
    public bool IsSaleBill => Config.Code == "SALE_BILL";
    public bool IsSaleGst => Config.Code == "SALE_BILL_GST";
    public bool IsPurchaseGst => Config.Code == "PURCHASE_BILL_GST";
    public bool IsGstBill => IsSaleGst || IsPurchaseGst;
    public bool IsPurchaseBill => Config.Code == "PURCHASE_BILL";
    public bool IsTransferOut => Config.Code == "TRANSFER_CHALLAN";
    public bool IsTransferIn => Config.Code == "RECEIVE_TRANSFER";
    public bool IsDeliveryChallan => Config.Code == "DELIVERY_CHALLAN";
    public bool IsInwardOutward => Config.Code is "INWARD" or "OUTWARD";
    public bool ShowLossGainMoisture => IsInwardOutward;
    public bool ShowVehicleOnly => IsInwardOutward;
    public bool IsSaleMultitax => Config.Code == "SALE_MULTITAX";
    public bool IsPurchaseMultitax => Config.Code == "PURCHASE_MULTITAX";
    public bool IsMultitax => IsSaleMultitax || IsPurchaseMultitax;
    public bool IsMemo => Config.Code is "SALE_MEMO" or "PURCHASE_MEMO";
    public bool UsesInvoiceCard => IsSaleBill || IsGstBill || IsPurchaseBill || IsTransferOut || IsTransferIn || IsMultitax || IsMemo || IsDeliveryChallan;
    public bool ShowMemoFields => IsMemo;
    /// <summary>
    /// The pattern applies only to Config.Code, so the master-file option must be on and the code
    /// must be one of the six listed types.
    /// </summary>
    public bool ShowPackingMaterial => packingMaterialOption && Config.Code is "SALE_BILL" or "PURCHASE_BILL" or "TRANSFER_CHALLAN" or "RECEIVE_TRANSFER" or "SALE_MEMO" or "PURCHASE_MEMO";
    public bool ShowBillOnlyFields => UsesInvoiceCard && !IsMemo;   // agent/broker is shown for memorandum docs
    /// <summary>E-way bill is a saleable-*goods* concept (doc-entry.md §29.1c): it
    /// applies only to Sale Bill (by-value and Multi Tax) and Transfer Challan which under
    /// GST is the Branch Transfer doc (§29.17a) — sale memo, purchase and returns carry no e-way
    /// bill. Two master-file toggles gate whether it's captured at all — "E-way Bill option"
    /// (AppSettings.EnableEwayFields) and "Export Option" (AppSettings.EnableEinvoiceFields,
    /// which is what the IRN needs) — handled by ShowExportEway/ShowExportEInvoice/ShowEwayField/ShowIrnField
    /// below.</summary>
    public bool ShowEway => IsSaleBill || IsMultitax || IsTransferOut;
    /// <summary>Export paperwork — E-way Bill no. and IRN are export fields: an inter-state
    /// movement needs an e-way bill and an e-invoice, interstate, wherever the doc type can be
    /// for-export. IRN is otherwise domestic B2B (above toggle) only, so a same-state sale
    /// memo/note with Export checked carries the E-way Bill no. but not the IRN. Same
    /// Export-Option-only gating as e-way/IRN themselves — see ShowExportEway/ShowExportEInvoice.</summary>
    public bool ShowExportEway => ShowEway || Config.Code == "SALE_MEMO";
    /// <summary>Inter-state only (tax-type modal — the card reflects it as non-editable
    /// Local + applicable GST); domestic B2B invoices carry no IRN.</summary>
    public bool ShowExportEInvoice => IsSaleBill || IsSaleMultitax || IsNote || IsTransferOut || Config.Code == "SALE_MEMO";

    /// <summary>E-way bill / IRN are captured and gated by ShowExportEway/ShowExportEInvoice
    /// (intra-state only), then the matching master-file option — "E-way Bill option" /
    /// "Export Option" (doc-entry.md §28.1, §29.1c).</summary>
    public bool ShowEwayField => ShowExportEway && ewayOptionOn;
    public bool ShowIrnField => ShowExportEInvoice && einvoiceOptionOn;
    public bool IsNote => Config.Code is "CREDIT_NOTE" or "DEBIT_NOTE";
    // The posting ledger caption (doc-entry.md §4): Dr./Cr. follows the side the party takes.
    public string AccountLabel => Config.PartySide != PartySide.Debit ? "Account (Cr.)" : "Account (Dr.)";
    public bool UsesCustomHeader => UsesInvoiceCard || IsNote || IsFormJ || IsFormI || IsInwardOutward;
    public bool IsPurchaseSide => Config.GoodsTag == "PURCHASES";
    // Any of the doc-entry.md layouts: the Form J ledger-card header (L 21 / L 22 / L 25), the
    // Form I card header, or the invoice card (sale bill / purchase bill / transfer challan —
    // tax block / transfer challan numbering L 28 / L 29).
    private bool JStyleLayout => IsFormJ || IsFormI || UsesInvoiceCard || IsNote;

    /// <summary>
    /// Cash documents never show the party box, even when the config names a party side.
    /// </summary>
    public bool ShowParty => Config.PartySide != PartySide.None && !Config.IsCashDoc;
    public bool ShowOptionalParty
    {
        get
        {
            // Only stock and receipt kinds offer the optional party.
            return Config.Kind is DocKind.StockOnly or DocKind.Milling;
        }
    }
    public bool ShowCashAccount => Config.IsCashDoc || Config.Kind == DocKind.Milling;
    /// <summary>
    /// Stock documents and notes never show the charges grid, whatever AllowsCharges says.
    /// </summary>
    public bool ShowCharges => Config.AllowsCharges && Config.Kind != DocKind.StockOnly && !IsNote;
    /// <summary>The Qty ×/· "Rate" modifier is a plain cell toggle on every goods line grid (Form J, Form I, PAYABLE, RECEIVABLE, Multi Tax);
    /// no per-docType rule, so no docType-visibility flag.</summary>
    public bool ShowNoteColumns => IsNote || IsDeliveryChallan;
    /// <summary>
    /// Form J is excluded even when the config allows tax, matching its no-tax purchase role.
    /// </summary>
    public bool ShowTax => Config.AllowsTax && Config.Kind == DocKind.Goods && !IsFormJ;
    public bool ShowSubType => Config.HasSubTypes;
    public bool ShowBuyerColumn => Config.Code == "FORM_J";   // per-buyer price append (doc-entry.md §4 — 60-char list value, not per-farmer)

    // Layout fields hidden where a dedicated block replaces them (doc-entry.md §4, §3.4):
    // Form J has its own vehicle/GR/del-by block; invoice cards use the full shipping set or
    // the bill-only block; inward/outward shows vehicle no. only.
    public bool ShowShippingFields => !JStyleLayout;
    /// <summary>
    /// Inward/outward is excluded because it shows the vehicle number alone.
    /// </summary>
    public bool ShowFullShipping => ShowShippingFields && !IsInwardOutward;
    public bool ShowsDeliveryFields => ShowFullShipping || ShowBillOnlyFields;
    public bool ShowPiRef => ShowShippingFields || IsFormICredit;   // Form J keeps PI No. (HAINVN), which Form I / the invoice cards drop
    public bool ShowDueDate => JStyleLayout || IsDeliveryChallan;
    public bool ShowChallanFields => IsDeliveryChallan;
    /// <summary>
    /// Memos count only on the purchase side, taken from GoodsTag being PURCHASES. A sale memo
    /// never shows the purchase reference.
    /// </summary>
    public bool ShowPurRefNo => IsPurchaseBill || IsPurchaseMultitax || IsPurchaseGst || (IsMemo && IsPurchaseSide);
    // Gate pass no. is per-line (HAGAT) on Form J; Form I credit note uses the optional LC
    // format, also per-line — so both grids show the column rather than a header textbox.
    public bool ShowGatePassColumn => IsFormJ || (IsFormICredit && gatePassFormIEnabled);
    public string GatePassColumnHeader => IsFormICredit ? "GP.No." : "Gate Pass No";
    public bool ShowRightStockSummary => !JStyleLayout;
    // Form I sale docs and the invoice card show the summary left of the grid (doc-entry.md §4);
    // SALE_MULTITAX (VIEW_CREATE 13) always uses the existing right-side summary; notes keep that
    // too, plus the note breakup.
    // SALE_MEMO is a memorandum doc (doc-entry.md §17) — full per-row Qty/Rate/Disc./Amount like
    // sale/purchase; ShowsDeliveryFields (Del. Type/By/Optn./Address/DC.No) is already its layout.
    public bool ShowBelowGridSummary => JStyleLayout && !IsNote && !IsMultitax && !IsGstBill && !IsDeliveryChallan;
    // GST bill split-rate breakup (CList-sale-gst-purchase-gst.md) adds the local-fraction
    // total rows to the stock block's right-side breakup area.
    public bool ShowTaxTotals => !IsFormJ && !IsDeliveryChallan;
    // The posting ledger caption (doc-entry.md §4, Form J): the FARMERS Dr.
    // card names its party "Farmer's Name" rather than the generic "Party".
    public string PartyLabel => Config.Code == "FORM_J" ? "Farmer's Name" : "Party";
    // Charges caption per Config.ChargesReduceParty (VIEW_CREATE 5 set this from the column's
    // sign, not a name check, so it covers RECEIVABLE's Deduct/TakeOut at any subtype id).
    public string ChargesLabel => Config.ChargesReduceParty ? "Expenses (deducted)" : "Expenses";
    public bool ShowIsOutput => Config.Kind == DocKind.Milling;
    // The card's own GST mode (doc types with USES_TAX_TYPE — doc-entry.md §4.5):
    // intra-state shows a read-only CGST+SGST breakup, inter-state an IGST figure, falling back
    // to Local when the state is unknown. ApplyDocTax overrides the per-party IGST/SGST/Local
    // rule; the TCS/TDS rows are hidden in this mode (the card's own "output"
    // checkbox takes their place on the forms that have one).
    public bool ShowGstBreakup => ShowTax && !UseDocTax;
    // The card's own TCS/TDS pair (doc-entry.md §8.3.4): Form I has it via UseDocTax; the
    // sale bill / transfer challan cards carry the same tax-type modal. Zero rate (not Local)
    // applies outside either mode, so gating display only leaves a non-Local party's TCS in
    // place — never wipes a rate.
    public bool ShowTcs => Config.TcsApplies && !UseDocTax;
    public bool ShowTds => Config.TdsApplies && !UseDocTax;
    // TDS amount row (Sale Bill / Transfer Challan) stays visible whenever a threshold/rate
    // would still credit a ledger, even if the party is Local (rate forced to zero but the
    // amount exists below the 2nd-year threshold or on a non-bank cheque) — otherwise that
    // amount would silently disappear with no way to see/adjust it.
    public bool ShowTdsAmount => ShowTds || TdsAmount > 0m;
    public bool ShowLinkedDoc => Config.HasSubTypes;                // local-sale reference on sale notes
    /// <summary>
    /// Stock-kind documents hide money fields, except the delivery challan, which keeps them.
    /// </summary>
    public bool ShowMoney => Config.Kind != DocKind.StockOnly || IsDeliveryChallan;
    public bool ShowPullFromFormJ => Config.Code == "FORM_I_DR";
    public bool ShowPullFromFormICredit => IsSaleBill || IsTransferOut;

    /// <summary>Sale-side bill doc types that can carry coupons (mirror GoodsEntryView.IsSaleBillType)
    /// — plain bill, multi-tax bill, GST bill.</summary>
    public bool IsSaleBillType => IsSaleBill || IsSaleMultitax || IsSaleGst;

    /// <summary>Leaf-/master-file gate (mirror GoodsEntryView.ShowCouponColumn): enabled AND on
    /// a doc type that can carry coupons at all.</summary>
    public bool ShowCouponColumn => couponEnabled && (IsFormICredit || IsSaleBillType || IsTransferOut || IsTransferIn);
    public bool ShowCouponRefColumns => couponEnabled && (IsSaleBillType || IsTransferOut || IsTransferIn);
    public bool CouponColumnEditable => IsFormICredit;   // landed coupon is the parent column's existing value; readonly where the masked Coupon Details band is assembled
    /// <summary>Memorandum-doc denomination stacks (doc-entry.md §17.2): Copies × Ctns
    /// on Sale Memo / Purchase Memo only; hidden on the other doc types.</summary>
    public bool ShowStackColumn => IsMemo;
    /// <summary>GST-bill column toggles (mirror GoodsEntryView's BillCol*Visibility, driven
    /// by this doc type's Show variant table): Description/Unit/Pack/Rate/Disc.</summary>
    public bool ShowDescriptionColumn => IsGstBill && billColDescription;
    public bool ShowUnitColumn => IsGstBill && billColUnit;
    public bool ShowPackColumn => IsGstBill && billColPack;
    public bool ShowRateIncTaxColumn => IsGstBill && billColRateIncTax;
    public bool ShowDiscountColumn => IsGstBill && billColDisc;
    /// <summary>Billing-address block (doc-entry.md §4's "Show Bill to Ship to Option",
    /// matching GoodsEntryView's PartyDetailPanel) applies to sales, transfers, and memos —
    /// not Form I/purchases/notes.</summary>
    public bool UsesBillToShipTo => billToShipTo && (IsSaleBillType || IsTransferOut || IsMemo);
    /// <summary>Fetched party GSTIN/Address block (Form I / bill / memo "Bill to" panel,
    /// doc-entry.md §4.4). The view shows SalePanels/BillToPanel on
    /// sale/transfer/memo plus the Form I buyer panel; PartyGstin/PartyAddress
    /// drive the bill-to header.</summary>
    public BrineZo.Domain.Entities.PartyDetail PartyDetail
    {
        get => partyDetail;
        // Assigning here raises change notices only for the two derived strings, not for
        // PartyDetail itself. A binding to PartyDetail will not see the new value.
        set
        {
            partyDetail = value;
            OnPropertyChanged(nameof(PartyAddress));
            OnPropertyChanged(nameof(PartyGstin));
        }
    }
    /// <summary>Batch-wise Details toggle (memorandum docs): reveals the Batch No. (purchase)
    /// or Batch / Avlb (sale) column (doc-entry.md §17.2).</summary>
    public bool ShowBatchColumns => batchEnabled && IsMemo;
    /// <summary>Purchase Memo carries the Batch No. entry column; every other
    /// memo tax/entry type carries a Batch pick-column instead.</summary>
    public bool BatchEntryColumn => ShowBatchColumns && IsPurchaseSide;
    public bool BatchPickColumn => ShowBatchColumns && !IsPurchaseSide;

    /// <summary>Commission (Menu 7 / doc-entry.md §4) applies on the sale/purchase bill and
    /// gst-bill cards only (the two "SELLING_RATE" ledgers) — Multi Tax, the delivery
    /// challan, transfer, notes, Form I and memorandum docs keep the field hidden. A sale
    /// whose extra charges DEDUCT from the invoice (negative Charge Calc., e.g. freight)
    /// keeps the field hidden as well — commission cannot be worked out on a negative total.</summary>
    public bool ShowCommission => commissionEnabled && UseDocTax && !IsMultitax && !IsNote && !IsFormI && !IsMemo
        && Config.GoodsTag is "SALES" or "PURCHASES" && !Config.ChargesReduceParty;
    /// <summary>The Commission field's own caption + a second line naming where commission
    /// is added (doc-entry.md §4) — recalculated with each computation.</summary>
    public string CommissionBasisNote => CommissionOnExpenses ? "on goods + expenses" : "on goods value";
    /// <summary>
    /// A null result means "no commission". It is returned when the field is hidden or the rate is
    /// zero or negative, so a leftover rate on a hidden field never reaches the calculation.
    /// </summary>
    private CommissionInput CommissionInputOrNull =>
        ShowCommission && CommissionRate > 0m ? new CommissionInput(CommissionRate, CommissionOnExpenses) : null;

    /// <summary>Document-type series picker — defaults to the global series, overridable per entry.
    /// Changing it refreshes the auto doc-no.</summary>
    public SeriesPicker Series { get; }

    private async Task RefreshDocNoAsync()
    {
        // Only a new, unsaved document peeks the next number; once documentId is set, changing the
        // series no longer renumbers it.
        if (documentId != null) return;     // a saved doc's no. stays put
        // The peek is made while nothing is saved, so the shown number is only a preview. Any
        // failure keeps the existing text, "(auto)" on a new entry, rather than raising an error.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* leave the placeholder */ }
    }

    [ObservableProperty] private string docNoDisplay = "(auto)";
    // The party's open balance (all open bills for that party+side+series, summed signed by
    // due/advance — doc-entry.md §2.3) with a "(Dr) as on …" tag — shown left of the goods
    // TOTAL on the Form J / Form I cards.
    [ObservableProperty] private string accountBalanceText = "";
    /// <summary>
    /// Both conditions must hold. A zero account id hides the balance even if stale text remains,
    /// and empty text hides it even with an account set.
    /// </summary>
    public bool HasPartyBalance => balanceAccountId != 0 && AccountBalanceText.Length > 0;
    // The party's balance once the current bill is added: open balance +
    // bill total + dues to them − dues received (HAOAMN/HAPMT on the bill number).
    [ObservableProperty] private string partyBalanceAfterText = "";
    // Form I sale bill +account balance box: closing stock (signed by stock direction) −
    // party balance, formatted as a Dr/Cr label (commodity-balance.ts). Doc types without
    // a Stock block leave this empty — the box stays hidden.
    [ObservableProperty] private string commodityBalance = "";
    public string PartyBalanceAsOnText => $"as on {balanceAsOn:dd-MM-yyyy}";
    private decimal partyBalance;
    private long balanceAccountId;
    private DateOnly balanceAsOn;

    [ObservableProperty] private bool applyTcs, applyTds;
    [ObservableProperty] private decimal goodsTotal, chargesTotal, commissionRate, commissionAmount, taxTotal, cgstPercent, sgstPercent, igstPercent, cgstTotal, sgstTotal, igstTotal, tcsAmount, tdsAmount, roundOff, grandTotal;
    [ObservableProperty] private decimal totalQty, totalBags;
    /// <summary>
    /// This sum is worked out on each read and carries no change notification of its own. Bindings
    /// refresh only when something raises it by name.
    /// </summary>
    public decimal GoodsAndExpenseTotal => GoodsTotal + ChargesTotal;
    [ObservableProperty] private string taxSummary = "";
    [ObservableProperty] private string supplyTypeLabel = "";
    [ObservableProperty] private string amountWords = "";
    /// <summary>"Details of Cash Customer" block (Cash Sale only — doc-entry.md
    /// §4 / §30 L29): the walk-in buyer's own name/address, carried JUST for this bill, printed in
    /// its place on the invoice — nothing is written to the PARTY ledger. Ignored when an existing
    /// cash PARTY is picked in the Party box (THATEXST on cash-sale.ts).</summary>
    [ObservableProperty] private string cashCustomerName = "";
    [ObservableProperty] private string cashCustomerAddress = "";
    [ObservableProperty] private bool isBusy;
    /// <summary>True once the Form J card is loaded from Form I (FETCH button, doc-entry.md §27.5):
    /// lets the view focus the Form J's Narration (jBeginPyMtMis fires firstItemFocusAfterFormJ
    /// after fetching, per the API truth note).</summary>
    [ObservableProperty] private bool fetchedFromFormJ;
    private bool askingPartyDetails;
    private CancellationTokenSource refCheckCts;
    [ObservableProperty] private bool printCalcDetail;
    private string acknowledgedRefKey = "";

    public ObservableCollection<BrineZo.Domain.Entities.Party> Parties { get; } = new();
    public ObservableCollection<BrineZo.Domain.Entities.Party> BuyerOptions { get; } = new();
    public ObservableCollection<BrineZo.Domain.Entities.Item> Items { get; } = new();
    public ObservableCollection<BrineZo.Domain.Entities.ChargeType> ChargeTypesList { get; } = new();
    public ObservableCollection<BrineZo.Domain.Entities.Account> CashAccounts { get; } = new();
    public ObservableCollection<BrineZo.Domain.Entities.Account> GoodsLedgers { get; } = new();
    public ObservableCollection<GoodsLineVm> Lines { get; } = new();
    public ObservableCollection<ChargeVm> Charges { get; } = new();
    public IReadOnlyList<string> ChargeBasisOptions { get; } = ChargeBasis.Options;
    // The sub-type choices a note/GST doc offers (doc-entry.md §5): the all-types option is
    // committed but not listed.
    public List<string> SubTypes { get; } = DocTypes.NoteSubTypes.Where(s => s != "GENERAL").ToList();

    /// <summary>
    /// With no party picked the supply type counts as intra-state, so the card shows CGST+SGST
    /// until a party from another state is chosen.
    /// </summary>
    public bool IsIntra => SelectedParty is null
        || TaxEngine.DetermineSupplyType(AppServices.CompanyStateCode, SelectedParty.StateCode) == SupplyType.Intra;
    /// <summary>
    /// This is always the negation of IsIntra, so it is also false while no party is selected.
    /// </summary>
    public bool IsInter => !IsIntra;

    /// <summary>Does this doc compute its own GST rate (Form I / sale bill / multi-tax /
    /// notes / transfer out)? True → the breakup + ApplyDocTax path; false → the existing
    /// per-party IGST/SGST/Local rule. Delivery challan and receive-transfer never carry UT.</summary>
    public bool UseDocTax => (IsFormI || UsesInvoiceCard || IsNote) && !IsMultitax && !IsGstBill && !IsDeliveryChallan;

    /// <summary>Sale/Purchase Multitax — per-line item rate/quantity/tax (doc-entry.md §4.5/§29):
    /// no card-level tax block, so totals are the line sums and every line prices its
    /// party-state GST. Bill to / Ship to do exist but travel on the generic section.</summary>
    public bool ShowPerLineGstColumns => IsMultitax;
    /// <summary>GST %/Amount match MasterFile's item inputs (Multi Tax lines and GST-bill
    /// table-modal description cells read-only; a bill's Description cell matches
    /// its own UT modal by opening it) so a forced entry can't drift from the printed rate.</summary>
    public bool LineGstFromMaster => IsMultitax || IsGstBill;

    /// <summary>The "Against <Sales/Purchase> Ledger" row (Form I family, invoice cards, notes —
    /// doc-entry.md §4): required on Form I cards + memo cards, optional on the plain
    /// bill cards (GST is computable there), hidden on notes and the delivery challan — the
    /// party's side decides which (Init.ts setLogin picks iS_P/iS_S, partyFocusLogic supplies
    /// the supply-type default where a block exists).</summary>
    public bool ShowGoodsLedger => (IsFormI || UsesInvoiceCard || IsNote) && !IsDeliveryChallan;
    /// <summary>
    /// On notes the caption is always "Against Ledger". Otherwise the purchase-side goods tag picks
    /// the purchase caption and everything else reads as sales.
    /// </summary>
    public string GoodsLedgerLabel => IsNote ? "Against Ledger" : IsPurchaseSide ? "Against Purchase Ledger" : "Against Sales Ledger";
}
