/*
 * Picks a dialog by checking whether the ledger belongs to a party. EditAsync sends party ledgers
 * through the party dialog, preloaded with the party's addresses, and other ledgers through the
 * account dialog. CreateAsync always uses the party dialog seeded with settings. Match then
 * locates the saved party's entry in a list of parties or accounts.
 */
using System.Linq;
using System.Windows;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Opens the right dialog for a ledger — a party ledger is edited with the full Party
/// dialog, other ledgers with the simple one.
/// Returns the saved ledger, or null if the editor was cancelled.
/// </summary>
public static class LedgerEditor
{
    /// <summary>Edit an existing ledger.</summary>
    public static async Task<Account?> EditAsync(Account account)
    {
        // A null account returns null before any lookup, giving the same result as a cancelled
        // dialog.
        if (account == null) return null;
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var owner = System.Windows.Application.Current.MainWindow;
        // The lookup by account id decides the branch: finding a party means this ledger is edited
        // as a party.
        var party = await AppServices.Masters.GetPartyByAccountAsync(account.Id);
        if (party != null)
        {
            var d = new PartyDialog(groups, party,
                await AppServices.Masters.GetPartyAddressesAsync(party.Id), await AppServices.Masters.ExistingPartyAddressTypesAsync(party.Id)) { Owner = owner };
            // ShowDialog returns a nullable bool, so false and null both count as cancel and
            // nothing is saved.
            if (d.ShowDialog() != true) return null;
            // Id is copied from the loaded party, unlike CreateAsync where it stays unset; group,
            // HSN and GST rate are passed as separate arguments.
            var saved = await AppServices.Masters.SavePartyAsync(d.WithExtras(new Party
            {
                Id = party.Id, Name = d.PartyName, PropName = d.PropName, Address = d.Address,
                City = d.City, District = d.District, Pincode = d.Pincode,
                State = d.State, StateCode = d.StateCode,
                GstRegType = d.GstRegType, Gstin = d.Gstin, Pan = d.Pan,
                MobileNo = d.MobileNo, Email = d.Email, MandiCode = d.MandiCode, SharePercent = d.SharePercent,
                DefaultDueDays = d.DefaultDueDays, InterestRate = d.InterestRate,
                IsFarmer = d.IsFarmer, IsTransporter = d.IsTransporter
            }), d.GroupId, d.Hsn, d.GstRate);
            // Returns the saved party's account, so both branches hand back an Account.
            return saved.Account;
        }
        var dlg = new AccountDialog(groups, account) { Owner = owner };
        if (dlg.ShowDialog() != true) return null;
        return await AppServices.Masters.UpdateAccountAsync(account.Id, dlg.AccountName, dlg.GroupId);
    }

    /// <summary>Create a new party ledger.</summary>
    public static async Task<Party?> CreateAsync()
    {
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var cfg = await AppServices.Masters.GetSettingsAsync();
        var dlg = new PartyDialog(groups, null, null, cfg) { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return null;
        // Save errors are caught and shown as a warning, returning null like a cancel; EditAsync
        // has no such catch, so its save errors reach the caller.
        try
        {
            return await AppServices.Masters.SavePartyAsync(dlg.WithExtras(new Party
            {
                Name = dlg.PartyName, PropName = dlg.PropName, Address = dlg.Address,
                City = dlg.City, District = dlg.District, Pincode = dlg.Pincode,
                State = dlg.State, StateCode = dlg.StateCode,
                GstRegType = dlg.GstRegType, Gstin = dlg.Gstin, Pan = dlg.Pan,
                MobileNo = dlg.MobileNo, Email = dlg.Email, MandiCode = dlg.MandiCode, SharePercent = dlg.SharePercent,
                DefaultDueDays = dlg.DefaultDueDays, InterestRate = dlg.InterestRate,
                IsFarmer = dlg.IsFarmer, IsTransporter = dlg.IsTransporter
            }), dlg.GroupId, dlg.Hsn, dlg.GstRate);
        }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning); return null; }
    }

    /// <summary>Selected item for a kind of list: the same party, or the same ledger.</summary>
    public static object? Match(System.Collections.IEnumerable itemsSource, Party party)
    {
        // A party list is matched on party Id, an account list on the party's AccountId; any other
        // list gives null.
        if (itemsSource is IEnumerable<Party> parties) return parties.FirstOrDefault(p => p.Id == party.Id);
        if (itemsSource is IEnumerable<Account> accounts) return accounts.FirstOrDefault(a => a.Id == party.AccountId);
        return null;
    }
}
