using CommunityToolkit.Mvvm.ComponentModel;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Ui.ViewModels;

public partial class StockJournalRowVm : ObservableObject
{
    [ObservableProperty] private Item? selectedItem;
    [ObservableProperty] private decimal bags;
    [ObservableProperty] private decimal packQty;
    [ObservableProperty] private decimal qty;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private decimal amount;

    /// The share of BaseQty this row stands for. A typed share scales Qty against BaseQty;
    /// a measured share is stored without rescaling.
    [ObservableProperty] private decimal sharePct;

    internal decimal BaseQty;          // what SharePct is measured against
    internal bool Updating;            // suppress per-cell recompute while a bag default is being applied
    private bool settingShare;         // likewise while a share write is in flight

    // Bags and packing are the drivers: Qty follows from them, and Amount follows Qty.
    private void RecomputeQty()
    {
        if (Updating || SelectedItem == null) return;
        // Setting Updating keeps re-entrant RecomputeQty calls from recursing while Qty changes;
        // Amount still reprices through OnQtyChanged.
        Updating = true;
        Qty = DocumentCalculator.ComputeQty(Bags, PackQty, SelectedItem.Unit.ConversionOp, SelectedItem.Unit.ConversionFactor, 0m);
        Updating = false;
    }
    private void Reprice() => Amount = MoneyMath.Round2(Qty * Rate);

    /// <summary>
    /// Set a quantity that need not correspond to whole bags. The bags are derived from the
    /// quantity while recomputing is suppressed, so the quantity is not rewritten, and Qty is
    /// set after. No item or a packing of zero falls back to storing the qty alone.
    /// </summary>
    internal void SetScaledQty(decimal qty)
    {
        if (SelectedItem is { } item && PackQty != 0)
        {
            var bags = DocumentCalculator.ComputeBags(qty, PackQty, item.Unit.ConversionOp, item.Unit.ConversionFactor);
            // A zero bag result leaves Bags unchanged rather than clearing it.
            if (bags != 0)
            {
                // Updating blocks RecomputeQty, so the bags write cannot overwrite qty with a
                // whole-bag figure; qty is then stored exactly below.
                try { Updating = true; Bags = bags; }            // suppress RecomputeQty's rewrite of qty
                finally { Updating = false; }
            }
        }
        Qty = qty;
    }

    /// Store a share - but only when it moved, compared to two decimals. A share stored here
    /// does not rescale Qty.
    private void ShowShare(decimal percent)
    {
        // Comparing at two decimals avoids rewriting the share for sub-cent drift, which would
        // raise change notifications on every measure.
        if (MoneyMath.Round2(SharePct) == MoneyMath.Round2(percent)) return;
        settingShare = true;
        try { SharePct = MoneyMath.Round2(percent); }
        finally { settingShare = false; }
    }

    /// <summary>
    /// This position measured against its base, and the share stored to match.
    /// </summary>
    internal void MeasureAgainst(decimal baseQty)
    {
        BaseQty = baseQty;
        ShowShare(MillingShare.Percent(Qty, baseQty));
    }

    /// <summary>
    /// Set a new base. Without a base, a row holding a quantity shows a zero share. Otherwise a
    /// non-zero share rescales Qty when asked to, or when there is no quantity yet; in every
    /// other case the share is measured from the quantity.
    /// </summary>
    internal void Rebase(decimal baseQty, bool shareDrives)
    {
        BaseQty = baseQty;
        if (baseQty <= 0)
        {
            // A zero share is stored only for a row holding a quantity; an empty row keeps its
            // typed share for a later base.
            if (Qty != 0) ShowShare(0);
            return;
        }
        // A typed share wins only when the caller asks or there is no quantity to measure;
        // otherwise an entered quantity would be overwritten by the scaled one.
        if (SharePct != 0 && (shareDrives || Qty == 0))
            SetScaledQty(MillingShare.Scale(baseQty, SharePct));
        else
            ShowShare(MillingShare.Percent(Qty, baseQty));
    }

    /// <summary>
    /// Rate, Amount and PackQty are not considered, so a row with only those set counts as empty.
    /// </summary>
    public bool IsEmpty => SelectedItem == null && Bags == 0 && Qty == 0;

    partial void OnSelectedItemChanged(Item? value)
    {
        if (value == null || Updating) return;
        // A packing already entered is kept; the item default fills only a zero packing.
        if (PackQty == 0) PackQty = value.DefaultPackQty;
        RecomputeQty();
    }
    partial void OnBagsChanged(decimal value) => RecomputeQty();
    partial void OnPackQtyChanged(decimal value) => RecomputeQty();
    partial void OnQtyChanged(decimal value) => Reprice();
    partial void OnRateChanged(decimal value) => Reprice();

    partial void OnSharePctChanged(decimal value)
    {
        // settingShare stops a measured share from rescaling Qty; without it ShowShare would feed
        // back into SetScaledQty.
        if (settingShare || Updating || BaseQty <= 0) return;
        SetScaledQty(MillingShare.Scale(BaseQty, value));
    }
}
