using BrineZo.Domain.Entities;
using BrineZo.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

/// <summary>
///     One editable cash book row of the book-keeping editor: account +
///     amount + remark, plus the balance before / after the row.
/// </summary>
public partial class CashBookRowVm : ObservableObject
{
    [ObservableProperty]
    private Account? account;

    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private string? remark;

    [ObservableProperty]
    private string balanceText = "";

    [ObservableProperty]
    private string balanceAfterText = "";

    /// <summary>
    /// Plain properties raise no change notification, unlike the generated ones above, so the view
    /// does not refresh when these change.
    /// </summary>
    public decimal BalanceBefore { get; set; }

    public bool HasBalance { get; set; }

    /// <summary>Origin tag of the row.</summary>
    public string? Source { get; set; }

    /// <summary>True when the row carries nothing worth saving.</summary>
    public bool IsEmpty => Account is null && Amount == decimal.Zero;
}
