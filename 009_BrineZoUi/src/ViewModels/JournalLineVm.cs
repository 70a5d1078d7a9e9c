/*
 * Holds one editable journal line for UI binding and keeps debit and credit exclusive, so that a
 * nonzero amount on either side zeroes the other.
 */
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels
{
    public partial class JournalLineVm : ObservableObject
    {
        public decimal BalanceBefore { get; set; }
        public bool HasBalance { get; set; }
        /// <summary>
        /// Remark text does not count toward emptiness.
        /// </summary>
        public bool IsEmpty => SelectedAccount == null && Debit == 0 && Credit == 0;

        [ObservableProperty] private Account? selectedAccount;
        [ObservableProperty] private decimal debit;
        [ObservableProperty] private decimal credit;
        [ObservableProperty] private string remark;
        [ObservableProperty] private string balanceText = "";
        [ObservableProperty] private string balanceAfterText = "";

        /// <summary>
        /// Set while one handler clears the opposite amount. For example, entering Debit 50 sets
        /// Credit to 0, and the Credit handler then returns at once.
        /// </summary>
        private bool syncing;
        partial void OnDebitChanged(decimal value)
        {
            // Zero is ignored so that clearing Debit leaves an existing Credit untouched.
            if (syncing || value == 0) return;
            syncing = true;
            Credit = 0;
            syncing = false;
        }

        partial void OnCreditChanged(decimal value)
        {
            if (syncing || value == 0) return;
            syncing = true;
            Debit = 0;
            syncing = false;
        }
    }
}
