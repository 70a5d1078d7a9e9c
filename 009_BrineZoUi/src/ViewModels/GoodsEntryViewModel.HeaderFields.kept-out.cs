// Kept out: members repeated from GoodsEntryViewModel.cs, which declares them once.
namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel
{

    /// <summary>
    /// The toolkit generates a property from each [ObservableProperty] field with its first letter
    /// capitalised (cashPaid becomes CashPaid). That property raises PropertyChanged only when the
    /// value really changes. Bindings and code use the property, not the field.
    /// </summary>
    [ObservableProperty] decimal cashPaid;
    [ObservableProperty] private Item? selectedPackingMaterial;

    [ObservableProperty]
    private bool commissionOnExpenses;

    [ObservableProperty]
    private string docNoDisplay;

    /// <summary>
    /// Until it is assigned, DocDate holds default(DateTime), and the Nullable dates hold null.
    /// </summary>
    [ObservableProperty] DateTime docDate;
    [ObservableProperty] Party? selectedParty;
    [ObservableProperty] Account? selectedCashAccount;
    [ObservableProperty] private Account? selectedGoodsLedger;
    [ObservableProperty] string? selectedSubType;
    [ObservableProperty] string? piNo;
    [ObservableProperty] string? poNo;
    [ObservableProperty] string? docTime;
    [ObservableProperty] string? ewayBillNo;
    [ObservableProperty] string? irn;
    [ObservableProperty] string? againstRef;
    [ObservableProperty] string? linkedDocNo;
    [ObservableProperty] string? vehicleNo;
    [ObservableProperty] string? grNo;
    [ObservableProperty] DateTime? grDate;
    [ObservableProperty] string? deliverAt;
    [ObservableProperty] string? form38No;
    [ObservableProperty] DateTime? dueDate;
    [ObservableProperty] string? narration;
    [ObservableProperty] string? agentName;
    [ObservableProperty] private bool packingMaterialTransfer;
    [ObservableProperty] private string accountBalanceText;
}
