// Kept out: PartyAddress and PartyGstin, which GoodsEntryViewModel.PartyAndLoading.cs declares in full (the chosen bill-to detail first).
namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel
{
    public string PartyAddress => partyDetail?.Address ?? "";
    public string PartyGstin => partyDetail?.Gstin ?? "";
}
