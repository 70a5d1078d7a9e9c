/*
 * Saves the document being edited and runs the follow-up actions on a saved bill: bilty (GR)
 * entry, e-Way Bill and e-Invoice JSON export, PDF printing, WhatsApp sending and deletion.
 * SaveCoreAsync first runs checks that either block the save or ask whether to continue: milling
 * amounts, repeated supplier bill numbers, batch stock and expiry, and coupon numbers. It then
 * turns the form's lines and charges into a DocumentInput, saves or updates it, and reloads the
 * stored Document. That reloaded document becomes main.LastSavedDoc, which the WhatsApp command
 * sends, and it goes either to the PDF exporter or to the print options dialog, whose callbacks
 * run the bilty and export methods. IsBusy guards save and delete against reentry, and save,
 * delete, bilty and exports report failures in a message box.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Data;
using BrineZo.Reports;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel : ObservableObject
{
    /// <summary>Open the Bilty (GR) form for a saved Sale Bill / Stock Transfer-Out.
    /// Prefills from the saved bilty if there is one, else from the bill; the seller block and
    /// the bill's own figures are always re-filled from the bill.</summary>
    /// <summary>A party's address, city and state on one line, blanks left out.</summary>
    private static string AddressOf(Party? party) => party is null ? "" :
        string.Join(", ", new[] { party.Address, party.City, party.State }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// The model is built in three steps: fill it from the bill, replace it with the saved bilty if
    /// one exists, then re-apply the seller, buyer and bill figures so they track the current
    /// settings and bill.
    /// </summary>
    private async Task RunBiltyAsync(Document doc)
    {
        // A failure while loading settings, the saved bilty or the parties, or while opening the
        // dialog, is shown in an error box titled Bilty.
        try
        {
            var settings = await AppServices.Masters.GetSettingsAsync();
            // Missing settings keys read as empty strings, so absent company details leave blank
            // fields rather than failing.
            string Setting(string key) => settings.GetValueOrDefault(key, "");
            // The commodity comes from the lowest-numbered line only; a bill with no lines gets a
            // blank commodity.
            var firstLine = doc.Lines.OrderBy(l => l.LineNo).FirstOrDefault();
            var sellerName = Setting("company.name");
            var sellerGstin = Setting("company.gstin");
            var sellerCity = Setting("company.city");
            // Blank parts are dropped before joining: address "A", blank city, blank district and
            // state "S" give "A, S" with no empty commas.
            var sellerAddress = string.Join(", ", new[] { Setting("company.address"), sellerCity, Setting("company.district"), Setting("company.state") }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            var toStation = doc.Party?.City ?? "";

            // Used as-is when no bilty has been saved for this document yet. GrDate falls back to
            // the bill date when no GR date is set. Zero totals print as blank: bags 12.5 gives
            // "12.5", 12 gives "12", 0 gives "", and a grand total of 1234.5 gives "1234.50".
            var model = new BiltyModel
            {
                GrNo = doc.GrNo ?? "",
                GrDate = (doc.GrDate ?? doc.DocDate).ToString("dd-MMM-yyyy"),
                GrTime = doc.DocTime ?? "",
                FromStation = sellerCity,
                ToStation = toStation,
                SellerName = sellerName,
                SellerAddress = sellerAddress,
                SellerGstin = sellerGstin,
                BuyerName = doc.Party?.Name ?? "",
                BuyerAddress = AddressOf(doc.Party),
                AgentName = doc.AgentName ?? "",
                DeliveryAt = doc.DeliverAt ?? "",
                TruckNo = doc.VehicleNo ?? "",
                Commodity = firstLine?.Item.Name ?? "",
                Bags = doc.TotalBags != 0 ? doc.TotalBags.ToString("0.###") : "",
                Quantity = doc.TotalQty != 0 ? doc.TotalQty.ToString("0.###") : "",
                BillNos = doc.DocNo,
                InvoiceValue = doc.GrandTotal != 0 ? doc.GrandTotal.ToString("0.00") : "",
                Remarks = doc.Narration ?? ""
            };

            // A saved bilty replaces the whole model, so its own GR number, date, time, truck,
            // agent, delivery place and remarks win over the bill's values.
            var saved = await AppServices.Documents.GetBiltyAsync(doc.Id);
            if (saved != null)
                model = BiltyMapper.ToModel(saved);
            // These are re-applied after the saved bilty so the seller, buyer, commodity and
            // totals follow the current settings and bill even if they changed after the bilty was
            // saved. The values are computed the same way as in the initializer above.
            model.FromStation = sellerCity;            // seller block always re-filled
            model.ToStation = toStation;
            model.SellerName = sellerName;
            model.SellerAddress = sellerAddress;
            model.SellerGstin = sellerGstin;
            model.BuyerName = doc.Party?.Name ?? "";
            model.BuyerAddress = AddressOf(doc.Party);
            model.Commodity = firstLine?.Item.Name ?? "";
            model.Bags = doc.TotalBags != 0 ? doc.TotalBags.ToString("0.###") : "";
            model.Quantity = doc.TotalQty != 0 ? doc.TotalQty.ToString("0.###") : "";
            model.BillNos = doc.DocNo;
            model.InvoiceValue = doc.GrandTotal != 0 ? doc.GrandTotal.ToString("0.00") : "";

            // Only parties flagged as transporters are offered, sorted by name, each with a
            // one-line address and a blank GSTIN or PAN when missing.
            var parties = (await AppServices.Masters.GetPartiesAsync())
                .Where(p => p.IsTransporter)
                .OrderBy(p => p.Name)
                .Select(p => new BiltyTransporter(p.Name, AddressOf(p), p.Gstin ?? "", p.Pan ?? ""))
                .ToList();

            // The dialog saves through this callback, which stores its JSON against the bill's id;
            // that stored bilty is what the next opening reads back.
            var dialog = new BiltyDialog(model, parties,
                json => AppServices.Documents.SaveBiltyAsync(doc.Id, json))
            { Owner = App.Current.MainWindow };
            // Modal: the method waits here until the dialog closes.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bilty", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Produce the NIC portal's e-Way Bill JSON for a saved bill, after the detail dialog
    /// (pre-filled from the doc) has captured the transport details.</summary>
    private async Task RunEwayExportAsync(Document doc)
    {
        // Failures from loading the company, the dialog or the export itself are reported in an
        // error box titled e-Way Bill.
        try
        {
            var from = await EwayBillExporter.LoadCompanyAsync();
            var companyPincode = await AppServices.Masters.GetSettingAsync("company.pincode");
            // The dialog is prefilled with the bill number, vehicle, whether this is a
            // transfer-out, and the company and party pincodes.
            var dialog = new EwayDetailsDialog(doc.DocNo, doc.VehicleNo, IsTransferOut, companyPincode, doc.Party?.Pincode)
            { Owner = App.Current.MainWindow };
            // Cancelling, or closing without a result, exports nothing.
            if (dialog.ShowDialog() != true || dialog.Result == null) return;

            // The file path is always shown after a successful export, and each warning is listed
            // on its own bullet line. When warnings are present, the icon switches from
            // information to warning.
            var (file, warnings) = EwayBillExporter.Export(doc, from, dialog.Result);
            var message = "e-Way Bill JSON written to:\n" + file;
            if (warnings.Count > 0)
                message += "\n\nPlease review before upload:\n • " + string.Join("\n • ", warnings);
            MessageBox.Show(message, "e-Way Bill", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Produce the NIC portal's e-Invoice JSON for a saved B2B bill. Only a party GSTIN
    /// makes a bill e-invoice eligible - checked up front so Cash/counter bills get a clear
    /// explanation.</summary>
    private async Task RunEInvoiceExportAsync(Document doc)
    {
        try
        {
            // A missing party and a blank GSTIN both count as ineligible, since the
            // null-conditional yields null for no party.
            if (string.IsNullOrWhiteSpace(doc.Party?.Gstin))
            {
                MessageBox.Show("e-Invoice applies to B2B supplies only. This document has no buyer GSTIN, so it is not e-invoice eligible.",
                    "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var seller = await EInvoiceExporter.LoadSellerAsync();
            // A GSTIN is 15 characters long, so any other length, including an empty setting, is
            // treated as missing.
            if (seller.Gstin.Length != 15)
            {
                MessageBox.Show("Company GSTIN is missing (Company Information) - required to generate an e-invoice.",
                    "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Results are reported the same way as the e-Way Bill export: the path is shown, and
            // any warnings are listed with a warning icon.
            var (file, warnings) = EInvoiceExporter.Export(doc, seller);
            var message = "e-Invoice JSON written to:\n" + file;
            if (warnings.Count > 0)
                message += "\n\nPlease review before upload:\n • " + string.Join("\n • ", warnings);
            MessageBox.Show(message, "e-Invoice", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Delete the saved document being edited.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a document that already has an id can be deleted; on a new form, or while another
        // save or delete runs, the command does nothing.
        if (documentId is not long id || IsBusy) return;
        if (MessageBox.Show($"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
                "The document and its ledger / stock effect are removed for good - this cannot be undone.",
                "Delete document", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Deleting is unrecoverable (the number becomes reusable), so it takes a second confirmation.
        if (MessageBox.Show($"Are you sure? {DocNoDisplay} will be PERMANENTLY deleted.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // IsBusy is set only after both confirmations, so cancelling a prompt leaves the form
        // usable. The finally block clears it whether the delete succeeds or fails.
        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteAsync(id);
            main.StatusText = $"{Config.Name} {DocNoDisplay} deleted.";
            // The form is left only after a successful delete; on failure it stays open with the
            // document still loaded.
            main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Both commands share SaveCoreAsync. The flag decides whether the PDF is produced straight
    /// away or the print options dialog may be offered.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync() => await SaveCoreAsync(printAfter: false);

    [RelayCommand]
    private async Task SaveAndPrintAsync() => await SaveCoreAsync(printAfter: true);

    /// <summary>Ctrl+W: send the last saved entry on WhatsApp. Needs the document saved
    /// first - a new form has nothing to send yet.</summary>
    [RelayCommand]
    private async Task WhatsAppAsync()
    {
        // LastSavedDoc is set by SaveCoreAsync after each successful save, so this sends the
        // latest document saved through main, which may not be the one on screen.
        if (main.LastSavedDoc is null)
        { MessageBox.Show("Save the entry first (Ctrl+S), then press Ctrl+W to send it on WhatsApp.", "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        await DocumentWhatsApp.SendAsync(main.LastSavedDoc);
    }

    private async Task SaveCoreAsync(bool printAfter)
    {
        // A second save request while one runs is ignored. The outer finally also clears IsBusy on
        // every early validation return below.
        if (IsBusy) return;
        IsBusy = true;
        try
        {

        if (Config.Kind == DocKind.Milling)
        {
            // For milling, any filled row with an item but an amount of zero or less blocks the
            // save outright, with no save-anyway choice.
            var naEntry = Lines.FirstOrDefault(l => !l.IsEmpty && l.SelectedItem != null && l.Amount <= 0m);
            if (naEntry != null)
            {
                MessageBox.Show($"'{naEntry.SelectedItem!.Name}' has a zero amount. Enter quantity and rate, or delete the row (F8).",
                    "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Purchase side: a supplier bill number already entered for the same party warns and
        // asks, once per party + number.
        if (IsPurchaseSide)
        {
            var dupParty = SelectedParty;
            // The check runs only for a party with an Id above zero and a supplier bill number
            // entered.
            if (dupParty != null && dupParty.Id > 0 && !string.IsNullOrWhiteSpace(PiNo))
            {
                refCheckCts?.Cancel();
                var key = RefKey(dupParty.Id, PiNo);
                // Once the user chooses OK for a party and number, acknowledgedRefKey holds that
                // key. Later saves with the same pair skip the lookup and prompt, while changing
                // either value asks again.
                if (acknowledgedRefKey != key)
                {
                    var earlier = new List<DuplicateRefDoc>();
                    // A failed lookup is swallowed and leaves the list empty, so the save goes on
                    // without a warning instead of stopping.
                    try { earlier = await AppServices.Documents.FindPurchasesWithSameRefAsync(dupParty.Id, PiNo, documentId); }
                    catch { }
                    if (earlier.Count > 0)
                    {
                        if (MessageBox.Show(DuplicateRefMessage(dupParty, PiNo, earlier) + "\n\nSave anyway?",
                                "Bill number already entered", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                            return;
                        acknowledgedRefKey = key;
                    }
                }
            }
        }

        // Lot stock: with batch picking on, a batch number not in stock and lines beyond a
        // batch's remaining stock (or past its expiry) warn + ask.
        if (BatchPickColumn)
        {
            var batchIssues = new List<string>();
            var today = DateOnly.FromDateTime(DateTime.Today);
            foreach (var l in Lines.Where(l => !l.IsEmpty && l.SelectedItem != null && !string.IsNullOrWhiteSpace(l.BatchNo)))
            {
                // The typed batch number is trimmed and matched ignoring case, so " b12 " matches
                // stock batch "B12". An unknown batch is reported once, and its quantity and
                // expiry checks are skipped.
                var batch = l.BatchOptions.FirstOrDefault(b => string.Equals(b.BatchNo, l.BatchNo.Trim(), StringComparison.OrdinalIgnoreCase));
                if (batch is null) { batchIssues.Add($"{l.SelectedItem!.Name}: batch '{l.BatchNo}' is not in stock."); continue; }
                // Qty 10 against 8 remaining adds a stock warning, while qty 8 does not.
                if (l.Qty > batch.Remaining)
                    batchIssues.Add($"{l.SelectedItem!.Name} (batch {batch.BatchNo}): selling {l.Qty:0.##} but only {batch.Remaining:0.##} in stock.");
                // The test is strictly earlier than today, so a batch expiring today is not
                // flagged.
                if (batch.Expiry is DateOnly exp && exp < today)
                    batchIssues.Add($"{l.SelectedItem!.Name} (batch {batch.BatchNo}): expired on {exp:dd-MM-yyyy}.");
            }
            // All batch issues are gathered and shown in one box; OK saves anyway and Cancel stops
            // the save.
            if (batchIssues.Count > 0 && MessageBox.Show(string.Join("\n", batchIssues) + "\n\nSave anyway?",
                    "Batch warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                return;
        }

        // Form-I (Cr.): when coupon tracking is on, every item row needs its Coupon No and the
        // same coupon cannot be reused - not on this form, and not on another Form-I (Cr.).
        if (IsFormICredit && couponEnabled)
        {
            // Empty rows and rows without an item are left out of every coupon check.
            var couponLines = Lines.Where(l => !l.IsEmpty && l.SelectedItem != null).ToList();
            if (couponLines.Any(l => string.IsNullOrWhiteSpace(l.CouponNo)))
            {
                MessageBox.Show("Each item row needs a Coupon No.", "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var couponNos = couponLines.Select(l => l.CouponNo.Trim()).ToList();
            // Numbers are trimmed and compared ignoring case, so "c7" and "C7 " count as one
            // repeated coupon.
            var duplicated = couponNos.GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicated.Count > 0)
            {
                MessageBox.Show("Coupon No repeated on this form: " + string.Join(", ", duplicated) + ".",
                    "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This lookup runs only after the form's own checks pass. Unlike the supplier bill
            // lookup, it is not wrapped in a catch, so a failure here leaves the save.
            var used = await AppServices.Documents.FindClaimedCouponNosAsync(couponNos, documentId);
            if (used.Count > 0)
            {
                MessageBox.Show("Coupon No already used on another Form-I (Cr.): " + string.Join(", ", used) + ".",
                    "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Each active line and charge pairs its engine input (Input) with its row view model (Vm);
        // both are read when building the DTOs below.
        var (activeLines, activeCharges) = BuildInputs();

        // Fields hidden for this document type are sent as null, false or zero rather than
        // whatever the hidden controls hold; for example, CashPaid is 0 when its field is not
        // shown. SubType comes from the picker when shown; otherwise it is "CR" for FORM_I_CR,
        // "DR" for FORM_I_DR, or null. PartyId is null when no party is selected or its Id is zero
        // or less.
        var input = new DocumentInput
        {
            DocTypeCode = Config.Code,
            SubType = ShowSubType
                ? SelectedSubType
                : Config.Code == "FORM_I_CR" ? "CR"
                : Config.Code == "FORM_I_DR" ? "DR" : null,
            DocDate = DateOnly.FromDateTime(DocDate),
            PartyId = SelectedParty?.Id is > 0 and var pid ? pid : null,
            CashAccountId = ShowCashAccount ? SelectedCashAccount?.Id : null,
            GoodsAccountId = ShowGoodsLedger ? SelectedGoodsLedger?.Id : null,
            PiNo = PiNo,
            PoNo = PoNo,
            DocTime = DocTime,
            EwayBillNo = EwayBillNo,
            Irn = Irn,
            AgainstRef = AgainstRef,
            LinkedDocNo = LinkedDocNo,
            VehicleNo = VehicleNo,
            AgentName = ShowMemoFields ? AgentName : null,
            PackingMaterialTransfer = ShowMemoFields && PackingMaterialTransfer,
            PackingMaterialItemId = ShowPackingMaterial ? SelectedPackingMaterial?.Id : null,
            GrNo = GrNo,
            GrDate = GrDate is { } gd ? DateOnly.FromDateTime(gd) : null,
            DeliverAt = DeliverAt,
            Form38No = Form38No,
            DueDate = DueDate is { } dd ? DateOnly.FromDateTime(dd) : null,
            Narration = Narration,
            ApplyTcs = ShowTcs && ApplyTcs,
            ApplyTds = ShowTds && ApplyTds,
            DocGst = DocGst,
            CommissionRate = ShowCommission ? CommissionRate : null,
            CommissionOnExpenses = ShowCommission ? CommissionOnExpenses : null,
            SelfStock = IsSelfForm,
            PrintCalcDetail = PrintCalcDetail,
            SeriesCode = Series.Code,
            CashPaid = ShowCashPaid ? CashPaid : 0m,
            PartyDetail = UsesBillToShipTo || IsCashParty ? PartyDetail : null,
            Lines = activeLines.Select(x => new DocLineDto
            {
                ItemId = x.Input.ItemId,
                Description = ShowDescriptionColumn ? x.Vm.Description : null,
                Bags = x.Input.Bags,
                PackQty = x.Input.PackQty,
                ExtraQty = x.Input.ExtraQty,
                Qty = x.Input.Qty,
                Rate = x.Input.Rate,
                DiscountPct = x.Input.DiscountPct,
                LossGain = x.Vm.LossGain,
                Moisture = x.Vm.Moisture,
                CgstRate = x.Input.CgstRate,
                SgstRate = x.Input.SgstRate,
                IgstRate = x.Input.IgstRate,
                FarmerPartyId = x.Input.FarmerPartyId,
                BuyerPartyId = x.Input.BuyerPartyId,
                IsOutput = x.Input.IsOutput,
                MarketFeeSlab = x.Input.MarketFeeSlab,
                HrdfSlab = x.Input.HrdfSlab,
                Labour = x.Input.Labour,
                ChargeRules = x.Input.ChargeRules,
                GatePassNo = x.Vm.GatePassNo,
                Remark = x.Vm.Remark,
                SourceLineId = x.Vm.SourceLineId,
                CouponNo = ShowCouponColumn ? x.Vm.CouponNo : null,
                CommissionAgent = x.Vm.CommissionAgent,
                FormINo = x.Vm.FormINo,
                StackNo = ShowStackColumn ? x.Vm.StackNo : null,
                BatchNo = ShowBatchColumns ? x.Vm.BatchNo : null,
                ExpiryDate = ShowBatchColumns ? x.Vm.ExpiryDate : null
            }).ToList(),
            Charges = ShowCharges ? activeCharges.Select(x => new DocChargeDto
            {
                ChargeTypeId = x.Input.ChargeTypeId,
                Rate = x.Input.Rate,
                FixedAmount = x.Input.FixedAmount,
                CalcBasis = x.Input.CalcBasis,
                CgstRate = x.Vm.CgstRate,
                SgstRate = x.Vm.SgstRate,
                IgstRate = x.Vm.IgstRate
            }).ToList() : new List<DocChargeDto>()
        };

        IsBusy = true;
        try
        {
            // Remember the basis the charge grids were switched to, so the same charges open
            // that way next time.
            if (ShowCharges)
                await AppServices.Config.SaveChargeBasesAsync(Charges.Where(c => !c.IsEmpty && c.SelectedChargeType != null)
                    .Select(c => (c.SelectedChargeType!.Id, c.BasisEnum)).ToList());

            // Both paths reload the document after writing, so the status, PDF and dialogs use the
            // stored number and totals rather than the form's values.
            Document savedDoc;
            if (documentId is long editId)
            {
                await AppServices.Documents.UpdateAsync(editId, input);
                savedDoc = await AppServices.Documents.GetAsync(editId);
            }
            else
            {
                var newId = await AppServices.Documents.SaveNewAsync(input);
                savedDoc = await AppServices.Documents.GetAsync(newId);
            }
            // This is the document the WhatsApp command sends.
            main.LastSavedDoc = savedDoc;
            main.StatusText = $"Saved {savedDoc.DocNo} - {savedDoc.GrandTotal:0.00}";

            // Save and Print raises PartyCreated and goes straight to the PDF, without the options
            // dialog.
            if (printAfter)
            {
                PartyCreated?.Invoke();
                await PdfExporter.ExportDocumentAsync(savedDoc);
            }
            else
            {
                // Each export is offered only if the form type allows it and its option is on.
                // Because && short-circuits, OptionOnAsync is awaited only when the first
                // condition holds.
                var showEway = ShowExportEway && await OptionOnAsync("opt.eway_bill");
                var showEInvoice = ShowExportEInvoice && await OptionOnAsync("opt.einvoice");
                var showBilty = (IsSaleBill || IsTransferOut) && await OptionOnAsync("opt.bilty");
                // 'Print on save' option, or any export on offer: straight to the print options
                // dialog after saving.
                if (await PrintOnSaveAsync() || showEway || showEInvoice || showBilty)
                {
                    // The dialog gets callbacks, so exports, PDF copies and the bilty run on
                    // demand against the saved document while the dialog is open.
                    var dlg = new PrintOptionsDialog(savedDoc.DocNo, savedDoc.GrandTotal.ToString("0.00"), showEway, showEInvoice,
                        () => RunEwayExportAsync(savedDoc),
                        () => RunEInvoiceExportAsync(savedDoc),
                        copies => PdfExporter.ExportDocumentAsync(savedDoc, copies),
                        showBilty,
                        () => RunBiltyAsync(savedDoc))
                    { Owner = App.Current.MainWindow };
                    dlg.ShowDialog();
                }
                else PartyCreated?.Invoke();
            }

            // A new entry goes to AfterSaveNew with the type code, while an edit returns to the
            // previous screen. Either happens only after any dialog closes, since ShowDialog
            // blocks.
            if (documentId is null)
                main.AfterSaveNew(Config.Code);   // stay for the next entry
            else
                main.GoBack();
        }
        catch (Exception ex)
        {
            // On failure the form stays open with its entries, so they can be corrected and saved
            // again.
            MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// This command does not go through the save path; leaving the entry is left to
    /// main.CloseEntry.
    /// </summary>
    [RelayCommand]
    private void Close() => main.CloseEntry();

    /// <summary>
    /// The save path raises this after Save and Print, and after a plain save that opens no print
    /// options dialog.
    /// </summary>
    public event Action? PartyCreated;
}
