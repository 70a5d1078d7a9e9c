/*
 * Partial change hooks that CommunityToolkit's generated property setters call after a value
 * changes. They raise notifications for dependent properties, reset party-specific data and call
 * Recompute. Many of them skip side effects while the `loading` flag is set. Shared fields
 * (`loading`, `syncingGrDate`, `grDateEdited`, `partyDetailForId`) link the handlers to one
 * another.
 */
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel : ObservableObject
{
    partial void OnCommissionOnExpensesChanged(bool value)
    {
        // The basis note is refreshed even while loading; only the recompute waits.
        OnPropertyChanged(nameof(CommissionBasisNote));
        if (!loading) Recompute();
    }

    partial void OnApplyTcsChanged(bool value) => Recompute();

    partial void OnApplyTdsChanged(bool value) => Recompute();

    /// <summary>
    /// GoodsAndExpenseTotal depends on both totals, so either change must notify it.
    /// </summary>
    partial void OnGoodsTotalChanged(decimal value) => OnPropertyChanged(nameof(GoodsAndExpenseTotal));
    partial void OnChargesTotalChanged(decimal value) => OnPropertyChanged(nameof(GoodsAndExpenseTotal));

    partial void OnCommissionRateChanged(decimal value)
    {
        if (!loading) Recompute();
    }

    partial void OnCgstPercentChanged(decimal value) => Recompute();

    partial void OnSgstPercentChanged(decimal value) => Recompute();

    partial void OnIgstPercentChanged(decimal value) => Recompute();

    partial void OnTdsAmountChanged(decimal value) => OnPropertyChanged(nameof(ShowTdsAmount));


    /// <summary>
    /// Name and address both feed ApplyCashCustomer, so editing either one reapplies the pair.
    /// </summary>
    partial void OnCashCustomerNameChanged(string value) => ApplyCashCustomer();

    partial void OnCashCustomerAddressChanged(string value) => ApplyCashCustomer();

    partial void OnSelectedPartyChanged(Party? value)
    {
        OnPropertyChanged(nameof(IsIntra));
        OnPropertyChanged(nameof(IsInter));
        OnPropertyChanged(nameof(CgstInputEnabled));
        OnPropertyChanged(nameof(IgstInputEnabled));
        OnPropertyChanged(nameof(IsSelfForm));
        OnPropertyChanged(nameof(ShowTaxCard));
        OnPropertyChanged(nameof(PartyAddress));
        OnPropertyChanged(nameof(PartyGstin));
        OnPropertyChanged(nameof(IsCashParty));
        // A non-Cash party ends the bypass — the stale cash name/address
        // must not ride along to the saved voucher.
        if (!IsCashParty && !loading && (CashCustomerName.Length > 0 || CashCustomerAddress.Length > 0))
        {
            CashCustomerName = "";
            CashCustomerAddress = "";
            PartyDetail = null;
        }
        RecomputeDueDate();
        RefreshAccountBalanceAsync(value);
        RefreshTdsPriorAsync();
        // Each line takes its inter-state flag from the new party.
        foreach (var line in Lines) line.IsInterState = IsInter;
        QueueDuplicateRefCheck();
        // PartyDetail is cached for one party id; a null party compares as 0, so clearing the
        // party drops any cached detail.
        if (!loading && partyDetailForId != (value?.Id ?? 0L))
        {
            PartyDetail = null;
            partyDetailForId = 0L;
        }
        // Receiver-side deliver-at defaults to the buyer's city.
        if (!loading && ShowsDeliveryFields && !IsPurchaseSide)
            DeliverAt = value?.City ?? "";
        Recompute();
    }

    partial void OnDocDateChanged(DateTime value)
    {
        RecomputeDueDate();
        if (!loading && SelectedParty is { } row) RefreshAccountBalanceAsync(row);
        if (!loading && ShowsDeliveryFields && !grDateEdited)
        {
            // The generated GrDate setter fires OnGrDateChanged inside this assignment, so the
            // flag keeps that sync from counting as a user edit.
            syncingGrDate = true;
            GrDate = value;
            syncingGrDate = false;
        }
    }

    partial void OnGrDateChanged(DateTime? value)
    {
        // After a manual edit, GrDate stops following DocDate.
        if (!loading && !syncingGrDate) grDateEdited = true;
    }

    partial void OnPiNoChanged(string? value) => QueueDuplicateRefCheck();

}
