using CommunityToolkit.Mvvm.ComponentModel;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// <summary>One Dr/Cr line row of the voucher entry grid.</summary>
public partial class VoucherLineVm : ObservableObject
{
    [ObservableProperty] private Account? selectedAccount;
    /// <summary>
    /// Together with a null account, a zero amount makes IsEmpty true.
    /// </summary>
    [ObservableProperty] private decimal amount;
    [ObservableProperty] private string? remark;

    // Live balance figures (before this line / after it).
    [ObservableProperty] private string balanceText = "";
    /// <summary>
    /// Paired with BalanceText, this shows the balance after the line is applied.
    /// </summary>
    [ObservableProperty] private string balanceAfterText = "";
    /// <summary>
    /// These two are plain properties and raise no change notification when set.
    /// </summary>
    public decimal BalanceBefore { get; set; }
    public bool HasBalance { get; set; }

    /// <summary>True when no account is picked and the amount is zero.</summary>
    public bool IsEmpty => SelectedAccount == null && Amount == 0;
}
