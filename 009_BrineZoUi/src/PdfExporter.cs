using System.IO;
using System.Diagnostics;
using System.Globalization;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Reports;
using ClosedXML.Excel;

namespace BrineZo.Ui;

/// <summary>
/// Exports documents and reports as PDF (through DocumentPdf / ReportPdf) and
/// reports as Excel sheets (ClosedXML).
/// </summary>
public static class PdfExporter
{
    private static async Task<(string name, string address, string city, string gstin, string phone)> CompanyAsync()
    {
        var s = await AppServices.Masters.GetSettingsAsync();
        return (s["company.name"], s["company.address"], s["company.city"], s["company.gstin"], s["company.phone"]);
    }

    /// <summary>Output files save through <see cref="ExportPaths"/>.</summary>
    private static string OutputPath(string fileName) => ExportPaths.File(fileName);

    /// <summary>
    /// UseShellExecute hands the file to whatever program the OS has registered for .pdf or .xlsx.
    /// </summary>
    private static void Open(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    private static string CopyLabelFor(int index) => index switch
    {
        0 => "ORIGINAL FOR RECIPIENT",
        1 => "DUPLICATE FOR TRANSPORTER",
        2 => "TRIPLICATE FOR SUPPLIER",
        _ => "EXTRA COPY",
    };

    // ---------------------------------------------------------------- Document

    /// <summary>Document — saves and opens the PDF.</summary>
    public static Task<string> ExportDocumentAsync(Document doc) => ExportDocumentAsync(doc, copies: 1);

    /// <summary>
    /// Document, with "No. of Print" copy stamps: 1 = a plain single copy;
    /// 2 or more = Original + Duplicate + Triplicate + extra copies on separate pages
    /// of the same PDF.
    /// </summary>
    public static Task<string> ExportDocumentAsync(Document doc, int copies)
        => ExportDocumentAsync(doc, copies, open: true);

    /// <summary>
    /// Builds, stamps and saves the same PDF as
    /// <see cref="ExportDocumentAsync(Document,int)"/>; with <paramref name="open"/>
    /// false it is saved without being opened.
    /// </summary>
    public static async Task<string> ExportDocumentAsync(Document doc, int copies, bool open)
    {
        var model = await BuildDocumentModelAsync(doc);
        // A slash in the document number would be read as a folder separator, so it is replaced.
        // For example, "GST/12" gets the file name "GST-12.pdf", and reprinting the same number
        // writes to the same name.
        var path = OutputPath($"{doc.DocNo.Replace('/', '-')}.pdf");
        DocumentPdf.GenerateCopies(model, path, CopyLabels(copies));
        if (open) Open(path);
        return path;
    }

    /// <summary>
    /// A pre-printed pad's positional-offset setting (<c>print.form_ij.offset_x</c> /
    /// <c>_y</c>, in mm) → a clamped decimal. Missing or unparseable reads as zero.
    /// </summary>
    private static decimal OffsetMm(IReadOnlyDictionary<string, string> settings, string key)
    {
        // Invariant culture, not whatever locale the shop PC runs on.
        return decimal.TryParse(
            settings.GetValueOrDefault(key, ""),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var v)
            ? Math.Clamp(v, -DocumentPdf.MaxPrintOffsetMm, DocumentPdf.MaxPrintOffsetMm)
            : 0m;
    }

    /// <summary>
    /// The per-page header label for a "No. of Print" run. 1 → no header
    /// (""); 2+ → Original + Duplicate + Triplicate, then "EXTRA COPY" on the rest.
    /// </summary>
    public static IReadOnlyList<string> CopyLabels(int copies)
    {
        // Zero or a negative count is treated as one copy.
        var n = Math.Max(1, copies);
        // A single copy gets one empty label, meaning a page with no copy stamp rather than no
        // page at all.
        if (n == 1) return [""];
        var list = new List<string>();
        // One label per page, in order. For example, 4 copies give Original, Duplicate, Triplicate
        // and Extra Copy.
        for (var c = 0; c < n; c++) list.Add(CopyLabelFor(c));
        return list;
    }

    /// <summary>
    /// Assemble the shared print model for a saved bill, voucher or challan — the
    /// model the PDF generator renders.
    /// </summary>
    public static async Task<DocumentPrintModel> BuildDocumentModelAsync(Document doc)
    {
        var cfg = DocTypes.Get(doc.DocTypeCode);
        var s = await AppServices.Masters.GetSettingsAsync();
        var now = DateTime.Now;
        var qty = doc.TotalQty;
        var bankLines = new List<(string, string)>();
        var bank = await AppServices.Masters.GetSaleBillBankAsync();
        if (bank is not null)
        {
            // "A/c Holder's Name" is always the seller — never the bank's own company line.
            void AddBank(string label, string? value)
            {
                // Blank values add no line, so the bank block shows only the fields that were
                // entered.
                if (!string.IsNullOrWhiteSpace(value)) bankLines.Add((label, value.Trim()));
            }

            AddBank("A/c Holder's Name", s.GetValueOrDefault("company.name", ""));
            // Falls back to the account's own name when no separate bank name is saved.
            AddBank("Bank Name", string.IsNullOrWhiteSpace(bank.BankName) ? bank.Name : bank.BankName);
            AddBank("A/c No.", bank.BankAccountNo);
            // Branch and IFSC are joined only from the parts that are filled in. For example,
            // "Ring Road & SBIN0001" or just "Ring Road"; when both are empty, AddBank skips the
            // line.
            AddBank("Branch & IFS Code", string.Join(" & ", new[] { bank.BankBranch, bank.BankIfsc }
                .Where(x => !string.IsNullOrWhiteSpace(x))));
        }

        // Only the part before the first comma counts as the jurisdiction. For example, "Surat,
        // Gujarat" gives "Surat"; an empty city gives "".
        var jurisdiction = s.GetValueOrDefault("company.city", "").Split(',')[0].Trim();

        // The bill's document-level GST %: CGST + SGST, else IGST — used for a
        // line that carries no rate of its own.
        var docGstPct = doc.Taxes
            .Where(t => t.TaxType is TaxType.Cgst or TaxType.Sgst)
            .Sum(t => t.Rate);
        // A bill carries either the intra-state pair or IGST, so IGST is only looked at when the
        // pair sums to zero.
        if (docGstPct == 0)
            docGstPct = doc.Taxes.Where(t => t.TaxType == TaxType.Igst).Sum(t => t.Rate);

        // The sale-bill template chooser and the header-footer swap; the swap
        // applies to the bill types only.
        var billTemplate = BillTemplates.Normalise(s.GetValueOrDefault("bill.template", ""));
        // A plain SALE_BILL counts as GST only when the bill.template setting selects the GST
        // template.
        var isGst = doc.DocTypeCode is "SALE_BILL_GST" or "PURCHASE_BILL_GST"
            || (doc.DocTypeCode == "SALE_BILL" && billTemplate == "GST");
        // The swap setting has effect only for the bill types listed here. Challans, vouchers and
        // other documents never swap.
        var swapHeaderFooter = s.GetValueOrDefault("bill.template.swap_header_footer") == "1"
            && doc.DocTypeCode is "SALE_BILL" or "SALE_BILL_GST" or "PURCHASE_BILL_GST"
                or "SALE_MULTITAX" or "PURCHASE_MULTITAX";

        var model = new DocumentPrintModel
        {
            CompanyName = s.GetValueOrDefault("company.name", ""),
            CompanyAddress = s.GetValueOrDefault("company.address", ""),
            CompanyCity = s.GetValueOrDefault("company.city", ""),
            CompanyDistrict = s.GetValueOrDefault("company.district", ""),
            CompanyState = s.GetValueOrDefault("company.state", ""),
            CompanyPincode = s.GetValueOrDefault("company.pincode", ""),
            CompanyPan = s.GetValueOrDefault("company.pan", ""),
            LogoBytes = s.GetValueOrDefault("company.logo.on_bill") == "1"
                ? CompanyLogo.Decode(s.GetValueOrDefault("company.logo", "")) : null,
            SignatureBytes = s.GetValueOrDefault("company.signature.on_bill") == "1"
                ? CompanyLogo.Decode(s.GetValueOrDefault("company.signature", "")) : null,
            CompanyGstin = s.GetValueOrDefault("company.gstin", ""),
            CompanyPhone = s.GetValueOrDefault("company.phone", ""),
            CompanyEmail = s.GetValueOrDefault("company.email", ""),
            Terms = s.GetValueOrDefault("company.terms", ""),
            BankLines = bankLines,
            Jurisdiction = jurisdiction,

            // ---- Header ----------------------------------------------------
            DocNo = doc.DocNo,
            Series = doc.SeriesCode,
            TypeLabel = cfg.Name.ToUpperInvariant(),
            BillTitle = doc.DocTypeCode is "DELIVERY_CHALLAN" or "INWARD" or "OUTWARD"
                ? cfg.Name : "Bill of Supply / Tax Invoice",
            DocDate = doc.DocDate.ToString("dd-MM-yyyy"),
            DueDate = doc.DueDate?.ToString("dd-MM-yyyy") ?? "",
            PiNo = doc.PiNo,
            AgainstRef = doc.AgainstRef,
            Narration = doc.Narration,
            IsCancelled = doc.Status == DocumentStatus.Cancelled,
            IsStockJournal = doc.DocTypeCode == "STOCK_JOURNAL",
            IsFormI = doc.DocTypeCode is "FORM_I_DR" or "FORM_I_CR",
            IsFormICredit = doc.DocTypeCode == "FORM_I_CR",
            IsFormJ = doc.DocTypeCode == "FORM_J",

            // Form I/J pad printing: two copies per page, pre-printed pads and
            // their positional offsets.
            TwoCopiesPerPage =
                s.GetValueOrDefault("print.form_ij.two_up") == "1"
                && doc.DocTypeCode is "FORM_I_DR" or "FORM_I_CR" or "FORM_J",
            PrePrinted =
                s.GetValueOrDefault("print.form_ij.preprinted") == "1"
                && doc.DocTypeCode is "FORM_I_DR" or "FORM_I_CR" or "FORM_J",
            PrePrintOffsetX = DocumentPdf.MmToPoints(OffsetMm(s, "print.form_ij.offset_x")),
            PrePrintOffsetY = DocumentPdf.MmToPoints(OffsetMm(s, "print.form_ij.offset_y")),

            // The packing-list layout — a settings toggle, and only a sale bill
            // has a packing list.
            PackingList =
                s.GetValueOrDefault("bill.template.packing_list") == "1"
                && doc.DocTypeCode is "SALE_BILL" or "SALE_BILL_GST" or "SALE_MULTITAX",
            IsReceiptPayment = doc.DocTypeCode is "RECEIPT" or "PAYMENT",
            IsTwoSidedVoucher = doc.DocTypeCode is "CASH_BOOK" or "JOURNAL_BOOK",
            IsAccountingBill = doc.DocTypeCode is "SALE_VOUCHER" or "PURCHASE_VOUCHER",
            IsOpeningStock = doc.DocTypeCode == "OPENING_STOCK",
            IsMultitaxBill = doc.DocTypeCode is "SALE_MULTITAX" or "PURCHASE_MULTITAX"
                || (doc.DocTypeCode == "SALE_BILL" && billTemplate == "MULTITAX"),
            IsGstSaleBill = isGst
                || (doc.DocTypeCode == "SALE_BILL" && billTemplate == "GST"),

            // With the swap on, a GST bill takes the mandi header-footer and
            // any other bill the GST one.
            UseGstHeaderFooter = swapHeaderFooter && !isGst,
            UseMandiHeaderFooter = swapHeaderFooter && isGst,

            // Optional bill columns the seller has toggled on.
            ShowDescriptionCol = s.GetValueOrDefault("opt.bill.col.description") == "1",
            ShowUnitCol = s.GetValueOrDefault("opt.bill.col.unit") == "1",
            ShowPackCol = s.GetValueOrDefault("opt.bill.col.pack") == "1",
            ShowRateIncTaxCol = s.GetValueOrDefault("opt.bill.col.rate_inc_tax") == "1",
            ShowDiscCol = s.GetValueOrDefault("opt.bill.col.disc") == "1",

            IsPurchaseDoc = doc.DocTypeCode is "PURCHASE_BILL" or "PURCHASE_MEMO"
                or "PURCHASE_MULTITAX" or "PURCHASE_BILL_GST" or "PURCHASE_VOUCHER"
                or "RECEIVE_TRANSFER" or "DEBIT_NOTE",
            IsMemo = doc.DocTypeCode is "SALE_MEMO" or "PURCHASE_MEMO",
            IsTransferChallan = doc.DocTypeCode is "TRANSFER_CHALLAN" or "RECEIVE_TRANSFER",
            IsDeliveryChallan = doc.DocTypeCode == "DELIVERY_CHALLAN",
            IsNote = doc.DocTypeCode is "CREDIT_NOTE" or "DEBIT_NOTE",
            LinkedDocNo = doc.LinkedDocNo ?? "",
            SubType = doc.SubType ?? "",
            IsInwardOutward = doc.DocTypeCode is "INWARD" or "OUTWARD",
            VehicleNo = doc.VehicleNo ?? "",
            GrNo = doc.GrNo ?? "",
            GrDate = doc.GrDate?.ToString("dd-MM-yyyy") ?? "",
            AgentName = doc.AgentName ?? "",
            PoNo = doc.PoNo ?? "",
            // e-Way Bill / IRN print only when the firm has the feature on — the
            // number is stored either way, so switching it on shows existing docs.
            EwayBillNo = s.GetValueOrDefault("opt.eway_bill") == "1" ? doc.EwayBillNo ?? "" : "",
            Irn = s.GetValueOrDefault("opt.einvoice") == "1" ? doc.Irn ?? "" : "",
            PrintDate = now.ToString("d-MMM-yy"),
            PrintTime = doc.DocTime ?? now.ToString("hh:mmtt"),
            PlaceOfSupply = doc.Party?.City ?? "",
            DeliveryAddress = doc.DeliverAt ?? "",

            // ---- Party ----------------------------------------------------
            PartyName = doc.Party?.Name ?? "",
            PartyAddress = doc.Party?.Address ?? "",
            PartyCity = doc.Party?.City ?? "",
            PartyState = doc.Party?.State ?? "",
            PartyStateCode = doc.Party?.StateCode ?? "",
            PartyGstin = doc.Party?.Gstin,
            PanNo = doc.Party?.Pan ?? "",
            MandiCode = doc.Party?.MandiCode ?? "",

            // ---- Quantity totals ---------------------------------------------
            TotalBags = doc.TotalBags.ToString("0.###"),
            TotalExtra = doc.Lines.Sum(l => l.ExtraQty).ToString("0.###"),
            TotalQty = doc.TotalQty.ToString("0.###"),

            // ---- Totals block ------------------------------------------------
            GoodsTotal = doc.GoodsTotal.ToString("0.00"),
            ChargesTotal = doc.ChargesTotal.ToString("0.00"),
            Commission = doc.CommissionAmount != 0 ? doc.CommissionAmount.ToString("0.00") : "",
            // Goods + Charges + Commission.
            GoodsExpCommTotal = (doc.GoodsTotal + doc.ChargesTotal + doc.CommissionAmount).ToString("0.00"),
            TaxTotal = doc.TaxTotal.ToString("0.00"),
            RoundOff = doc.RoundOff != 0 ? doc.RoundOff.ToString("0.00") : "",
            // The invoice total before round-off.
            InvoiceExact = (doc.GrandTotal - doc.RoundOff).ToString("0.00"),
            GrandTotal = doc.GrandTotal.ToString("0.00"),
            // Goods + Charges + Tax, before round-off.
            SubTotal = (doc.GoodsTotal + doc.ChargesTotal + doc.TaxTotal).ToString("0.00"),
            AvgWithoutExp = qty != 0 ? (doc.GoodsTotal / qty).ToString("0.00") : "",
            AvgWithExp = qty != 0 ? (doc.GrandTotal / qty).ToString("0.00") : "",
            ShowAvgRate = s.GetValueOrDefault("opt.print_avg_rate") == "1",
            ShowCouponDetail = s.GetValueOrDefault("opt.coupon_number") == "1",
            ShowFormIDetail = s.GetValueOrDefault("bill.template.form_i_detail") == "1",
            AmountInWords = doc.GrandTotal > 0 ? BrineZo.Domain.Engines.AmountInWords.ToRupees(doc.GrandTotal) : "",
        };
        // The GST bill prints its amount in words in the totals' left tail.
        model.TotalsTailLeftLabel = "Amount Chargeable (in words)";
        model.TotalsTailLeftValue = model.AmountInWords;

        // ---- Lines ------------------------------------------------------------
        model.Lines.AddRange(doc.Lines.OrderBy(l => l.LineNo).Select(l => new DocumentPrintModel.LineRow
        {
            Item = l.Item.Name,
            Description = l.Description ?? "",
            Buyer = l.BuyerParty?.Name ?? "",
            GatePassNo = l.GatePassNo ?? "",
            CouponNo = l.CouponNo ?? "",
            CommissionAgent = l.CommissionAgent ?? "",
            FormINo = l.FormINo ?? "",
            Hsn = l.HsnCode ?? l.Item.HsnCode ?? "",
            Bags = l.Bags != 0 ? l.Bags.ToString("0.###") : "",
            Pack = l.PackQty != 0 ? l.PackQty.ToString("0.###") : "",
            Extra = l.ExtraQty != 0 ? l.ExtraQty.ToString("0.###") : "",
            Qty = l.Qty.ToString("0.###"),
            Unit = l.Item.Unit.Name,
            Rate = l.Rate != 0 ? l.Rate.ToString("0.00") : "",
            Gst = LineGstPct(l, docGstPct) is var gst && gst > 0 ? gst.ToString("0.##") : "",
            RateIncTax = l.Rate != 0 ? (l.Rate * (1m + LineGstPct(l, docGstPct) / 100m)).ToString("0.00") : "",
            DiscPct = l.DiscountPct != 0 ? l.DiscountPct.ToString("0.##") : "",
            Amount = l.Amount.ToString("0.00"),
            IsOutput = l.IsOutput,
            CgstRate = l.CgstRate != 0 ? l.CgstRate.ToString("0.##") : "",
            CgstAmt = l.CgstAmount != 0 ? l.CgstAmount.ToString("0.00") : "",
            SgstRate = l.SgstRate != 0 ? l.SgstRate.ToString("0.##") : "",
            SgstAmt = l.SgstAmount != 0 ? l.SgstAmount.ToString("0.00") : "",
            IgstRate = l.IgstRate != 0 ? l.IgstRate.ToString("0.##") : "",
            IgstAmt = l.IgstAmount != 0 ? l.IgstAmount.ToString("0.00") : "",
            LineTotal = (l.Amount + l.CgstAmount + l.SgstAmount + l.IgstAmount).ToString("0.00"),
            StackNo = l.StackNo ?? "",
            BatchNo = l.BatchNo ?? "",
            ExpiryDate = l.ExpiryDate?.ToString("dd-MM-yyyy") ?? "",
            Remark = l.Remark ?? "",
            LossGain = l.LossGain != 0 ? l.LossGain.ToString("0.###") : "",
            Moisture = l.Moisture != 0 ? l.Moisture.ToString("0.##") : "",
        }));

        // ---- A multitax sale bill spreads the document-level GST across its
        // item rows.
        if (model.IsMultitaxBill && doc.DocTypeCode == "SALE_BILL")
            SpreadDocTaxOverLines(doc, model);

        // ---- Party detail: bill-to / ship-to, when saved.
        var pd = doc.PartyDetail;
        // Everything in this block applies only when a party-detail record was saved. Without one,
        // the party master's own fields stay in the model.
        if (pd is not null)
        {
            if (!string.IsNullOrWhiteSpace(pd.BillToName))
            {
                model.BillTo = new DocumentPrintModel.PartyBlock
                {
                    Name = pd.BillToName,
                    AddressType = pd.BillToAddressType,
                    MailingName = pd.BillToMailingName,
                    Address = pd.BillToAddress,
                    State = pd.BillToState,
                    StateCode = pd.BillToStateCode,
                    Country = pd.BillToCountry,
                    Pincode = pd.BillToPincode,
                    GstRegType = pd.BillToGstRegType,
                    Gstin = pd.BillToGstin,
                };
            }
            // Ship-To prints only when the billto_shipto option is on, while Bill-To prints
            // whenever a name was saved.
            if (s.GetValueOrDefault("opt.billto_shipto") == "1" && !string.IsNullOrWhiteSpace(pd.ShipToName))
            {
                model.ShipTo = new DocumentPrintModel.PartyBlock
                {
                    Name = pd.ShipToName,
                    AddressType = pd.ShipToAddressType,
                    MailingName = pd.ShipToMailingName,
                    Address = pd.ShipToAddress,
                    State = pd.ShipToState,
                    StateCode = pd.ShipToStateCode,
                    Country = pd.ShipToCountry,
                    Pincode = pd.ShipToPincode,
                    GstRegType = pd.ShipToGstRegType,
                    Gstin = pd.ShipToGstin,
                };
            }
            // The saved party-detail place of supply.
            model.PartyDetailPlaceOfSupply = pd.PlaceOfSupply;

            // A sale booked to a cash or bank account prints the saved Bill-To
            // name as the party.
            var cashOrBankSale = doc.Party?.Account is { } acct
                && (acct.Kind is "CASH" or "BANK"
                    || (acct.AccountGroup?.Name ?? "")
                        .StartsWith("Cash & Bank", StringComparison.OrdinalIgnoreCase));
            // The cash or bank ledger's own name is not a customer name, so the saved Bill-To name
            // is printed in its place when there is one.
            if (cashOrBankSale && !string.IsNullOrWhiteSpace(pd.BillToName))
                model.PartyName = pd.BillToName;

            // A saved Bill-To address replaces the party's own address, state,
            // GSTIN and (when given) place of supply.
            if (!string.IsNullOrWhiteSpace(pd.BillToAddress))
            {
                // State and GSTIN are replaced along with the address, even when the saved values
                // are blank. The state code and place of supply are replaced only when given.
                model.PartyAddress = pd.BillToAddress;
                model.PartyState = pd.BillToState;
                if (!string.IsNullOrWhiteSpace(pd.BillToStateCode))
                    model.PartyStateCode = pd.BillToStateCode;
                model.PartyGstin = pd.BillToGstin;
                if (!string.IsNullOrWhiteSpace(pd.PlaceOfSupply))
                    model.PlaceOfSupply = pd.PlaceOfSupply!;
            }
        }

        // Calculation detail rows, built from the saved line and document-tax
        // rows on demand.
        if (doc.PrintCalcDetail || s.GetValueOrDefault("bill.template.calc_detail") == "1")
            model.CalcDetail.AddRange(CalcDetailBuilder.FromDocument(doc).Select(r => new DocumentPrintModel.CalcRow
            {
                Particulars = r.Particulars,
                Working = r.Working,
                Amount = r.Amount,
                IsBanner = r.IsBanner,
                IsBold = r.IsBold,
            }));

        // ---- Charges / Taxes breakup ------------------------------
        // A charge on a rate shows the rate after its name ("INSURANCE @2"); a
        // flat or retained-figure charge prints bare.
        model.Charges.AddRange(doc.Charges.OrderBy(c => c.LineNo).Select(c => new DocumentPrintModel.AmountRow
        {
            Label = c.ChargeType.Name
                + (c.Rate != 0 && c.CalcBasis != BrineZo.Domain.ChargeCalcBasis.Fixed
                    ? $" @{c.Rate:0.##}" : ""),
            Amount = c.Amount.ToString("0.00"),
            CgstRate = c.CgstRate != 0 ? c.CgstRate.ToString("0.##") : "",
            CgstAmt = c.CgstAmount != 0 ? c.CgstAmount.ToString("0.00") : "",
            SgstRate = c.SgstRate != 0 ? c.SgstRate.ToString("0.##") : "",
            SgstAmt = c.SgstAmount != 0 ? c.SgstAmount.ToString("0.00") : "",
            IgstRate = c.IgstRate != 0 ? c.IgstRate.ToString("0.##") : "",
            IgstAmt = c.IgstAmount != 0 ? c.IgstAmount.ToString("0.00") : "",
            Total = (c.Amount + c.CgstAmount + c.SgstAmount + c.IgstAmount).ToString("0.00"),
        }));

        // One row per non-zero saved tax; TDS / TCS rows also name their section.
        model.Taxes.AddRange(doc.Taxes
            .Where(t => t.Amount != 0)
            .Select(t => new DocumentPrintModel.AmountRow
            {
                Label = t.TaxType is TaxType.Tds or TaxType.Tcs
                    ? $"{t.TaxType.ToString().ToUpperInvariant()} {t.Section} @{t.Rate:0.##}%"
                    : $"{t.TaxType.ToString().ToUpperInvariant()} @{t.Rate:0.##}%",
                Amount = t.Amount.ToString("0.00"),
            }));

        // ---- Voucher debit/credit rows (Payment / Receipt / etc.) ---
        model.JournalRows.AddRange(doc.JournalLines.OrderBy(j => j.LineNo)
            .Where(j => doc.DocTypeCode != "CASH_BOOK"
                || j.AccountId != doc.CashAccountId)
            .Select(j => new DocumentPrintModel.JournalRow
            {
                Account = j.Account.Name,
                Debit = j.Debit != 0 ? j.Debit.ToString("0.00") : "",
                Credit = j.Credit != 0 ? j.Credit.ToString("0.00") : "",
                Remark = j.Remark ?? "",
            }));

        // A Sale Voucher / Purchase Voucher is an accounting bill: its Dr/Cr
        // breakup is the posted ledger entry, not the journal line set, so
        // print from the entries.
        if (doc.DocTypeCode is "SALE_VOUCHER" or "PURCHASE_VOUCHER")
        {
            // The journal rows were added just above; they are cleared here so that vouchers print
            // only the posted ledger entries.
            model.JournalRows.Clear();
            model.JournalRows.AddRange(doc.LedgerEntries.OrderBy(e => e.EntryNo)
                .Select(e => new DocumentPrintModel.JournalRow
                {
                    Account = e.Account.Name,
                    Debit = e.Debit != 0 ? e.Debit.ToString("0.00") : "",
                    Credit = e.Credit != 0 ? e.Credit.ToString("0.00") : "",
                    Remark = "",
                }));
        }

        // Cash Book's Opening/Closing — from the cash account's own running
        // balance (every journal line posted before this voucher's date).
        if (doc.DocTypeCode == "CASH_BOOK" && doc.CashAccountId is { } cashId)
        {
            // The opening is the balance up to this voucher's date; the closing adds the cash
            // account's own debit minus credit on this voucher.
            var before = await AppServices.Masters
                .GetAccountBalanceBeforeAsync(cashId, doc.DocDate);
            // Debit increases cash. For example, opening 500.00 plus lines of Dr 200 and Cr 50
            // gives a closing of 650.00.
            var dayNet = doc.JournalLines.Where(j => j.AccountId == cashId)
                .Sum(j => j.Debit - j.Credit);
            model.CashOpening = before.ToString("0.00");
            model.CashClosing = (before + dayNet).ToString("0.00");
        }

        // The freight detail block, from the document's bilty, when the option
        // is on and the bilty has any freight figure.
        if (s.GetValueOrDefault("opt.print_freight_detail") == "1"
            && doc.DocTypeCode is "SALE_BILL" or "TRANSFER_CHALLAN")
        {
            var bilty = await AppServices.Documents.GetBiltyAsync(doc.Id);
            // A bilty with all three freight fields blank prints no freight block, so
            // ShowFreightDetail stays false.
            if (bilty is not null && (!string.IsNullOrWhiteSpace(bilty.TotalFreight)
                || !string.IsNullOrWhiteSpace(bilty.AdvancePaid)
                || !string.IsNullOrWhiteSpace(bilty.NetBalanceFreight)))
            {
                model.FreightTotal = bilty.TotalFreight;
                model.FreightAdvance = bilty.AdvancePaid;
                model.FreightNetBalance = bilty.NetBalanceFreight;
                model.ShowFreightDetail = true;
            }
        }

        return model;
    }

    // --------------------------------------------------------------- Report

    /// <summary>Report — saves the PDF and, unless told otherwise, opens it.</summary>
    public static async Task<string> ExportReportAsync(ReportResult report, bool open = true)
    {
        var model = await BuildReportModelAsync(report);
        // Characters not allowed in file names become dashes. For example, "Sales 01/04" becomes
        // "Sales 01-04".
        var safe = string.Join("-", report.Title.Split(Path.GetInvalidFileNameChars()));
        // The time stamp, down to the second, keeps repeated exports of the same report from
        // overwriting each other.
        var path = OutputPath($"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        ReportPdf.Generate(model, path);
        if (open) Open(path);
        return path;
    }

    /// <summary>
    /// The report's "Report Font and Size" face (<c>report.font.family</c>),
    /// "Segoe UI" when none is set.
    /// </summary>
    public static string ReportFont(IReadOnlyDictionary<string, string> settings)
    {
        // A blank or whitespace-only setting counts as unset, and the default face is used.
        return settings.TryGetValue("report.font.family", out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Trim()
            : "Segoe UI";
    }

    /// <summary>
    /// The report's "Report Font and Size" <see cref="ReportPdfModel.FontScale"/>
    /// (<c>report.font.scale</c>) — one multiplier for every report-text surface.
    /// </summary>
    public static double ReportScale(IReadOnlyDictionary<string, string> settings)
    {
        return ReportPdfModel.ScaleFromPercent(settings.GetValueOrDefault("report.font.scale"));
    }

    /// <summary>Reads the "Report Font and Size" style the owner set.</summary>
    public static string ReportStyle(IReadOnlyDictionary<string, string> settings)
    {
        // A blank setting means "Regular"; the PDF model reads bold and italic from this text.
        return settings.TryGetValue("report.font.style", out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Trim()
            : "Regular";
    }

    // --------------------------------------------------------------- Excel

    /// <summary>
    /// Report exported as Excel. Saves the sheet and, unless told otherwise, opens it.
    /// Built with ClosedXML (in-process, offline) — letterhead, column header row, the
    /// same banner / bold row groups as the report window and the PDF, and proper
    /// Excel cell-border lines (thin lines around each header and each column's
    /// rows, heavy lines around bold rows and the total) — with numbers as real
    /// numeric cells so the user's own Excel formulas work on them.
    /// </summary>
    public static async Task<string> ExportReportExcelAsync(ReportResult report, bool open = true)
    {
        var s = await AppServices.Masters.GetSettingsAsync();
        var city = s.GetValueOrDefault("company.city", "");
        var pin = s.GetValueOrDefault("company.pincode", "");
        // The pincode is joined to the city with a dash. For example, "Surat-395003", or just the
        // part that is present.
        var cityLine = string.IsNullOrWhiteSpace(pin) ? city : string.IsNullOrWhiteSpace(city) ? pin : city + "-" + pin;
        var cityFull = string.Join(", ", new[] { cityLine, s.GetValueOrDefault("company.district", ""),
            s.GetValueOrDefault("company.state", "") }.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Columns hidden from print are left out of the sheet as well, so the Excel layout matches
        // the PDF.
        var cols = report.Columns.Where(c => !c.PrintHidden).ToList();
        // At least one column is used, so the merged title rows still form a valid range when the
        // report has no printable columns.
        var nCols = Math.Max(1, cols.Count);
        var headerFill = XLColor.FromHtml("#1F4E79");
        var headerBg = XLColor.FromHtml("#DCE6F1");

        // The report's "Report Font and Size" — one shared font (family + scale) for
        // the exported sheet, the same report.font.* the screen and the PDF apply.
        var scale = ReportScale(s);
        // Every size in the sheet goes through the scale. For example, a 16 pt company name at a
        // scale of 1.25 becomes 20 pt.
        double FontPt(double points) => points * scale;

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Report");
        var reportFont = ReportFont(s);
        wb.Style.Font.FontName = reportFont;
        // Set at workbook level before any cell is written, so cells without their own size
        // inherit the report font.
        wb.Style.Font.FontSize = FontPt(11);  // every cell defaults to the report font & size
        int row = 1;
        // Each letterhead line is written to column 1 and merged across all columns, so the
        // centred text spans the full table width.
        void Release(int r, string text, int size, bool bold, XLColor? color = null, bool italic = false)
        {
            var c = ws.Cell(r, 1); c.Value = text;
            ws.Range(r, 1, r, nCols).Merge();
            c.Style.Font.FontSize = FontPt(size); c.Style.Font.Bold = bold; c.Style.Font.Italic = italic;
            if (color is not null) c.Style.Font.FontColor = color;
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
        Release(row++, s.GetValueOrDefault("company.name", ""), 16, true);
        if (!string.IsNullOrWhiteSpace(s.GetValueOrDefault("company.address", ""))) Release(row++, s.GetValueOrDefault("company.address", ""), 10, false);
        if (!string.IsNullOrWhiteSpace(cityFull)) Release(row++, cityFull, 10, false);
        var gstin = s.GetValueOrDefault("company.gstin", "");
        if (!string.IsNullOrWhiteSpace(gstin)) Release(row++, "GSTIN : " + gstin, 9, false);
        // Leaves a blank row between the company letterhead and the report title.
        row++;
        Release(row++, report.Title, 13, true);
        if (!string.IsNullOrWhiteSpace(report.SubTitle)) Release(row++, report.SubTitle, 10, false, headerFill);
        // Right-hand header line: the date-span / count line.
        if (!string.IsNullOrWhiteSpace(report.HeaderRight))
            Release(row++, report.HeaderRight!, 9, false);
        // Leaves a blank row before the column header, which is also the row that freezes.
        row++;

        // Column header row
        int headerRow = row;
        for (int i = 0; i < cols.Count; i++)
        {
            var c = ws.Cell(row, i + 1);
            c.Value = cols[i].Header;
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = headerBg;
            c.Style.Alignment.Horizontal = (cols[i].IsAmount || cols[i].IsQty) ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            // Wrapped headers keep long header text inside the column width set further down.
            c.Style.Alignment.WrapText = true;   // a help-text header can be a long phrase
        }
        row++;

        var boldRows = new List<int>();
        foreach (var r in report.Rows)
        {
            // A banner row replaces the whole row with one merged, bold label; its column values
            // are not written.
            if (r.TryGetValue("__banner", out var banner))
            {
                var c = ws.Cell(row, 1); c.Value = banner;
                ws.Range(row, 1, row, nCols).Merge();
                c.Style.Font.Bold = true;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                row++;
            }
            else
            {
                var rowBold = r.ContainsKey("__bold");
                // "__bold" makes the text bold and also adds the heavy rule lines; "__boldtext"
                // makes only the text bold, with no rules.
                var rowText = rowBold || r.ContainsKey("__boldtext");
                // Per-cell emphasis ("__boldcols"): the listed columns print bold.
                var boldCols = r.TryGetValue("__boldcols", out var bc) ? bc.Split(',') : Array.Empty<string>();
                for (int i = 0; i < cols.Count; i++)
                {
                    var col = cols[i];
                    var txt = r.GetValueOrDefault(col.Key, "") ?? "";
                    var cell = ws.Cell(row, i + 1);
                    // Only amount and quantity columns whose text parses as a number become
                    // numeric cells. Anything else, including blanks, stays as text.
                    if ((col.IsAmount || col.IsQty) && TryNum(txt, out var d))
                    {
                        cell.Value = d;                                     // a real number, not text
                        // Quantities keep up to three decimals and amounts always show two,
                        // matching the formats used in the PDF.
                        cell.Style.NumberFormat.Format = col.IsQty ? "#,##0.###" : "#,##0.00";
                    }
                    else cell.Value = txt;
                    cell.Style.Alignment.Horizontal = (col.IsAmount || col.IsQty) ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
                    if (rowText || Array.IndexOf(boldCols, col.Key) >= 0) cell.Style.Font.Bold = true;
                }
                if (rowBold) boldRows.Add(row);
                row++;
            }
        }
        // The totals row is written only when the report has totals. It is always bold and gets
        // the heavy rules.
        if (report.Totals.Count > 0)
        {
            for (int i = 0; i < cols.Count; i++)
            {
                var col = cols[i];
                var txt = report.Totals.GetValueOrDefault(col.Key, "") ?? "";
                var cell = ws.Cell(row, i + 1);
                if ((col.IsAmount || col.IsQty) && TryNum(txt, out var d))
                {
                    cell.Value = d;
                    cell.Style.NumberFormat.Format = col.IsQty ? "#,##0.###" : "#,##0.00";
                }
                else cell.Value = txt;
                cell.Style.Font.Bold = true;
                cell.Style.Alignment.Horizontal = (col.IsAmount || col.IsQty) ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }
            boldRows.Add(row);
            row++;
        }
        // When there are no rows and no totals, this equals headerRow minus one, which the border
        // check below relies on.
        int lastRow = row - 1;

        // Excel cell-border lines around each header and each column's rows — the
        // column's cell border, not just its cell fill, so the output reads as a
        // real grid of columns & cell separations, not stray highlighted cells.
        // If no rows/total below the header, there is nothing to border yet — skip, or
        // the range below would be inverted (firstRow > lastRow) and crash ClosedXML.
        if (lastRow >= headerRow)
        {
            var grid = ws.Range(headerRow, 1, lastRow, nCols);
            grid.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;  // each column + the header row
            grid.Style.Border.InsideBorder = XLBorderStyleValues.Thin;   // cell separations
            grid.Style.Border.OutsideBorderColor = XLColor.FromHtml("#808080");
            grid.Style.Border.InsideBorderColor = XLColor.FromHtml("#BFBFBF");
        }
        // Heavy lines above & below each group header / total — like a ledger's totals rule.
        foreach (var br in boldRows)
        {
            // The heavy rules are drawn after the grid so they overwrite its thin top and bottom
            // lines on these rows.
            var line = ws.Range(br, 1, br, nCols);
            line.Style.Border.TopBorder = XLBorderStyleValues.Medium;
            line.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            line.Style.Border.TopBorderColor = XLColor.FromHtml("#595959");
            line.Style.Border.BottomBorderColor = XLColor.FromHtml("#595959");
        }

        if (report.FooterLines.Count > 0)
        {
            // Leaves a blank row between the table and the footer lines.
            row++;
            foreach (var (label, value) in report.FooterLines)
            {
                ws.Cell(row, 1).Value = label; ws.Cell(row, 1).Style.Font.Bold = true;
                // Each footer line puts its label in the first column and its value in the last
                // column, right-aligned; with one column both go into the same cell.
                var valueCell = ws.Cell(row, Math.Max(1, nCols)); valueCell.Value = value; valueCell.Style.Font.Bold = true;
                valueCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;
            }
        }

        for (int i = 0; i < cols.Count; i++)
        {
            // The saved width (or 1 when none is set) times 11, kept at no more than 60. The floor
            // is the header length plus 2, and at least 9. For example, a width of 0.5 with the
            // header "Amount" gives max(5.5, 9) = 9.
            var width = Math.Clamp((cols[i].Width <= 0 ? 1.0 : cols[i].Width) * 11, Math.Min(60, Math.Max(9, cols[i].Header.Length + 2)), 60);
            ws.Column(i + 1).Width = width;
        }
        // Everything down to and including the column header row stays visible while the user
        // scrolls.
        ws.SheetView.FreezeRows(headerRow);

        var safe = string.Join("-", report.Title.Split(Path.GetInvalidFileNameChars()));
        var path = OutputPath($"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");
        wb.SaveAs(path);
        if (open) Open(path);
        return path;
    }

    /// <summary>Parse a display amount ("12,345.50") back to a number; false when it isn't one.</summary>
    internal static bool TryNum(string? t, out double d) =>
        double.TryParse((t ?? "").Replace(",", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d);

    /// <summary>
    /// Assemble a <see cref="ReportPdfModel"/> — the PDF render's input: company
    /// header lines, title block, footer lines, the printable columns with their
    /// saved width / cell font size / padding, rows, totals, no-fit keys and the
    /// report font. Columns are fitted to their content unless
    /// <c>opt.fit_column_text</c> is "0".
    /// </summary>
    public static async Task<ReportPdfModel> BuildReportModelAsync(ReportResult report)
    {
        var s = await AppServices.Masters.GetSettingsAsync();
        var city = s.GetValueOrDefault("company.city", "");
        var pin = s.GetValueOrDefault("company.pincode", "");
        var cityLine = string.IsNullOrWhiteSpace(pin) ? city : string.IsNullOrWhiteSpace(city) ? pin : $"{city}-{pin}";
        var cityFull = string.Join(", ", new[] { cityLine, s.GetValueOrDefault("company.district", ""),
            s.GetValueOrDefault("company.state", "") }.Where(p => !string.IsNullOrWhiteSpace(p)));

        var model = new ReportPdfModel
        {
            CompanyName = s.GetValueOrDefault("company.name", ""),
            CompanyAddress = s.GetValueOrDefault("company.address", ""),
            CompanyCityLine = cityFull,
            Title = report.Title,
            SubTitle = report.SubTitle,
            TitleOnLeft = report.TitleAlignLeft,
            TitleAlignCenter = report.TitleAlignCenter,
            HeaderRight = report.HeaderRight,
            HeaderCenter = report.HeaderCenter,
            Landscape = report.Landscape,
            FooterLines = report.FooterLines,
            // The printable columns with their saved width, cell font size and
            // left padding.
            Columns = report.Columns.Where(c => !c.PrintHidden)
                .Select(c => (c.Key, c.Header, c.IsAmount || c.IsQty, c.Width, c.CellFontSize, c.PadLeft, 0d)).ToList(),
            Rows = report.Rows,
            Totals = report.Totals,
            NoFitKeys = report.Columns.Where(c => c.NoFit).Select(c => c.Key)
                .ToHashSet(StringComparer.Ordinal),
            StatutoryForm = report.StatutoryForm,
            CompanyLicense = s.GetValueOrDefault("company.market_license", ""),
            CompanyCity = city,
            ReceiptDetailLines = report.ReceiptDetailLines,
        };
        // The font settings are applied after the model is built, because FitColumns below
        // measures text with them.
        model.FontFamily = ReportFont(s);
        model.FontScale = ReportScale(s);
        model.FontBold = ReportPdfModel.BoldFromStyle(ReportStyle(s));
        model.FontItalic = ReportPdfModel.ItalicFromStyle(ReportStyle(s));

        // Fit each column to its own content unless the option is switched off ("0").
        if (s.GetValueOrDefault("opt.fit_column_text") != "0")
            FitColumns(model);

        return model;
    }

    /// <summary>Fit every printed column to its content through
    /// <see cref="ReportColumnFit"/>, glyph-measured in the report's font.</summary>
    public static void FitColumns(ReportPdfModel model)
    {
        ReportColumnFit.Apply(model, (text, points, bold) =>
            ReportTextMeasure.Width(text, model.EffectiveFont, points, bold || model.FontBold, model.FontItalic));
    }

    /// <summary>
    /// GST from the document-level taxes, spread across the item rows by
    /// amount, with the last row taking the remainder so the columns sum back
    /// to the invoice figure exactly.
    /// </summary>
    private static void SpreadDocTaxOverLines(BrineZo.Domain.Entities.Document doc,
        DocumentPrintModel model)
    {
        var rows = model.Lines;
        if (rows.Count == 0) return;
        var amounts = doc.Lines.OrderBy(l => l.LineNo).Select(l => l.Amount).ToList();
        // The shares are indexed by position against the printed rows, so both lists must be in
        // the same LineNo order and have the same length; otherwise no tax is spread at all.
        if (amounts.Count != rows.Count) return;
        var total = amounts.Sum();
        // A zero goods total would divide by zero when working out shares, so the rows keep the
        // per-line tax figures they already have.
        if (total == 0) return;

        void Set(BrineZo.Domain.TaxType type, decimal rate,
            Action<DocumentPrintModel.LineRow, string, string> set)
        {
            var tax = doc.Taxes.Where(t => t.TaxType == type).Sum(t => t.Amount);
            // A tax type with no amount is skipped, so its columns keep the per-line values
            // already set on the rows.
            if (tax == 0) return;
            var distributed = 0m;
            for (var i = 0; i < rows.Count; i++)
            {
                // Every row but the last takes its amount-weighted share rounded to paise, and the
                // last takes whatever is left. For example, a tax of 10.00 over amounts 1, 1 and 1
                // gives 3.33, 3.33 and then 3.34, so the column adds back to exactly 10.00.
                var share = i == rows.Count - 1 ? tax - distributed
                    : Math.Round(tax * amounts[i] / total, 2);
                distributed += share;
                set(rows[i], rate != 0 ? rate.ToString("0.##") : "", share.ToString("0.00"));
            }
        }

        // Only the first saved rate of each type is printed; amounts, by contrast, are summed over
        // every row of that type.
        decimal FirstRate(BrineZo.Domain.TaxType type) => doc.Taxes
            .Where(t => t.TaxType == type).Select(t => t.Rate).FirstOrDefault();
        Set(BrineZo.Domain.TaxType.Cgst, FirstRate(BrineZo.Domain.TaxType.Cgst), (r, rate, amt) => { r.CgstRate = rate; r.CgstAmt = amt; });
        Set(BrineZo.Domain.TaxType.Sgst, FirstRate(BrineZo.Domain.TaxType.Sgst), (r, rate, amt) => { r.SgstRate = rate; r.SgstAmt = amt; });
        Set(BrineZo.Domain.TaxType.Igst, FirstRate(BrineZo.Domain.TaxType.Igst), (r, rate, amt) => { r.IgstRate = rate; r.IgstAmt = amt; });

        // Keep each item's printed line total equal to its own taxed amount
        // after the distribution.
        static decimal ParseOrZero(string s) => decimal.TryParse(s, out var v) ? v : 0m;
        // The line totals set while building the rows used each line's own tax fields. After the
        // spread, they are recomputed from the amounts just written so that each row stays
        // consistent with its tax columns.
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].LineTotal = (amounts[i] + ParseOrZero(rows[i].CgstAmt) + ParseOrZero(rows[i].SgstAmt)
                + ParseOrZero(rows[i].IgstAmt)).ToString("0.00");
        }
    }

    /// <summary>One line's GST %: its own saved rate where that tax was
    /// charged on it, else the bill's document-level GST percent.</summary>
    private static decimal LineGstPct(DocumentLine l, decimal docGstPct)
    {
        // IGST and CGST+SGST are treated as mutually exclusive: any IGST rate wins, otherwise the
        // two halves are added. For example, 9 + 9 gives 18.
        var own = l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate;
        // A line with no rate of its own falls back to the bill-level percent, which may itself be
        // zero.
        return own > 0 ? own : docGstPct;
    }
}
