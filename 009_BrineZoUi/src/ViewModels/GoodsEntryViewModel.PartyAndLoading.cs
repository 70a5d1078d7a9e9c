using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel : ObservableObject
{
    /// <summary>Address of the bill-to party: the chosen detail wins over the
    /// master's own address.</summary>
    public string PartyAddress
    {
        get
        {
            var chosen = ChosenBillTo;
            // Blank parts are dropped before joining, so an address with no state reads "12 Main
            // Rd" rather than "12 Main Rd, ".
            if (chosen is not null)
                return string.Join(", ", new[] { chosen.BillToAddress, chosen.BillToState }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var party = SelectedParty;
            // No party and no named detail give an empty address, never null.
            if (party is null) return "";
            return string.Join(", ", new[] { party.Address, party.City, party.State }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    /// <summary>The bill-to GSTIN the document carries: the chosen detail wins
    /// over the master's own GSTIN.</summary>
    public string PartyGstin => ChosenBillTo is { } chosen ? chosen.BillToGstin : SelectedParty?.Gstin ?? "";

    /// <summary>The detail the document will use — but only one with a name,
    /// so a half-blank row doesn't block the master fallback.</summary>
    private PartyDetail? ChosenBillTo
    {
        get
        {
            var detail = PartyDetail;
            // A detail with a blank bill-to name counts as no detail, so the address and GSTIN
            // fall back to the master instead of coming out empty.
            return detail is not null && !string.IsNullOrWhiteSpace(detail.BillToName) ? detail : null;
        }
    }

    /// <summary>True when the master's account is a cash or bank account, or sits
    /// in the Cash &amp; Bank group — the party is a walk-in customer who has typed
    /// their own name on the bill instead of being on the party master.</summary>
    public bool IsCashParty
    {
        get
        {
            var account = SelectedParty?.Account;
            // The account's kind is enough on its own; the group name only matters when the kind
            // is neither CASH nor BANK, and a missing group counts as no match.
            return account is not null
                && (account.Kind is "CASH" or "BANK"
                    || (account.AccountGroup?.Name ?? "").StartsWith("Cash & Bank", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Typed cash customer → overlay the bill-to detail (not persisted to the
    /// master). Blank name clears the overlay so the bill falls back to the master.</summary>
    private void ApplyCashCustomer()
    {
        // During load the saved detail must stand as read, and a non-cash party never gets a typed
        // overlay.
        if (loading || !IsCashParty) return;
        var name = CashCustomerName.Trim();
        var address = CashCustomerAddress.Trim();
        // Only when both name and address are blank is the overlay dropped; a typed address with
        // no name still builds a detail, though ChosenBillTo ignores it until a name is typed.
        if (name.Length == 0 && address.Length == 0) { PartyDetail = null; return; }

        // An existing detail is reused, so fields the cash inputs don't set keep their values.
        var detail = PartyDetail ?? new PartyDetail();
        detail.BillToName = name;
        detail.BillToMailingName = name;
        detail.BillToAddress = address;
        detail.BillToCountry = "India";
        // The supply state comes from the master, so a walk-in customer is always taxed as the
        // cash account's own state.
        detail.BillToStateCode = SelectedParty?.StateCode ?? "";
        detail.BillToState = SelectedParty?.State ?? "";
        PartyDetail = detail;
        // PartyAddress is computed from PartyDetail, so it is raised here by hand.
        OnPropertyChanged(nameof(PartyAddress));
    }

    /// <summary>True on a Form I sale written to the Self master — an own-party
    /// dispatch. The tax breakup is hidden then.</summary>
    public bool IsSelfForm
        => IsFormISale && SelectedParty is { Id: 0 };

    /// <summary>The bill shows the GST breakup whenever CGST/SGST/IGST columns apply,
    /// except on a sale whose party is Self: GST on an own-party dispatch is
    /// inter-branch stock transfer, not billing, so the card stays hidden.</summary>
    public bool ShowTaxCard => UseDocTax && !IsSelfForm;

    /// <summary>CGST% editable only on an intra-state bill (the bill's tax inputs
    /// disable the field otherwise).</summary>
    public bool CgstInputEnabled => IsIntra;

    /// <summary>IGST% editable only on an inter-state bill.</summary>
    public bool IgstInputEnabled => IsInter;

    /// <summary>The bill taxes toggled on this bill's supply, or null when the
    /// document allocates none or the toggle is off — which keeps the line
    /// engine on its row-chosen rates.</summary>
    private DocGstRates? DocGst => ShowTaxCard && ShowTax
        ? new DocGstRates(CgstPercent, SgstPercent, IgstPercent)
        : null;

    public async Task InitializeAsync()
    {
        // While loading is set, the cash-customer, due-date, duplicate-check and party-dialog
        // handlers all return early; the finally block always clears it.
        loading = true;
        try
        {
            foreach (var p in await AppServices.Masters.GetTradingPartiesAsync())
                Parties.Add(p);
            // The bill-to picker: own GSTIN(s)/detail first, then the trading parties.
            BuyerOptions.Add(SelfParty);
            foreach (var p in Parties)
                BuyerOptions.Add(p);
            if (IsFormISale)
                Parties.Insert(0, SelfParty);

            foreach (var it in await AppServices.Masters.GetItemsAsync())
                Items.Add(it);
            foreach (var it in Items.Where(i => i.MaterialType == "Packing Material"
                                                || (i.ItemGroup ?? "").Contains("packing", StringComparison.OrdinalIgnoreCase)))
                PackingMaterials.Add(it);
            foreach (var c in await AppServices.Masters.GetChargeTypesAsync())
                ChargeTypesList.Add(c);
            foreach (var a in await AppServices.Masters.GetCashBankAccountsAsync())
                CashAccounts.Add(a);
            SelectedCashAccount = CashAccounts.FirstOrDefault();
            if (ShowGoodsLedger)
            {
                if (IsNote)
                {
                    // A note credits sales or purchase ledgers, and the user
                    // decides which document by document — the
                    // chosen ledger's group decides at save time.
                    foreach (var a in await AppServices.Masters.GetSalesAccountsAsync())
                        GoodsLedgers.Add(a);
                    foreach (var a in await AppServices.Masters.GetPurchaseAccountsAsync())
                        GoodsLedgers.Add(a);
                }
                else
                {
                    var ledgers = IsPurchaseSide
                        ? await AppServices.Masters.GetPurchaseAccountsAsync()
                        : await AppServices.Masters.GetSalesAccountsAsync();
                    foreach (var a in ledgers)
                        GoodsLedgers.Add(a);
                    var defaultTag = IsPurchaseSide ? "PURCHASES" : "SALES";
                    // With no ledger tagged SALES or PURCHASES, the first ledger in the list is
                    // used; an empty list leaves the selection null.
                    SelectedGoodsLedger = GoodsLedgers.FirstOrDefault(a => a.SystemTag == defaultTag)
                                          ?? GoodsLedgers.FirstOrDefault();
                }
            }

            var settings = await AppServices.Masters.GetSettingsAsync();
            // A setting is on only when it reads exactly "1"; a missing key or any other value
            // means off.
            couponEnabled = settings.GetValueOrDefault("opt.coupon_number") == "1";
            OnPropertyChanged(nameof(ShowCouponColumn));
            OnPropertyChanged(nameof(ShowCouponRefColumns));
            // Form I stock document is gated by the setting.
            gatePassFormIEnabled = settings.GetValueOrDefault("opt.gatepass_form_i") == "1";
            OnPropertyChanged(nameof(ShowGatePassColumn));
            // E-way bill / IRN sections on the tax bills stay opt-out by setting (off).
            ewayOptionOn = settings.GetValueOrDefault("opt.eway_bill") == "1";
            einvoiceOptionOn = settings.GetValueOrDefault("opt.einvoice") == "1";
            OnPropertyChanged(nameof(ShowEwayField));
            OnPropertyChanged(nameof(ShowIrnField));
            batchEnabled = settings.GetValueOrDefault("opt.batch_expiry") == "1";
            OnPropertyChanged(nameof(ShowBatchColumns));
            OnPropertyChanged(nameof(BatchEntryColumn));
            OnPropertyChanged(nameof(BatchPickColumn));
            billColDescription = settings.GetValueOrDefault("opt.bill.col.description") == "1";
            billColUnit = settings.GetValueOrDefault("opt.bill.col.unit") == "1";
            billColPack = settings.GetValueOrDefault("opt.bill.col.pack") == "1";
            billColRateIncTax = settings.GetValueOrDefault("opt.bill.col.rate_inc_tax") == "1";
            billColDisc = settings.GetValueOrDefault("opt.bill.col.disc") == "1";
            billToShipTo = settings.GetValueOrDefault("opt.billto_shipto") == "1";
            OnPropertyChanged(nameof(ShowDescriptionColumn));
            OnPropertyChanged(nameof(ShowUnitColumn));
            OnPropertyChanged(nameof(ShowPackColumn));
            OnPropertyChanged(nameof(ShowRateIncTaxColumn));
            OnPropertyChanged(nameof(ShowDiscountColumn));
            OnPropertyChanged(nameof(UsesBillToShipTo));
            packingMaterialOption = settings.GetValueOrDefault("opt.packing_material") == "1";
            OnPropertyChanged(nameof(ShowPackingMaterial));
            // The default packing material is applied only to a new bill; an opened bill keeps
            // what it saved. A value that is not a positive number applies nothing.
            if (documentId is null && long.TryParse(settings.GetValueOrDefault("opt.packing_material_default", "0"), out var defaultMaterialId) && defaultMaterialId > 0)
                SelectedPackingMaterial = PackingMaterials.FirstOrDefault(i => i.Id == defaultMaterialId);
            commissionEnabled = settings.GetValueOrDefault("opt.commission.enabled") == "1";
            decimal.TryParse(settings.GetValueOrDefault("opt.commission.rate", "0"), out var commRate);
            CommissionRate = commRate;
            // This option is the reverse of the others: it stays on unless the setting reads
            // exactly "0".
            CommissionOnExpenses = settings.GetValueOrDefault("opt.commission.with_expenses") != "0"; // default on
            OnPropertyChanged(nameof(ShowCommission));
            OnPropertyChanged(nameof(CommissionBasisNote));
            // Enum.Parse throws on a value that is not a RoundingMode name, and the outer catch
            // then shows it and stops the load here.
            roundingMode = Enum.Parse<RoundingMode>(settings["rounding.mode"]);
            // Per-item charge rules — keyed by side, with the
            // packing rule on it. Best effort: an older database may not
            // carry the table yet.
            try { itemChargeRules = await AppServices.Masters.GetChargeRulesAsync(IsPurchaseSide); }
            catch { itemChargeRules = new Dictionary<long, Dictionary<long, ChargeRule>>(); }
            // decimal.Parse throws on text that is not a number, which likewise ends the load
            // through the outer catch.
            tcsRate = decimal.Parse(settings.GetValueOrDefault("tcs.rate", "0"));
            // The rate the *purchase* 194Q honours — here, where a purchase is
            // recorded, not wherever the receipt happens.
            tdsRate = decimal.Parse(settings.GetValueOrDefault("tds.rate.purchase_194q", "0"));
            // TDS on expenses rides a toggle on expense-capable
            // forms only; sales-side forms never deduct it.
            tdsConfig = Config.SupportsExpenseTds ? TdsConfig.FromSettings(settings) : null;
            var form = (await AppServices.Config.GetFormSettingsAsync()).FirstOrDefault(f => f.DocTypeCode == Config.Code);
            // A form row decides on its own even when its days are zero: form 0 gives no default,
            // and the billing setting is read only when no form row exists. For example, a form
            // row of 0 with a setting of 30 still gives null.
            defaultDueDays = form is null
                ? (int.TryParse(settings.GetValueOrDefault("billing.due_days", "0"), out var fallbackDays) && fallbackDays > 0 ? fallbackDays : null)
                : form.DueDays > 0 ? form.DueDays : null;
            if (Config.HasSubTypes)
                SelectedSubType = SubTypes.First();

            if (documentId is { } id)
            {
                // A copy is loaded as a normal edit first, and only then turned into a new
                // document.
                await LoadExistingAsync(id);
                if (copyFrom)
                    await BecomeCopyAsync();
            }
            else
            {
                // The number shown is only a peek; the actual number is taken when the bill is
                // saved.
                await Series.LoadAsync();
                DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
                if (UsesInvoiceCard)
                    DocTime = DateTime.Now.ToString("hh:mm tt");
                Lines.Add(NewLineVm());
                // "Load other charges from master" preset for this form.
                if (ShowCharges)
                {
                    foreach (var preset in await AppServices.Config.GetFormChargeDefaultsAsync(Config.Code))
                    {
                        var ct = ChargeTypesList.FirstOrDefault(c => c.Id == preset.ChargeTypeId);
                        if (ct is null) continue;
                        var cvm = NewChargeVm();
                        // Updating keeps the preset's basis from being saved back to the charge
                        // master as if the user had changed it.
                        cvm.Updating = true;
                        cvm.SelectedChargeType = ct;
                        cvm.Basis = ChargeBasis.ToLabel(preset.CalcBasis ?? ct.CalcBasis);
                        cvm.Updating = false;
                        // Rate is set after Updating is cleared, so this change does trigger a
                        // recompute.
                        cvm.Rate = preset.Rate;
                        Charges.Add(cvm);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A read that fails mid-load must surface, not vanish into the void.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            loading = false;
            // Due date and GR date are seeded only on a new bill; an opened bill keeps its stored
            // dates.
            if (documentId is null)
            {
                RecomputeDueDate();
                if (ShowsDeliveryFields && !grDateEdited)
                {
                    // syncingGrDate tells the GR date handler that this copy came from the code,
                    // not from the user.
                    syncingGrDate = true;
                    GrDate = DocDate;
                    syncingGrDate = false;
                }
            }
            // This runs even after a failed load, so the totals always match whatever rows did
            // load.
            Recompute();
        }
    }

    /// <summary>Fills the form from a saved bill: header, series, lines and expenses as they were
    /// saved. Runs inside InitializeAsync's loading guard, so no field handler reacts.</summary>
    private async Task LoadExistingAsync(long id)
    {
        var doc = await AppServices.Documents.GetAsync(id);
        await Series.LoadAsync();
        Series.Selected = Series.Items.FirstOrDefault(s => s.SeriesCode == doc.SeriesCode) ?? Series.Selected;
        DocNoDisplay = doc.DocNo;
        DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
        if (Config.HasSubTypes && doc.SubType is not null) SelectedSubType = doc.SubType;
        SelectedParty = Parties.FirstOrDefault(p => p.Id == doc.PartyId) ?? SelectedParty;
        SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == doc.CashAccountId) ?? SelectedCashAccount;
        SelectedGoodsLedger = GoodsLedgers.FirstOrDefault(a => a.Id == doc.GoodsAccountId) ?? SelectedGoodsLedger;
        SelectedPackingMaterial = PackingMaterials.FirstOrDefault(i => i.Id == doc.PackingMaterialItemId)!;
        PiNo = doc.PiNo; PoNo = doc.PoNo; DocTime = doc.DocTime;
        EwayBillNo = doc.EwayBillNo; Irn = doc.Irn; AgainstRef = doc.AgainstRef; LinkedDocNo = doc.LinkedDocNo;
        VehicleNo = doc.VehicleNo; AgentName = doc.AgentName; PackingMaterialTransfer = doc.PackingMaterialTransfer;
        GrNo = doc.GrNo; GrDate = doc.GrDate?.ToDateTime(TimeOnly.MinValue); DeliverAt = doc.DeliverAt;
        Form38No = doc.Form38No; DueDate = doc.DueDate?.ToDateTime(TimeOnly.MinValue); Narration = doc.Narration;
        ApplyTcs = doc.TcsAmount != 0m; ApplyTds = doc.TdsAmount != 0m;
        CommissionRate = doc.CommissionRate;
        if (doc.CommissionOnExpenses is { } onExpenses) CommissionOnExpenses = onExpenses;
        PrintCalcDetail = doc.PrintCalcDetail;
        CashPaid = doc.CashPaid;
        if (doc.PartyDetail is not null) { PartyDetail = doc.PartyDetail; partyDetailForId = doc.PartyId ?? 0L; }
        // A bill taxed at document level keeps its rates on the tax rows, not on the lines.
        if (ShowTaxCard)
        {
            CgstPercent = doc.Taxes.FirstOrDefault(t => t.TaxType == TaxType.Cgst)?.Rate ?? CgstPercent;
            SgstPercent = doc.Taxes.FirstOrDefault(t => t.TaxType == TaxType.Sgst)?.Rate ?? SgstPercent;
            IgstPercent = doc.Taxes.FirstOrDefault(t => t.TaxType == TaxType.Igst)?.Rate ?? IgstPercent;
        }

        foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
        {
            var line = NewLineVm();
            line.Updating = true;
            line.SelectedItem = Items.FirstOrDefault(i => i.Id == l.ItemId) ?? l.Item;
            line.Description = l.Description;
            line.Bags = l.Bags; line.PackQty = l.PackQty; line.ExtraQty = l.ExtraQty;
            line.Qty = l.Qty; line.Rate = l.Rate; line.DiscountPct = l.DiscountPct;
            line.LossGain = l.LossGain; line.Moisture = l.Moisture;
            line.CgstRate = l.CgstRate; line.SgstRate = l.SgstRate; line.IgstRate = l.IgstRate;
            line.GstRate = l.CgstRate + l.SgstRate;
            line.Farmer = Parties.FirstOrDefault(p => p.Id == l.FarmerPartyId) ?? l.FarmerParty;
            line.Buyer = BuyerOptions.FirstOrDefault(p => p.Id == l.BuyerPartyId) ?? l.BuyerParty;
            line.IsOutput = l.IsOutput;
            line.MarketFeeSlab = new LevySlab(l.MarketFeeSlabOn, l.MarketFeeSlabPct, l.MarketFeeSlabUpto, l.MarketFeeSlabPerQtl);
            line.HrdfSlab = new LevySlab(l.HrdfSlabOn, l.HrdfSlabPct, l.HrdfSlabUpto, l.HrdfSlabPerQtl);
            line.Labour = new LabourRate(l.LabourOn, l.LabourPerBag, l.LabourPerQty, l.LabourFixed);
            line.GatePassNo = l.GatePassNo; line.Remark = l.Remark; line.SourceLineId = l.SourceLineId;
            line.CouponNo = l.CouponNo; line.CommissionAgent = l.CommissionAgent; line.FormINo = l.FormINo;
            line.StackNo = l.StackNo; line.BatchNo = l.BatchNo; line.ExpiryDate = l.ExpiryDate;
            line.IsInterState = IsInter;
            line.Updating = false;
            Lines.Add(line);
        }
        // A blank row at the end, so further lines can be typed in.
        Lines.Add(NewLineVm());

        foreach (var c in doc.Charges)
        {
            var ct = ChargeTypesList.FirstOrDefault(t => t.Id == c.ChargeTypeId);
            if (ct is null) continue;
            var cvm = NewChargeVm();
            cvm.Updating = true;
            cvm.SelectedChargeType = ct;
            cvm.Basis = ChargeBasis.ToLabel(c.CalcBasis);
            cvm.Rate = c.Rate;
            // A row priced by a typed amount (rate 0) keeps it on a % / per-unit / per-qty basis too;
            // a commodity-slab row is worked out again from its lines.
            if (c.CalcBasis == ChargeCalcBasis.Fixed || (c.Rate == 0 && c.CalcBasis != ChargeCalcBasis.CommoditySlab)) cvm.FixedAmount = c.Amount;
            cvm.CgstRate = c.CgstRate; cvm.SgstRate = c.SgstRate; cvm.IgstRate = c.IgstRate;
            cvm.Updating = false;
            Charges.Add(cvm);
        }
    }

    // ----- Copying an existing bill as a new one -----

    /// <summary>Turns the view model into Add mode over an existing bill's contents:
    /// a new number, no e-way/IRN data (it was the source's).</summary>
    private async Task BecomeCopyAsync()
    {
        // documentId is cleared first, so IsEdit reads false and the balance read below excludes
        // no document.
        documentId = null;
        EwayBillNo = "";
        Irn = "";
        await Series.LoadAsync();
        // A failed peek leaves the source's number on screen.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* next save picks a number again */ }
        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
        // Balance as on the bill date, read afresh for the new document.
        await RefreshAccountBalanceAsync(SelectedParty);
        main.StatusText = $"Copy of {CopiedFrom} - save it to create a new {Config.Name}";
    }

    // ----- Factories for editable child rows (wired to recompute on edit) -----

    /// <summary>The line with its per-item charge-rule lookup wired —
    /// the picked item's packing rule feeds the weighted packing apportionment.</summary>
    private GoodsLineVm NewLineVm()
    {
        // The line keeps the inter-state flag it was created with.
        var line = new GoodsLineVm { IsInterState = IsInter };
        // A rule's packing half is PER-BAG, and bags only exist on the bag
        // bills — elsewhere the line prices by quantity and packing rides as
        // its own line instead.
        line.QtyEnteredDirectly = IsGstBill && !ShowUnitColumn;
        // An item with no rule gives null, and the line then applies no per-item charge.
        line.RulesOfItem = id => itemChargeRules.GetValueOrDefault(id);
        line.PropertyChanged += ChildPropertyChanged;
        return line;
    }

    private ChargeVm NewChargeVm()
    {
        var vm = new ChargeVm();
        vm.PropertyChanged += ChildPropertyChanged;
        return vm;
    }

    private void ChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recompute();
    }

    private void ChildPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A derived Amount never feeds back into recomputation (no loop).
        if (e.PropertyName == nameof(ChargeVm.Amount)) return;
        if (e.PropertyName == nameof(GoodsLineVm.SelectedItem)
            && sender is GoodsLineVm rowLine)
        {
            // The stock balance and batch reads run unawaited so that picking an item never blocks
            // the edit.
            RefreshCommodityBalanceAsync(rowLine.SelectedItem);
            if (BatchPickColumn) LoadBatchesAsync(rowLine);
        }
        // The per-GR basis rides back to the Charge master too.
        if (e.PropertyName == nameof(ChargeVm.Basis)
            && sender is ChargeVm cvm && !loading && !cvm.Updating)
            _ = PersistChargeBasisAsync(cvm);
        Recompute();
    }

    /// <summary>A GR charge's basis change flows back to the Charge master.</summary>
    private async Task PersistChargeBasisAsync(ChargeVm cvm)
    {
        var ct = cvm.SelectedChargeType;
        if (ct is null) return;
        // The in-memory charge type takes the new basis even when saving it fails, so this session
        // keeps using it.
        ct.CalcBasis = cvm.BasisEnum;
        try
        {
            await AppServices.Config.SaveChargeBasesAsync(new List<(long, ChargeCalcBasis)> { (ct.Id, cvm.BasisEnum) });
            main.StatusText = $"{ct.Name}: calculation set to \"{cvm.Basis}\" (saved as default).";
        }
        catch { /* best effort */ }
    }

    /// <summary>The held balance of the picked commodity, recomputed whenever the
    /// line's commodity changes.</summary>
    private async Task RefreshCommodityBalanceAsync(Item? item)
    {
        if (item is null)
        {
            CommodityBalance = "";
            return;
        }
        try
        {
            var balance = await AppServices.Masters.GetStockOnHandAsync(item.Id);
            CommodityBalance = $"{item.Name} : {balance:0.###} {item.Unit.Name}";
        }
        catch { CommodityBalance = ""; }
    }

    /// <summary>The supplier's TDS already deducted before this bill — the breakup
    /// engine adds the current amount to it. Recomputes only when it moved.</summary>
    private async Task RefreshTdsPriorAsync()
    {
        // tdsPrior is set to null before the read, so a failed read or a party without TDS counts
        // from zero.
        var before = tdsPrior;
        tdsPrior = null;
        try
        {
            if (tdsConfig is { Enabled: true } && SelectedParty is { } party)
                tdsPrior = await AppServices.Documents.GetPartyTdsBaseAsync(party.Id, DateOnly.FromDateTime(DocDate), documentId);
        }
        catch { /* no prior figure - the bill counts from zero */ }
        // Recompute runs only when the prior figure actually changed, for example null to 1,200.
        if (!Equals(before, tdsPrior))
            Recompute();
    }

    /// <summary>Raised once the party details dialog closes, so the host can hand
    /// focus back to the bill.</summary>
    public event Action? PartyDetailsClosed;

    /// <summary>The host sets this to the screen's required-entry area so the
    /// details dialog centres over where the entry happens.</summary>
    public Func<FrameworkElement?>? BillArea { get; set; }

    /// <summary>Leaving the bill-to field pops up the party details in one dialog
    /// - GST, PAN and the bill/ship-to states for editing, plus the sub-parties
    /// to choose. The host calls this on lost focus.</summary>
    public void PartyFieldLeft()
    {
        // askingPartyDetails stops a second focus loss from opening a second dialog over the
        // first.
        if (loading || IsBusy || askingPartyDetails) return;
        var party = SelectedParty;
        // Self, with Id 0, and unsaved parties never get the details dialog.
        if (party is null || party.Id <= 0) return;
        _ = AskPartyDetailsAsync(party);
    }

    private async Task AskPartyDetailsAsync(Party party)
    {
        askingPartyDetails = true;
        try
        {
            // The dialog's address list carries the saved branches and the
            // sub-parties whose state differs from the master's.
            var extras = new List<PartyAddress>();
            // A failed address read leaves the list empty, and the dialog still works from the
            // master alone.
            try { extras = await AppServices.Masters.GetPartyAddressesAsync(party.Id); } catch { }
            // A plain bill with no alternate addresses is already fully named by the
            // one-line bill-to field above - the dialog would just interrupt typing
            // for a pick-list that has nothing to choose.
            if (!UsesBillToShipTo && !PartyAddressBook.HasMany(extras))
                return;
            // The question belongs to this party only — drop it once the selection has moved on.
            if (SelectedParty?.Id != party.Id) return;

            // Edit a copy so Cancel leaves the overlay untouched.
            var seed = partyDetailForId == party.Id && PartyDetail is { } current
                ? current.Clone()
                : PartyDetailFactory.FromParty(party, SupplyStateName(party));
            var dialog = new Views.PartyDetailsDialog(seed, PartyAddressBook.All(party, extras), !UsesBillToShipTo)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.CentreOver(BillArea?.Invoke());
            if (dialog.ShowDialog() == true)
            {
                PartyDetail = dialog.Result;   // the Recompute handler follows
                partyDetailForId = party.Id;
            }
            // This is raised whether the dialog was confirmed or cancelled.
            PartyDetailsClosed?.Invoke();  // hand focus back to the bill
        }
        finally
        {
            // The flag is cleared on every path, including the early returns above, so the dialog
            // can open again.
            askingPartyDetails = false;
        }
    }

    /// <summary>Master-only fallback for a party whose detail row has no state.</summary>
    private static string SupplyStateName(Party party)
        => string.IsNullOrWhiteSpace(party.State) ? "" : party.State;

    /// <summary>
    /// Starts the duplicate-bill-number check for the current party and bill number.
    /// </summary>
    private void QueueDuplicateRefCheck()
    {
        // The pending check is cancelled even when this call returns early, so a stale number or
        // party can never warn.
        refCheckCts?.Cancel();
        if (loading || !IsPurchaseSide || SelectedParty is not { Id: > 0 } || string.IsNullOrWhiteSpace(PiNo))
            return;
        // Each check owns its own token; a newer call cancels only the one before it.
        var cts = new CancellationTokenSource();
        refCheckCts = cts;
        _ = RunDuplicateRefCheckAsync(cts.Token);
    }

    /// <summary>
    /// Debounces the check so typing a number does not warn on every keystroke,
    /// then raises it once the entry has settled on one number and one party.
    /// </summary>
    private async Task RunDuplicateRefCheckAsync(CancellationToken ct)
    {
        try
        {
            // Each keystroke restarts the 700 ms wait, so only a number left alone that long is
            // looked up.
            await Task.Delay(700, ct);
            var party = SelectedParty;
            var reference = PiNo;
            if (party is not { Id: > 0 } || string.IsNullOrWhiteSpace(reference)) return;

            // The document being edited is excluded, or every edit would warn on itself.
            var earlier = await AppServices.Documents.FindPurchasesWithSameRefAsync(party.Id, reference, documentId);
            // A check that was overtaken while the lookup ran shows nothing.
            if (ct.IsCancellationRequested || earlier.Count == 0) return;

            // Only an unchanged entry is worth raising.
            if (!string.Equals(PiNo, reference, StringComparison.Ordinal)
                || SelectedParty?.Id != party.Id) return;
            // The key ignores case and punctuation: party 5 with "ab-12" and with "AB 12" both
            // give "5|AB12", so re-typing the same number in another form does not warn again.
            var key = RefKey(party.Id, reference);
            if (acknowledgedRefKey == key) return;
            // The key is stored before the box is shown, so each party and number pair warns only
            // once per screen.
            acknowledgedRefKey = key;
            MessageBox.Show(
                DuplicateRefMessage(party, reference, earlier) +
                "\n\nCheck before entering it again - the same bill paid twice is hard to find later.",
                "Bill number already entered", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) { /* superseded by a newer entry */ }
        catch { /* the check is advisory - never let it break the screen */ }
    }

    /// <summary>The party-plus-number key the one-shot acknowledgement is held against.</summary>
    private static string RefKey(long partyId, string reference) =>
        partyId + "|" + new string((reference ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Lists the earlier bills in terms the trader reads - type, number, date, amount, units.</summary>
    private static string DuplicateRefMessage(Party party, string reference, List<DuplicateRefDoc> earlier)
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"Bill No '{reference}' from {party.Name} is already entered" +
                         (earlier.Count > 1 ? $" on {earlier.Count} documents:" : ":"));
        lines.AppendLine();
        // At most five earlier bills are listed; eight matches show five lines and then "…and 3
        // more".
        foreach (var d in earlier.Take(5))
        {
            // An unknown type code is shown as the raw code.
            var kind = DocTypes.All.TryGetValue(d.DocTypeCode, out var cfg) ? cfg.ShortName : d.DocTypeCode;
            lines.AppendLine($"    {kind}  {d.DocNo}   dated {d.DocDate:dd-MM-yyyy}   {d.GrandTotal:N2}" +
                             (d.TotalBags > 0 ? $"   ({d.TotalBags:0.##} units)" : "") +
                             (string.Equals(d.PiNo, reference, StringComparison.Ordinal) ? "" : "   [entered as '" + d.PiNo + "']"));
        }
        if (earlier.Count > 5) lines.AppendLine($"    …and {earlier.Count - 5} more");
        return lines.ToString();
    }

    /// <summary>Loads the chosen party's balance as on the bill date - the Total
    /// Due beside the Party field - and its closing after this bill.
    /// Hidden (empty) when entry balances are off or the party has no account.</summary>
    private async Task RefreshAccountBalanceAsync(Party? party)
    {
        // The anchor is cleared first, so when the read fails, RefreshPartyBalanceAfter shows no
        // stale after-figure.
        balanceAccountId = 0;
        if (!AppServices.EntryBalances)
        {
            AccountBalanceText = "";
            PartyBalanceAfterText = "";
            return;
        }
        // The balance is the party's account balance, whatever group the master sits in.
        if (party is not { AccountId: > 0 } p)
        {
            AccountBalanceText = "";
            PartyBalanceAfterText = "";
            OnPropertyChanged(nameof(HasPartyBalance));
            return;
        }
        try
        {
            var asOn = DateOnly.FromDateTime(DocDate);
            var date = asOn;
            var b = await AppServices.Masters.GetBalanceOnDateAsync(p.AccountId, date, documentId);
            partyBalance = b;
            // The after-figure is worked out only against this account and this date.
            balanceAccountId = p.AccountId;       // the anchor the after-figure follows
            balanceAsOn = asOn;                   // the date it was read for
            AccountBalanceText = LedgerBalance.Text(b);
            RefreshPartyBalanceAfter();
        }
        catch { AccountBalanceText = ""; PartyBalanceAfterText = ""; }
        OnPropertyChanged(nameof(HasPartyBalance));
        OnPropertyChanged(nameof(PartyBalanceAsOnText));
    }

    /// <summary>The balance once this bill posts, from the held
    /// baseline and the live total - no re-read. A sale adds the grand total; a
    /// purchase takes off what is owed to the supplier after TDS. On a note the
    /// post target depends on the sales/purchase choice its total does not carry,
    /// so it shows no after-figure, and neither does a cash form.</summary>
    private void RefreshPartyBalanceAfter()
    {
        // A note, a cash form and a party with no read balance show no
        // after-figure.
        if (balanceAccountId == 0 || Config.IsCashDoc || IsNote)
        {
            PartyBalanceAfterText = "";
            return;
        }
        // A sale of 1,180 on a balance of 500 gives 1,680; a purchase of 1,000 with TDS of 10
        // moves the balance by -990, so 500 becomes -490.
        var movement = Config.PartySide == PartySide.Debit ? GrandTotal : -(GrandTotal - TdsAmount);
        PartyBalanceAfterText = LedgerBalance.Text(MoneyMath.Round2(partyBalance + movement));
    }

    /// <summary>Loads the real batch options for the item the line now names.</summary>
    private async Task LoadBatchesAsync(GoodsLineVm line)
    {
        // Old batches are cleared before the read, so a failed read or a cleared item leaves the
        // list empty rather than showing the previous item's batches.
        line.BatchOptions.Clear();
        var item = line.SelectedItem;
        if (item is null)
            return;
        try
        {
            foreach (var batch in await AppServices.Masters.GetBatchesAsync(item.Id))
                line.BatchOptions.Add(batch);
        }
        catch { /* no batch data yet - the free text column still works */ }
    }

    /// <summary>The due date follows the party's own credit days, falling back to
    /// the form default.</summary>
    private void RecomputeDueDate()
    {
        if (loading || !ShowDueDate) return;
        // The party's own credit days win when they are positive; otherwise the form default
        // applies, which may be null.
        var days = SelectedParty is { DefaultDueDays: > 0 } p ? p.DefaultDueDays : defaultDueDays;
        // No positive day count gives no due date at all.
        DueDate = days is > 0 ? DueDateMath.Due(DocDate, days.Value, AppServices.DueMonth30) : null;
    }
}
