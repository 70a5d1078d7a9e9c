using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One form, one machine. Drives the GST goods-entry forms off the per-form <see cref="Config"/>:
/// the line-item and expense grids, the tax, TCS/TDS and commission totals, and the pulls that
/// bring earlier entries onto a bill.
///
/// <see cref="CommissionAmount"/> is the computed total the Commission panel shows, nothing more.
/// </summary>
public partial class GoodsEntryViewModel : ObservableObject
{
    /// <summary>
    /// Party ids of zero or less are placeholders such as the self sentinel, so they reach the
    /// calculation as no party at all.
    /// </summary>
    private static long? RealPartyId(Party? p) => p is { Id: > 0 } ? p.Id : null;

    // ------------------------------------------------------------- pure calculation (no I/O)

    private (List<(GoodsLineVm Vm, CalcLineInput Input)> Lines, List<(ChargeVm Vm, CalcChargeInput Input)> Charges) BuildInputs()
    {
        // Per-document GST: main tax posted at the combined rate on every line; the per-line boxes
        // are just the breakdown, so the calculation must not add the per-line tax on top of it.
        var gstEnabled = ShowTax;
        // With document-level tax every per-line and per-charge rate is sent as zero, so tax is
        // computed once at document level and never doubled.
        var docLevel = UseDocTax;
        // Empty rows and rows with no item are left out, so the calculator never sees a line it
        // cannot price.
        var lines = Lines.Where(l => !l.IsEmpty && l.SelectedItem != null)
            .Select(l => (Vm: l, Input: new CalcLineInput(
                l.SelectedItem!.Id, l.Bags, l.PackQty, l.ExtraQty, l.Qty, l.Rate,
                gstEnabled && !docLevel ? l.CgstRate : 0, gstEnabled && !docLevel ? l.SgstRate : 0,
                gstEnabled && !docLevel ? (l.IgstRate > 0 ? l.IgstRate : l.GstRate) : 0,
                l.SelectedItem.HsnCode, l.Farmer?.Id, RealPartyId(l.Buyer), l.IsOutput,
                l.MarketFeeSlab, l.HrdfSlab, l.Labour,
                ShowDiscountColumn ? l.DiscountPct : 0m,
                l.ChargeRules)))
            .ToList();
        // Charge rows are filtered only by IsEmpty; the non-null SelectedChargeType below relies
        // on a non-empty charge row always having a type.
        var charges = Charges.Where(c => !c.IsEmpty)
            .Select(c => (Vm: c, Input: new CalcChargeInput(
                c.SelectedChargeType!.Id, c.BasisEnum, c.Rate, c.FixedAmount,
                gstEnabled && !docLevel ? c.CgstRate : 0, gstEnabled && !docLevel ? c.SgstRate : 0,
                gstEnabled && !docLevel ? c.IgstRate : 0, c.SelectedChargeType.Code)))
            .ToList();
        return (lines, charges);
    }

    /// <summary>
    /// Charge inputs are still built when ShowCharges is off, but an empty list is passed so
    /// expenses never reach the totals.
    /// </summary>
    private CalcTotals ComputeTotals(List<(GoodsLineVm, CalcLineInput)> lineInputs, List<(ChargeVm, CalcChargeInput)> chargeInputs, SupplyType supplyType) =>
        DocumentCalculator.Compute(
            lineInputs.Select(x => x.Item2),
            ShowCharges ? chargeInputs.Select(x => x.Item2) : Array.Empty<CalcChargeInput>(),
            supplyType, roundingMode, ShowTcs && ApplyTcs ? tcsRate : 0,
            ShowTds && ApplyTds ? tdsRate : 0, Config.ChargesReduceParty,
            DocGst, tdsConfig, CommissionInputOrNull, tdsPrior);

    // -------------------------------------------------------------------- recalculation

    private void Recompute()
    {
        // While a document is loading, the fields arrive one by one; recomputing on each would
        // post partial totals.
        if (loading) return;
        var supplyType = IsIntra ? SupplyType.Intra : SupplyType.Inter;
        SupplyTypeLabel = !ShowTax || SelectedParty == null ? "" : supplyType == SupplyType.Intra
            ? "Intra-state · CGST + SGST" : "Inter-state · IGST";

        var (lineInputs, chargeInputs) = BuildInputs();
        var totals = ComputeTotals(lineInputs, chargeInputs, supplyType);

        // Results come back in input order, so index i here pairs with the i-th non-empty,
        // item-bearing line from BuildInputs, not with Lines[i].
        for (int i = 0; i < lineInputs.Count; i++)
        {
            var r = totals.Lines[i];
            // Updating brackets the writes so each property set does not fire a fresh
            // recalculation mid-loop; it must be reset after the last field.
            lineInputs[i].Vm.Updating = true;
            lineInputs[i].Vm.Amount = r.Amount;
            lineInputs[i].Vm.DiscountAmount = r.DiscountAmount;
            lineInputs[i].Vm.CgstAmount = r.CgstAmount;
            lineInputs[i].Vm.SgstAmount = r.SgstAmount;
            lineInputs[i].Vm.IgstAmount = r.IgstAmount;
            // Line total is net amount plus the three tax heads; with document-level GST the
            // per-line rates went in as zero, so this is just the amount.
            lineInputs[i].Vm.LineTotal = r.Amount + r.CgstAmount + r.SgstAmount + r.IgstAmount;
            lineInputs[i].Vm.Updating = false;
        }
        for (int i = 0; i < chargeInputs.Count; i++)
        {
            chargeInputs[i].Vm.Updating = true;
            // When ShowCharges is off the calculator got no charges, so the result list can be
            // shorter than the inputs; those rows are zeroed instead of indexed.
            if (i < totals.Charges.Count)
            {
                var chargeResult = totals.Charges[i];
                chargeInputs[i].Vm.Amount = chargeResult.Amount;
                chargeInputs[i].Vm.CgstAmount = chargeResult.CgstAmount;
                chargeInputs[i].Vm.SgstAmount = chargeResult.SgstAmount;
                chargeInputs[i].Vm.IgstAmount = chargeResult.IgstAmount;
                chargeInputs[i].Vm.ChargeTotal = chargeResult.Amount + chargeResult.CgstAmount + chargeResult.SgstAmount + chargeResult.IgstAmount;
            }
            else chargeInputs[i].Vm.Amount = 0;
            chargeInputs[i].Vm.Updating = false;
        }

        GoodsTotal = totals.GoodsTotal;
        ChargesTotal = totals.ChargesTotal;
        CommissionAmount = totals.CommissionAmount;
        // With tax hidden the calculator may still return tax figures; the display forces every
        // tax total to zero instead of trusting them.
        TaxTotal = ShowTax ? totals.TaxTotal : 0;
        CgstTotal = ShowTax ? totals.Taxes.Where(t => t.TaxType == TaxType.Cgst).Sum(t => t.Amount) : 0;
        SgstTotal = ShowTax ? totals.Taxes.Where(t => t.TaxType == TaxType.Sgst).Sum(t => t.Amount) : 0;
        IgstTotal = ShowTax ? totals.Taxes.Where(t => t.TaxType == TaxType.Igst).Sum(t => t.Amount) : 0;
        TcsAmount = totals.TcsAmount;
        TdsAmount = totals.TdsAmount;
        RoundOff = totals.RoundOff;
        // A self form's payable is its expenses alone, so the grand total shown is the charges
        // total, not the calculator's grand total.
        GrandTotal = IsSelfForm ? totals.ChargesTotal : totals.GrandTotal;
        TotalQty = totals.TotalQty;
        TotalBags = totals.TotalBags;
        TaxSummary = !ShowTax ? "" : string.Join("   ", totals.Taxes.Select(t => $"{t.TaxType.ToString().ToUpper()} @{t.Rate:0.##}% = {t.Amount:0.00}"));
        // Zero or negative totals, and forms that show no money, get no words line.
        AmountWords = ShowMoney && GrandTotal > 0 ? AmountInWords.ToRupees(GrandTotal) : "";
        RefreshPartyBalanceAfter();
    }

    // ----------------------------------------------------------------- lines / charges

    [RelayCommand]
    public void AddLine()
    {
        // A pulled bill owns its lines: an extra box could not be matched to the Form-J dheri
        // it came from. The user pulls again to change what is pulled, and clears the grid
        // (Delete Line) before typing by hand.
        if (FetchedFromFormJ && ShowPullFromFormJ) return;
        // A blank row from NewLineVm carries no item, so BuildInputs skips it until one is chosen.
        Lines.Add(NewLineVm());
    }

    /// <summary>Used by the item-picked hook to default the buyer for output lines.</summary>
    public void SetBuyerSelf(GoodsLineVm line)
    {
        // SelfParty has no real id, so RealPartyId turns it into a null buyer for the calculation.
        if (line != null) line.Buyer = SelfParty;  // sentinel - not a real party id in the calculation
    }

    /// <summary>For Form-ISC the only possible supplier is self. The "Select Self" button picks it.</summary>
    [RelayCommand] private void SelectSelfParty() { if (IsFormISale) SelectedParty = SelfParty; }

    /// <summary>
    /// One pull, whichever form this is. Form-I draws the purchaser's posted Form-J; Form-I Cr.
    /// draws the works' own unsold Form-I (Cr.) purchases; every other form has no pull.
    /// </summary>
    [RelayCommand]
    private async Task PullLinesAsync()
    {
        // Form-J wins if both pulls are shown; the Form-I Cr. pull is tried only when Form-J is
        // not.
        if (ShowPullFromFormJ) { await PullFromFormJAsync(); return; }
        if (ShowPullFromFormICredit) await PullFromFormICreditAsync();
    }

    [RelayCommand]
    private async Task PullFromFormJAsync()
    {
        // Can be invoked directly, so it holds its own guard.
        if (!ShowPullFromFormJ) return;
        if (SelectedParty == null) { MessageBox.Show("Select the party (purchaser) first.", "Pull from Form-J", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            var dheris = await AppServices.Documents.GetPendingDheriForFarmerAsync(
                0, documentId, true, DateOnly.FromDateTime(DocDate), SelectedParty.Id);
            if (dheris.Count == 0)
            {
                MessageBox.Show($"No pending Form-J dheris for {SelectedParty.Name} dated {DocDate:dd/MM/yyyy}.\n\nThe list shows only this party's dheris of this form's own date.", "Pull from Form-J", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A Form-J line bills AT MOST ONCE. The service filters lines already on a posted
            // Form-I, but the form on screen may hold an unsaved pull - so trim those here too.
            var already = Lines.Where(l => l.SourceLineId is not null)
                .Select(l => l.SourceLineId!.Value).ToHashSet();
            // Only dheris not already on this screen are offered; the count check above ran before
            // this trim, so the picker can still open empty.
            var fresh = dheris.Where(p => !already.Contains(p.SourceLineId)).ToList();
            FormJPickerDialog dlg = new(fresh, null,
                $"Form-J dheris bought by {SelectedParty.Name} on {DocDate:dd/MM/yyyy}, " +
                "not yet billed on any Form-I.", null, null)
            { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() != true || dlg.Selected.Count == 0) return;

            var blankLine = Lines.FirstOrDefault(l => l.IsEmpty);
            foreach (var dheri in dlg.Selected)
            {
                var item = Items.FirstOrDefault(i => i.Id == dheri.ItemId);
                // A dheri whose item is not in this form's item list is skipped silently rather
                // than added without an item.
                if (item == null) continue;
                var line = NewLineVm();
                // Suppress per-field recomputation while pushing loaded values onto the row.
                line.Updating = true;
                line.SelectedItem = item;
                line.Bags = dheri.Bags; line.PackQty = dheri.PackQty; line.ExtraQty = dheri.ExtraQty;
                line.Qty = dheri.Qty;
                line.Rate = dheri.Rate;
                line.CgstRate = item.CgstRate; line.SgstRate = item.SgstRate;
                // The combined rate is item CGST plus SGST, e.g. 2.5 + 2.5 gives 5.
                line.GstRate = item.CgstRate + item.SgstRate;
                line.SourceLineId = dheri.SourceLineId;     // <-- the Form-J row this line bills
                line.Updating = false;
                Lines.Add(line);
            }
            // Replace, don't append to, a lone blank seed row.
            if (blankLine != null && Lines.Count > 1) Lines.Remove(blankLine);
            // From here on the rows are Form-J facts, and AddLine / Delete Line defend them.
            FetchedFromFormJ = true;
            Recompute();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Pull the works' own unsold Form-I (Cr.) purchases onto a Form-I / ISC / Sale line. Same
    /// shape as <see cref="PullFromFormJAsync"/> - the pool, the at-most-once trim and the blank
    /// seed row - with what each row carries: its coupon number, the seller, the source bill
    /// number, the gate pass, and the Cr. line it bills.
    /// </summary>
    [RelayCommand]
    private async Task PullFromFormICreditAsync()
    {
        if (!ShowPullFromFormICredit) return;
        try
        {
            var pending = await AppServices.Documents.GetPendingDheriAsync(
                documentId, DateOnly.FromDateTime(DocDate));
            if (pending.Count == 0)
            {
                MessageBox.Show($"No unsold Form-I (Cr.) purchases up to {DocDate:dd/MM/yyyy}.", "Pull from Form-I Cr", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A Cr. line bills AT MOST ONCE. The form on screen may hold an unsaved pull,
            // so trim those too.
            var already = Lines.Where(l => l.SourceLineId is not null)
                .Select(l => l.SourceLineId!.Value).ToHashSet();
            var fresh = pending.Where(p => !already.Contains(p.SourceLineId)).ToList();
            FormJPickerDialog dlg = new(fresh, "Select Form-I (Cr.) Purchases",
                "Posted Form-I (Cr.) purchases not yet sold on any bill.", "Form-I Cr No", "Seller")
            { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() != true || dlg.Selected.Count == 0) return;

            var blankLine = Lines.FirstOrDefault(l => l.IsEmpty);
            foreach (var pick in dlg.Selected)
            {
                var item = Items.FirstOrDefault(i => i.Id == pick.ItemId);
                if (item == null) continue;
                var line = NewLineVm();
                line.Updating = true;
                line.SelectedItem = item;
                line.Bags = pick.Bags; line.PackQty = pick.PackQty; line.ExtraQty = pick.ExtraQty;
                line.Qty = pick.Qty;
                line.Rate = pick.Rate;
                line.CgstRate = item.CgstRate; line.SgstRate = item.SgstRate;
                line.GstRate = item.CgstRate + item.SgstRate;
                line.SourceLineId = pick.SourceLineId;  // the Cr. row this line bills
                line.CouponNo = pick.CouponNo;
                line.CommissionAgent = pick.FarmerName; // the works
                // Sale and transfer-out bills cite the Cr. purchase bill number; other forms cite
                // the Form-J number the Cr. line came from.
                line.FormINo = IsSaleBillType || IsTransferOut ? pick.SourcePiNo : pick.FormJNo;
                line.GatePassNo = pick.GatePassNo;
                line.Updating = false;
                Lines.Add(line);
            }
            if (blankLine != null && Lines.Count > 1) Lines.Remove(blankLine);
            // Unlike the Form-J pull, a blank row is kept at the end so the user can still type
            // further lines by hand.
            if (Lines.Count == 0 || !Lines[^1].IsEmpty) Lines.Add(NewLineVm());
            Recompute();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    public void DeleteLine(GoodsLineVm line)
    {
        if (line == null) return;
        Lines.Remove(line);
        // The grid always keeps at least one row to type into.
        if (Lines.Count == 0) Lines.Add(NewLineVm());
        // Emptying the grid releases the lock a pulled bill holds on its lines; the flag
        // must say so, or the next save would be refused as pulled-but-empty.
        FetchedFromFormJ = Lines.Any(l => l.SourceLineId != null);
        Recompute();
    }

    /// <summary>
    /// List this party's posted bills and link this one to the bill picked.
    /// </summary>
    [RelayCommand]
    private async Task PickAgainstBillAsync()
    {
        if (SelectedParty == null) { MessageBox.Show("Select the account first.", "Against Bill", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            var bills = await AppServices.Documents.GetForPartyAsync(SelectedParty.Id);
            if (bills.Count == 0)
            {
                MessageBox.Show($"No posted bills found for {SelectedParty.Name}.", "Against Bill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            BillPickerDialog dlg = new(bills) { Owner = Application.Current.MainWindow };
            // Cancelling or picking nothing leaves the existing link unchanged.
            if (dlg.ShowDialog() == true && dlg.Selected is { } one) LinkedDocNo = one.DocNo;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    public void AddCharge() => Charges.Add(NewChargeVm());

    /// <summary>
    /// Open the Configuration dialog on this form, then fold the user back: pull in expense
    /// types that were created inside Configuration and re-apply this form's expense presets.
    /// </summary>
    [RelayCommand]
    private async Task OpenConfigAsync()
    {
        var vm = new ConfigViewModel(main) { PreferredFormCode = Config.Code };
        await vm.InitializeAsync();
        var window = new Window
        {
            Title = "Configuration",
            Content = new ConfigView { DataContext = vm },
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 1040,
            Height = 740
        };
        vm.OnClose = window.Close;
        window.ShowDialog();
        // Runs after the modal closes, whatever the user did there, so new types and presets
        // appear without reopening the form.
        await ReloadChargeOptionsAsync();
    }

    /// <summary>
    /// Pull this form's expenses from Configuration on demand - for when this form is still open
    /// and the user adds or edits presets there (see <see cref="ReloadChargeOptionsAsync"/>).
    /// </summary>
    [RelayCommand] private Task RefreshExpenses() => ReloadChargeOptionsAsync();

    /// <summary>
    /// Bring this form back in line with its expense defaults by matching, not clearing, the grid:
    ///   * a preset whose type is already in the grid keeps its row, with rate and basis brought
    ///     to the preset;
    ///   * a manual row (type not chosen yet) is left untouched;
    ///   * a preset with no matching row is ADDED, rate and basis both;
    ///   * a line whose type is no longer a preset is REMOVED.
    /// </summary>
    private async Task ReloadChargeOptionsAsync()
    {
        // No expenses on this form means no charge lines and nothing to match against.
        if (!ShowCharges)
        {
            main.StatusText = "This form does not carry expenses - nothing to refresh.";
            return;
        }

        // Charge types already in the list, so only new ones are added.
        var knownTypeIds = ChargeTypesList.Select(c => c.Id).ToHashSet();

        var allCharges = await AppServices.Masters.GetChargeTypesAsync();
        foreach (var c in allCharges)
            if (knownTypeIds.Add(c.Id)) ChargeTypesList.Add(c);

        var defaults = await AppServices.Config.GetFormChargeDefaultsAsync(Config.Code);
        var presetTypeIds = defaults.Select(d => d.ChargeTypeId).ToHashSet();

        // Order matters: drop the stale lines BEFORE working out what is left to top up.
        var removed = 0;
        // Walks backwards so RemoveAt does not shift the rows still to be checked. Rows with no
        // type chosen are kept.
        for (int i = Charges.Count - 1; i >= 0; i--)
        {
            var sel = Charges[i].SelectedChargeType;
            if (sel != null && !presetTypeIds.Contains(sel.Id)) { Charges.RemoveAt(i); removed++; }
        }

        // Re-apply the presets onto the rows that match: basis and rate from the preset (its basis
        // falling back to the charge type's), as a new bill takes them.
        var rateUpdates = 0;
        // ToDictionary throws if one form lists the same charge type twice.
        var presetByType = defaults.ToDictionary(d => d.ChargeTypeId);
        foreach (var c in Charges)
        {
            var sel = c.SelectedChargeType;
            if (sel == null || !presetByType.TryGetValue(sel.Id, out var preset)) continue;
            var basis = ChargeBasis.ToLabel(preset.CalcBasis ?? sel.CalcBasis);
            if (c.Rate == preset.Rate && c.Basis == basis) continue;

            // Basis is set under Updating so only the Rate set below triggers a recalculation of
            // the row.
            c.Updating = true;
            c.Basis = basis;
            c.Updating = false;
            c.Rate = preset.Rate;
            rateUpdates++;
        }

        // Add the presets nothing here matched - by TYPE, not by position.
        var chargeTypeIds = Charges.Where(c => c.SelectedChargeType != null)
            .Select(c => c.SelectedChargeType!.Id).ToHashSet();
        var added = 0;
        foreach (var preset in defaults)
        {
            if (chargeTypeIds.Contains(preset.ChargeTypeId)) continue;
            var chargeType = ChargeTypesList.FirstOrDefault(c => c.Id == preset.ChargeTypeId);
            // A preset whose type is not in the list, even after the reload above, is skipped.
            if (chargeType == null) continue;
            var vm = NewChargeVm();
            vm.Updating = true;
            vm.SelectedChargeType = chargeType;
            vm.Basis = ChargeBasis.ToLabel(preset.CalcBasis ?? chargeType.CalcBasis);
            vm.Updating = false;
            vm.Rate = preset.Rate;
            Charges.Add(vm);
            added++;
        }
        Recompute();

        main.StatusText = (added == 0 && removed == 0 && rateUpdates == 0)
            ? "Expenses already match Configuration for " + Config.Name + " - nothing to change."
            : $"Expenses refreshed for {Config.Name}: {added} added, {removed} removed, {rateUpdates} rate/basis updated.";
    }

    [RelayCommand]
    public void DeleteCharge(ChargeVm charge)
    {
        if (charge != null) Charges.Remove(charge);
    }

    /// <summary>
    /// Only the exact string "1" counts as on; a missing setting is off.
    /// </summary>
    private static async Task<bool> OptionOnAsync(string key) => (await AppServices.Masters.GetSettingAsync(key)) == "1";
    /// <summary>
    /// Unlike OptionOnAsync, printing on save defaults to on: only "0" turns it off.
    /// </summary>
    private async Task<bool> PrintOnSaveAsync() => (await AppServices.Masters.GetSettingAsync(SettingKeys.PrintOnSave(Series.Code ?? Config.SeriesCode))) != "0";

}
