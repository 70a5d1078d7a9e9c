namespace BrineZo.Domain.Entities;

/// <summary>Generic key/value settings.</summary>
public static class SettingKeys
{
    /// <summary>Marker: one-shot, idempotent fix already applied (see SchemaInitializer).</summary>
    public const string PatchCommoditySlabLevy = "patch.commodity_slab_levy";
    public const string PatchItemChargeRules = "patch.item_charge_rules";
    public const string CompanyName = "company.name";
    public const string CompanyAddress = "company.address";
    public const string CompanyCity = "company.city";      // M8
    public const string CompanyDistrict = "company.district"; // M8
    public const string CompanyPincode = "company.pincode";  // M8
    public const string CompanyState = "company.state";     // M8 — registered state full name (placeholder)
    public const string CompanyStateCode = "company.state_code"; // M8 — 2-digit GST state code (placeholder)
    public const string CompanyMarketLicense = "company.market_license"; // M8 — shown on vouchers/bills
    public const string ReportFontFamily = "report.font.family"; // user-selectable font family for printed output
    /// <summary>
    /// Multiplier kept within 0.8 to 1.6; values outside that range should be clamped by readers.
    /// </summary>
    public const string ReportFontScale = "report.font.scale";   // user-selectable overall font scale (0.8-1.6)
    public const string ReportFontStyle  = "report.font.style";  // user-selectable font weight (normal/bold)
    public const string CompanyGstin = "company.gstin";
    public const string CompanyPan = "company.pan";
    public const string CompanyLogo = "company.logo";
    public const string CompanyLogoOnBill = "company.logo.on_bill";
    public const string BillTemplate = "bill.template";
    public const string BillSwapHeaderFooter = "bill.template.swap_header_footer";
    public const string BillCalcDetail = "bill.template.calc_detail";
    public const string BillPackingList = "bill.template.packing_list";
    public const string BillFormIDetail = "bill.template.form_i_detail";
    public const string FormTwoCopiesPerPage = "print.form_ij.two_up";
    public const string FormPrePrinted = "print.form_ij.preprinted";
    public const string FormPrePrintOffsetX = "print.form_ij.offset_x";
    public const string FormPrePrintOffsetY = "print.form_ij.offset_y";
    public const string CompanySignature = "company.signature";
    public const string CompanySignatureOnBill = "company.signature.on_bill";
    public const string CompanyTan = "company.tan";
    public const string CompanyMandiCode = "company.mandi_code";
    public const string CompanyAadhtiCode = "company.aadhti_code";
    public const string CompanyPhone = "company.phone";
    public const string CompanyEmail = "company.email";
    public const string CompanyStartDate = "company.start_date";
    /// <summary>
    /// One line per used receipt in the form "TRN|DATE"; an entry is checked for here before a fee
    /// transfer is accepted again.
    /// </summary>
    public const string Forml1UsedFeePayments = "forml1.used_fee_payments";   // "TRN|DATE" per used fee-transfer receipt, newline-separated, so a Fee Transfer the user duplicates is blocked once it's consumed by a Bill Return
    /// <summary>Receipt (Form L-1) print — which Market Committee Fee HEAD line(s) to list, one Fee Transfer per line with its own Dr/Cr;
    /// off prints a single total under one opening/closing, matching the legacy export format.</summary>
    public const string Forml1ReceiptLines = "forml1.receipt_lines";
    public const string NumberUseYear = "opt.number_use_year";
    public const string NumberUseFirmShort = "opt.number_use_firm_short";
    public const string NumberFirmShort = "opt.number_firm_short";
    public const string SecurityEnabled = "security.enabled";
    public const string SecurityUsername = "security.username";
    /// <summary>
    /// Only hashes are stored, so the plain password can never be read back; the answers below are
    /// stored the same way.
    /// </summary>
    public const string SecurityPasswordHash = "security.password_hash";
    public const string SecurityQuestion1 = "security.question1";
    public const string SecurityAnswer1Hash = "security.answer1_hash";
    public const string SecurityQuestion2 = "security.question2";
    public const string SecurityAnswer2Hash = "security.answer2_hash";
    public const string CompanyBankDetail = "company.bank_detail";
    public const string CompanyTerms = "company.terms";
    public const string BillingDueDays = "billing.due_days";
    /// <summary>
    /// Only "None" and "Nearest1" are expected; any other value should be treated as none.
    /// </summary>
    public const string RoundingMode = "rounding.mode"; // "None" | "Nearest1"
    public const string TcsRate = "tcs.rate";
    public const string TdsRate = "tds.rate.purchase_194q";
    /// <summary>
    /// Stored as the text "true" or "false", and treated as "false" when absent.
    /// </summary>
    public const string TdsEnabled = "tds.enabled";   // "false" (default) | "true"
    public const string TdsCommissionEnabled = "tds.commission.enabled";
    public const string TdsCommissionThreshold = "tds.commission.threshold";
    public const string TdsCommissionRate = "tds.commission.rate";
    public const string TdsCommissionOnDami = "tds.commission.on.dami";
    public const string TdsCommissionOnDalali = "tds.commission.on.dalali";
    public const string TdsCommissionOnAuction = "tds.commission.on.auction";
    public const string TdsCommissionOnCommission = "tds.commission.on.commission";

    // TDS Interest tab (party-detail interest over-threshold warning)
    public const string TdsInterestEnabled = "tds.interest.enabled";
    public const string TdsInterestThreshold = "tds.interest.threshold";
    public const string TdsInterestRate = "tds.interest.rate";
    // TDS Labour tab (challan labour-charge over-threshold warning — reuses the bill panty mechanism)
    public const string TdsLabourEnabled = "tds.labour.enabled";
    public const string TdsLabourThreshold = "tds.labour.threshold";
    public const string TdsLabourRate = "tds.labour.rate";
    // TDS Freight tab (challan/vouchers: Frt/O.A./Hamali entries over-threshold warning)
    public const string TdsFreightEnabled = "tds.freight.enabled";
    public const string TdsFreightThreshold = "tds.freight.threshold";
    public const string TdsFreightRate = "tds.freight.rate";
    // TDS Other tab (voucher other-payments over-threshold warning — Sit/Shop/Gst/Rail/Ins/Agri Cess)
    public const string TdsOtherEnabled = "tds.other.enabled";
    public const string TdsOtherThreshold = "tds.other.threshold";
    public const string TdsOtherRate = "tds.other.rate";
    // TCS tab (sale/challan bill TCS under-threshold warning)
    public const string TcsEnabled = "tcs.enabled";
    public const string TcsThreshold = "tcs.threshold";
    // TDS tab (sale/challan bill TDS under-threshold warning)
    public const string TdsSaleEnabled = "tds.sale.enabled";
    public const string TdsSaleRate = "tds.sale.rate";
    public const string TdsSaleThreshold = "tds.sale.threshold";
    /// <summary>
    /// Holds one of the StockValuationMethods codes.
    /// </summary>
    public const string StockValuationMethod = "stock.valuation_method";
    // OPTIONS CONFIGURATION (vendor's "Option Configuration" form) — every option
    // persists the user's choice across sessions and surfaces it directly in the bill entry UI.
    public const string OptMultiCommodity = "opt.multi_commodity";         // /N.Multiple/Single commodity at bill level
    public const string OptMultiPurchaser = "opt.multi_purchaser";         // COLOPTION.PURCHASER_AGENT_YN (no UI / no Form-10 print yet, persists user's choice only)
    public const string OptCouponNumber = "opt.coupon_number";             // COLOPTION.ENABLE_COUPON
    public const string OptGatePassFormI = "opt.gatepass_form_i";          // COLOPTION.FORM_I_1_NAME = GatePass (defaults own the Gate Pass reference)
    public const string OptCommodityGroupSystem = "opt.commodity_group_system";   // /Group System (debit-produced-reports bug — seeded default on; bill print reads only MandAmt/WeighBridgeCharges/AmountDetail1, so no math impact right now, only future unit_tx/unit_ref construction per the vendor's own comment)
    public const string OptInwardOutwardInStock = "opt.inward_outward_in_stock";   // COLOPTION.INOUT_IN_STOCK_ENTRY — lets Inward/Outward (and their CHALLAN forms) read from the party's own stock pile
    public const string OptMillingInStock = "opt.milling_in_stock";         // MILLING_IN_STOCK_ENTRY — when on, Milling bills read/debit the mill-owned stock pile instead of the general one
    public const string OptPrintFreightDetail = "opt.print_freight_detail";  // PrintFrtDetail/No. in Challan & Form-F detail — off by default (useless on bank document)
    public const string OptPrintAvgRate = "opt.print_avg_rate";             // PrAvRa/No. in Challan & Form-F detail — off by default (useless on bank document)
    public const string OptTransferFreightToParty = "opt.transfer_freight_to_party";  // Form-F: when on, a packing/broker firm still appears as the party on its own Form F bill instead of being squared off (sale bill keeps squaring it, unchanged); off by default/config
    public const string OptPackingMaterial = "opt.packing_material";         // COLOPTION.PACKING_COMMODITY_CONSUMPTION
    public const string PackingMaterialDefault = "opt.packing_material_default";   // packing material item name (plain Item in place of TextileCharge mterlmaster — BA01, used by both Packing TYPE= and Milling FLTYPE=)
    public const string OptBonusEnabled = "opt.bonus.enabled";              // /Bns : Y/N
    public const string OptBonusRate = "opt.bonus.rate";                    // /Bns :
    public const string OptInterestDaysEnabled = "opt.interest_days.enabled";   // /Int. : Y/N
    public const string OptInterestDays = "opt.interest_days";                  // /Int. :
    /// <summary>
    /// A rate per day, not per year, so 0.05 means 0.05% of the outstanding balance for each day.
    /// </summary>
    public const string InterestDefaultRate = "interest.default_rate"; // interest accrual rate: % per day on the outstanding balance (see InterestCalcService)
    public const string DueMonthBasis = "opt.due_month_basis";                  // SALE_BASIS_IN_DUE_MONTH
    public const string OptGstExempted = "opt.gst_exempted";                // COLOPTION.GST_EXEMPTED (may be present but unsupported in the vendor's screen — no UI in legacy)
    public const string OptUseD1System = "opt.use_d1_system";               // USE_D1 (no UI in legacy — unused)
    public const string OptRoundOffNet = "opt.round_off_net";                // Net : round-off method (Both Sale and Purc use)
    public const string OptExtraKattaInBags = "opt.extra_katta_in_bags";      // /Kattas are in bags
    public const string OptCommissionEnabled = "opt.commission.enabled";      // /Brkg On Bill Wise
    public const string OptCommissionRate = "opt.commission.rate";            // same screen's Rate field (default input value)
    public const string OptCommissionWithExpenses = "opt.commission.with_expenses"; // Com. on Exps. — off by default
    public const string OptBatchExpiry = "opt.batch_expiry";                  // /Bch - enables per-item Batch No / Expiry tracking on sale lines
    public const string OptEwayBill = "opt.eway_bill";                        // EWAY ?
    public const string OptEInvoice = "opt.einvoice";                         // EINVOICE ?
    public const string OptBilty = "opt.bilty";                               // BILTY ?
    public const string OptMultiSeries = "opt.multi_series";                  // MULTI_SERIES — when off, hide/disable the GR series selector
    public const string OptGridFilters = "opt.grid_filters";                 // Current Grid line — off hides every DataGrid's per-column filter row app-wide
    public const string OptFitColumnText = "opt.fit_column_text";            // Fit Column Text (/Fit Column Text Configuration) — fit every DataGrid column to its own header+content width
    public const string OptEntryBalance = "opt.entry_balance";               // Entry Balance (/Entry Balance Configuration) — live debit/credit running-balance strip on the Day Book grid
    public const string OptDashboardCharts = "opt.dashboard_charts";         // Background Colour (/Background colour options) — color-coded monthly charts + 4 period summary cards on the Dashboard
    public const string ExportPath = "export.path";
    public const string ImportPath = "import.path";
    // Sale bill print layout and its optional columns
    public const string OptNewSaleBillFormat = "opt.bill.new_format";
    public const string OptBillColDescription = "opt.bill.col.description";
    public const string OptBillColUnit = "opt.bill.col.unit";
    public const string OptBillColPack = "opt.bill.col.pack";
    public const string OptBillColRateIncTax = "opt.bill.col.rate_inc_tax";
    public const string OptBillColDisc = "opt.bill.col.disc";
    public const string OptBillToShipTo = "opt.billto_shipto";
    /// <summary>
    /// One key per series, for example series "SB" gives "print_on_save.SB".
    /// </summary>
    public static string PrintOnSave(string seriesCode) => $"print_on_save.{seriesCode}";
}
