/*
 * Maps a parsed invoice onto the goods-entry form by matching its lines, charges and commission to
 * the loaded masters through normalized names. When no match exists, it creates items or the
 * supplier through dialogs that save to the masters service and then update this view model's
 * collections, so later matches see the new records. Matching needs Items and ChargeTypesList to
 * be filled first. Save failures appear in a warning box instead of being thrown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Ui.Views;
namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel : ObservableObject
{
    /// <summary>
    /// Handles each line in turn with an item dialog prefilled from its description and HSN, and
    /// cancelling skips only that line. After saving, the item list is reloaded and the item is
    /// found again by case-insensitive name before the line is added, so a saved name that differs
    /// from the dialog's adds nothing.
    /// </summary>
    async Task CreateMissingItemsAsync(List<Import.ParsedInvoiceLine> lines)
    {
        var units = await AppServices.Masters.GetUnitsAsync();
        bool groupOn = (await AppServices.Masters.GetSettingAsync("opt.commodity_group_system")) == "1";
        foreach (var l in lines)
        {
            // Fetched inside the loop, so each dialog receives the group list as it stands at that
            // moment.
            var groups = groupOn ? await AppServices.Masters.GetItemGroupsAsync() : new List<string>();
            var dlg = new ItemDialog(units, groupOn, groups, l.Description, l.Hsn)
            { Owner = System.Windows.Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) continue;
            try
            {
                var saved = await AppServices.Masters.SaveItemAsync(new Item
                {
                    Name = dlg.ItemName, UnitId = dlg.UnitId, MaterialType = dlg.MaterialType,
                    ItemGroup = dlg.ItemGroup, GstNature = dlg.GstNature, HsnCode = dlg.Hsn,
                    CgstRate = dlg.Cgst, SgstRate = dlg.Sgst, IgstRate = dlg.Igst,
                    MarketFeeRate = dlg.MarketFee, MarketFeeEnabled = dlg.MarketFeeEnabled,
                    MarketFeeUpto = dlg.MarketFeeUpto, MarketFeeElsePerQtl = dlg.MarketFeeElsePerQtl,
                    HrdfRate = dlg.Hrdf, HrdfEnabled = dlg.HrdfEnabled, HrdfUpto = dlg.HrdfUpto,
                    HrdfElsePerQtl = dlg.HrdfElsePerQtl,
                    LabourEnabled = dlg.LabourEnabled, LabourPerBag = dlg.LabourPerBag,
                    LabourPerQty = dlg.LabourPerQty, LabourFixed = dlg.LabourFixed,
                    MarketRate = dlg.MarketRate, DefaultPackQty = dlg.DefaultPack
                });
                await AppServices.Masters.SaveItemRulesAsync(saved.Id, dlg.RulesFor(saved.Id));
                // A failed reload of the charge rules is ignored, so the new item is still listed
                // and its line still added.
                try { itemChargeRules = await AppServices.Masters.GetChargeRulesAsync(IsPurchaseSide); } catch { }
                Items.Clear();
                foreach (var i in await AppServices.Masters.GetItemsAsync()) Items.Add(i);
                var match = Items.FirstOrDefault(i => string.Equals(i.Name, dlg.ItemName,
                    System.StringComparison.OrdinalIgnoreCase));
                if (match is not null) AddImportedLine(match, l);
            }
            catch (Exception ex)
            { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }
    }

    /// <summary>
    /// Uppercases the text and keeps only A-Z and 0-9, so "Moong Dal-1 kg" becomes "MOONGDAL1KG"
    /// and null becomes "".
    /// </summary>
    static string Norm(string s) => s is null ? "" : Regex.Replace(s.ToUpperInvariant(), "[^A-Z0-9]", "");

    /// <summary>
    /// Tries three passes in order: an exact normalized name, then an item name of at least 3
    /// characters found inside the description, then the description found inside an item name. The
    /// first hit in list order wins. For example, "Wheat Lokwan" with no exact item falls to item
    /// "Wheat" in the second pass. Descriptions shorter than 3 characters after normalizing never
    /// match.
    /// </summary>
    Item? MatchItem(string description)
    {
        var d = Norm(description);
        if (d.Length < 3) return null;
        return Items.FirstOrDefault(i => Norm(i.Name) == d)
            ?? Items.FirstOrDefault(i => Norm(i.Name).Length >= 3 && d.Contains(Norm(i.Name)))
            ?? Items.FirstOrDefault(i => Norm(i.Name).Contains(d));
    }

    /// <summary>
    /// Works like MatchItem, but its second pass checks containment in both directions at once.
    /// </summary>
    ChargeType? MatchChargeType(string label)
    {
        var l = Norm(label);
        if (l.Length < 3) return null;
        return ChargeTypesList.FirstOrDefault(c => Norm(c.Name) == l)
            ?? ChargeTypesList.FirstOrDefault(c => Norm(c.Name).Length >= 3 && (l.Contains(Norm(c.Name)) || Norm(c.Name).Contains(l)));
    }

    void AddImportedCharge(ChargeType ct, decimal amount)
    {
        var v = NewChargeVm();
        v.Updating = true;
        v.SelectedChargeType = ct;
        // The rate is zeroed so that the imported amount acts as a fixed charge.
        v.Rate = 0;
        v.FixedAmount = amount;
        v.Updating = false;
        // The new row goes before a trailing empty row, so the blank entry row stays last.
        if (Charges.Count > 0 && Charges[^1].IsEmpty)
            Charges.Insert(Charges.Count - 1, v);
        else
            Charges.Add(v);
    }

    void ApplyImportedCharges(List<Import.ParsedCharge> charges)
    {
        if (!ShowCharges || charges.Count == 0) return;
        // Walking backwards keeps the indices valid while every empty row is removed, and labels
        // with no matching charge type are dropped.
        for (int i = Charges.Count - 1; i >= 0; i--)
            if (Charges[i].IsEmpty) Charges.RemoveAt(i);
        foreach (var c in charges)
        {
            var ct = MatchChargeType(c.Label);
            if (ct is not null) AddImportedCharge(ct, c.Amount);
        }
        // Adds back a single blank row at the end for manual entry.
        if (Charges.Count == 0 || !Charges[^1].IsEmpty) Charges.Add(NewChargeVm());
    }

    void ApplyImportedCommission(Import.ParsedInvoice inv)
    {
        // Returns when the commission is null, zero or negative.
        if (inv.Commission is not > 0m) return;
        if (ShowCommission)
        {
            // Rate = commission / sum of line amounts × 100, rounded to 2 places, so 150 on 10000
            // gives 1.5. Null amounts count as zero, and a zero basis leaves the rate unchanged.
            var basis = inv.Lines.Sum(l => l.Amount ?? 0m);
            if (basis > 0m) CommissionRate = Math.Round(inv.Commission.Value / basis * 100m, 2);
        }
        else if (ShowCharges)
        {
            // When commission is hidden, it is added as a fixed charge if a charge type is named
            // like "Commission".
            var ct = MatchChargeType("Commission");
            if (ct is not null) AddImportedCharge(ct, inv.Commission.Value);
        }
    }

    async Task CreateSupplierAsync(string name, string gstin)
    {
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var settings = await AppServices.Masters.GetSettingsAsync();
        var dlg = new PartyDialog(groups, name, gstin, settings) { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var p = await AppServices.Masters.SavePartyAsync(dlg.WithExtras(new Party
            {
                Name = dlg.PartyName, PropName = dlg.PropName, Address = dlg.Address,
                City = dlg.City, District = dlg.District, Pincode = dlg.Pincode, State = dlg.State,
                StateCode = dlg.StateCode, GstRegType = dlg.GstRegType, Gstin = dlg.Gstin, Pan = dlg.Pan,
                MobileNo = dlg.MobileNo, Email = dlg.Email, MandiCode = dlg.MandiCode,
                SharePercent = dlg.SharePercent, DefaultDueDays = dlg.DefaultDueDays,
                InterestRate = dlg.InterestRate, IsFarmer = dlg.IsFarmer,
                IsTransporter = dlg.IsTransporter
            }), dlg.GroupId, dlg.Hsn, dlg.GstRate);
            // The new party is added to both lists and selected, so the entry is linked to it at
            // once.
            Parties.Add(p); BuyerOptions.Add(p);
            SelectedParty = p;
        }
        catch (Exception ex)
        { System.Windows.MessageBox.Show(ex.Message, "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }
}
