using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BrineZo.Ui;

/// <summary>
/// Edit an item on its own form — the item defaults plus the optional Rules grid (Mandi, Mandi Surcharge,
/// DRDA, NFDB, Labour, Krishi, RMC, …).  The dialog handles its own grid; this wrapper saves and reports.
/// </summary>
public static class ItemEditor
{
    /// <summary>
    /// <para>Opens the item editor for an existing item and saves the result, item and optional rules.
    /// Returns the saved entity, or <see langword="null"/> when the user cancelled (or the argument is not a saved item).</para>
    /// <para>A failure while saving becomes a message box and a <see langword="null"/>, not an exception
    /// reaching the dispatcher.</para>
    /// </summary>
    public static async Task<Item?> EditAsync(object item)
    {
        // Unsaved items (Id 0 or less) are refused, since the save below keeps the existing Id.
        if (item is not Item existing || existing.Id <= 0)
            return null;

        var units    = await AppServices.Masters.GetUnitsAsync();
        // Only the exact setting value "1" turns grouping on; an unset value reads as off.
        var groupOn  = await AppServices.Masters.GetSettingAsync("opt.commodity_group_system") == "1";
        var groups   = groupOn ? await AppServices.Masters.GetItemGroupsAsync() : [];

        // Owned by the main window so the modal dialog stays on top of it and centres there.
        var dialog = new Ui.Views.ItemDialog(units, groupOn, groups, existing)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog returns bool?; only an explicit true counts as OK, so closing the window
        // cancels.
        if (dialog.ShowDialog() != true)
            return null;

        try
        {
            // A new entity is built rather than mutating existing, so a failed save leaves the
            // picker's instance unchanged.
            var input = new Item
            {
                Id              = existing.Id,
                Name            = dialog.ItemName,
                UnitId          = dialog.UnitId,
                MaterialType    = dialog.MaterialType,
                ItemGroup       = dialog.ItemGroup,
                GstNature       = dialog.GstNature,
                HsnCode         = dialog.Hsn,
                CgstRate        = dialog.Cgst,
                SgstRate        = dialog.Sgst,
                IgstRate        = dialog.Igst,
                MarketFeeRate      = dialog.MarketFee,
                MarketFeeEnabled   = dialog.MarketFeeEnabled,
                MarketFeeUpto      = dialog.MarketFeeUpto,
                MarketFeeElsePerQtl = dialog.MarketFeeElsePerQtl,
                HrdfRate           = dialog.Hrdf,
                HrdfEnabled        = dialog.HrdfEnabled,
                HrdfUpto           = dialog.HrdfUpto,
                HrdfElsePerQtl      = dialog.HrdfElsePerQtl,
                LabourEnabled    = dialog.LabourEnabled,
                LabourPerBag     = dialog.LabourPerBag,
                LabourPerQty     = dialog.LabourPerQty,
                LabourFixed      = dialog.LabourFixed,
                MarketRate      = dialog.MarketRate,   // not on this page – carry the value over so save doesn't wipe it
                DefaultPackQty  = dialog.DefaultPack
            };
            // Item first, so the rules are keyed to the saved Id; if the rules save throws, the
            // item is already stored while the user is told nothing was saved.
            var saved = await AppServices.Masters.SaveItemAsync(input);
            await AppServices.Masters.SaveItemRulesAsync(saved.Id, dialog.RulesFor(saved.Id));   // the optional Rules grid
            return saved;
        }
        catch (Exception ex)
        {
            // Bad input (HSN validation, dropped licence, …). Tell the user and report nothing saved.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Null here means the same as cancel to callers, so they skip their refresh.
            return null;
        }
    }

    /// <summary>
    /// Reloads the picker and returns the freshly-saved edition of the edited item by ID.
    /// Null when the item is no longer in the list.
    /// </summary>
    public static async Task<Item?> RefreshAsync(ObservableCollection<Item> picker, long editedId)
    {
        // The whole list is reloaded; picker.Clear drops the current selection in bound controls.
        var fresh = await AppServices.Masters.GetItemsAsync();
        picker.Clear();
        foreach (var item in fresh) picker.Add(item);
        // Matched by Id since the old instances are gone.
        return picker.FirstOrDefault(i => i.Id == editedId);
    }

    /// <summary>
    /// Replaces only the edited entry in <paramref name="picker"/> with its freshly loaded edition and returns it.
    /// For editors that keep their own window open after saving and so need an object they can bind to,
    /// without reloading the whole list.  Null when the item is no longer there.
    /// </summary>
    public static async Task<Item?> RefreshOneAsync(ObservableCollection<Item> picker, long editedId)
    {
        // A fresh list each call, so the same entry comes back as a new instance; on an editor that stays
        // open this makes the next save act on the entry you are looking at rather than the copy you opened.
        var saved = (await AppServices.Masters.GetItemsAsync()).FirstOrDefault(x => x.Id == editedId);
        // Deleted meanwhile: the picker is left untouched.
        if (saved is null) return null;

        // Only the first entry with that Id is replaced.
        for (var i = 0; i < picker.Count; i++)
            if (picker[i].Id == editedId) { picker[i] = saved; break; }

        return saved;
    }
}
