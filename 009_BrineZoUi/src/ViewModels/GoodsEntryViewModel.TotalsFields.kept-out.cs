// Kept out: members repeated from GoodsEntryViewModel.cs, which declares them once.
namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel
{
    [ObservableProperty] private decimal goodsTotal;
    [ObservableProperty] private decimal chargesTotal;
    [ObservableProperty] private decimal commissionRate;
    [ObservableProperty] private decimal commissionAmount;
    [ObservableProperty] private decimal taxTotal;
    [ObservableProperty] private decimal cgstPercent;
    [ObservableProperty] private decimal sgstPercent;
    [ObservableProperty] private decimal igstPercent;
    [ObservableProperty] private decimal cgstTotal;
    [ObservableProperty] private decimal sgstTotal;
    [ObservableProperty] private decimal igstTotal;
    [ObservableProperty] private decimal tcsAmount;
    [ObservableProperty] private decimal tdsAmount;
    [ObservableProperty] private decimal roundOff;
    [ObservableProperty] private decimal grandTotal;
    [ObservableProperty] private decimal totalQty;
    [ObservableProperty] private decimal totalBags;

    /// <summary>Signed balance line under the product table.</summary>
    [ObservableProperty] private string partyBalanceAfterText;

    /// <summary>The commodity's running balance under the product table.</summary>
    [ObservableProperty] private string commodityBalance;

    [ObservableProperty] private bool applyTcs;

    [ObservableProperty] private bool applyTds;

    [ObservableProperty] private string taxSummary = "";

    /// <summary>The selected supply type's name.</summary>
    [ObservableProperty] private string supplyTypeLabel = "Variable";
    [ObservableProperty] private string amountWords = "";
    [ObservableProperty] private bool isBusy;

    /// <summary>True once a voucher arrived from Form J.</summary>
    [ObservableProperty] private bool fetchedFromFormJ;
    /// <summary>The cash customer's name.</summary>
    [ObservableProperty] private string cashCustomerName = "";
    /// <summary>The cash customer's one-line address.</summary>
    [ObservableProperty] private string cashCustomerAddress = "";
    [ObservableProperty] private bool printCalcDetail;
    private IRelayCommand? addLineCommand;
    /// <summary>
    /// Created on first use and then reused, so bindings always see the same command instance.
    /// </summary>
    public IRelayCommand AddLineCommand => addLineCommand ??= new RelayCommand(AddLine);

    private IRelayCommand? selectSelfPartyCommand;
    public IRelayCommand SelectSelfPartyCommand => selectSelfPartyCommand ??= new RelayCommand(SelectSelfParty);
}
