using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One row of the bill: an item with Bags / Pack / Qty / Rate, a discount, loss-gain
/// and moisture, and the line GST. <see cref="ApplyItemGst"/> seeds
/// the GST fields from the chosen item's rules.
/// </summary>
public partial class GoodsLineVm : ObservableObject
{
    /// <summary>The persisted InvoiceLine this row came from — set only when an old
    /// invoice is being edited; null for lines you have just added in this session.</summary>
    public long? SourceLineId { get; set; }

    /// <summary>Market fee setting of the chosen item.</summary>
    public LevySlab? MarketFeeSlab { get; set; }

    /// <summary>HRDF setting of the chosen item.</summary>
    public LevySlab? HrdfSlab { get; set; }

    /// <summary>Labour setting of the chosen item (per-bag / per-quintal).</summary>
    public LabourRate? Labour { get; set; }

    /// <summary>The item's additional-charge rules, keyed by charge id.</summary>
    public IReadOnlyDictionary<long, ChargeRule>? ChargeRules { get; set; }

    /// <summary>Resolves an item's charge rules by item id.</summary>
    public Func<long, IReadOnlyDictionary<long, ChargeRule>>? RulesOfItem { get; set; }

    /// <summary>Copies the chosen item's MFPR / HRDF / Labour settings onto the line.</summary>
    public void ApplyItemLevySlabs()
    {
        MarketFeeSlab = SelectedItem is null ? null
            : new LevySlab(SelectedItem.MarketFeeEnabled, SelectedItem.MarketFeeRate,
                           SelectedItem.MarketFeeUpto, SelectedItem.MarketFeeElsePerQtl);
        HrdfSlab = SelectedItem is null ? null
            : new LevySlab(SelectedItem.HrdfEnabled, SelectedItem.HrdfRate,
                           SelectedItem.HrdfUpto, SelectedItem.HrdfElsePerQtl);
        Labour = SelectedItem is null ? null
            : new LabourRate(SelectedItem.LabourEnabled, SelectedItem.LabourPerBag,
                             SelectedItem.LabourPerQty, SelectedItem.LabourFixed);
        // ChargeRules stays null when RulesOfItem has not been supplied.
        ChargeRules = SelectedItem is null ? null : RulesOfItem?.Invoke(SelectedItem.Id);
    }

    /// <summary>The line's expiry date, as shown in the Expiry cell (dd-MM-yyyy).</summary>
    public string? ExpiryText
    {
        get => ExpiryDate?.ToString("dd-MM-yyyy");
        set
        {
            var d = ParseExpiry(value);
            // A blank cell clears the date. Unparseable text keeps the old date, and re-raising
            // ExpiryText makes the cell show the old value again.
            if (d is not null || string.IsNullOrWhiteSpace(value)) ExpiryDate = d;
            else OnPropertyChanged(nameof(ExpiryText));
        }
    }

    // Forgiving entry: 31042025, 31-4-2025, 31/04/25, and the month-only forms
    // 4-25 / 04/2025 / apr 25 (→ the last day of that month).
    private static DateOnly? ParseExpiry(string? text)
    {
        // Blank input yields null, which the ExpiryText setter treats as clearing the date rather
        // than as a failed parse.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        // All-digit input gets dashes inserted so it matches the formats below. For example,
        // 15062025 becomes 15-06-2025, and 0425 becomes 04-25, which is read as a month form.
        if (s.All(char.IsDigit))
            s = s.Length switch
            {
                8 => $"{s[..2]}-{s[2..4]}-{s[4..]}",
                6 => int.TryParse(s[..2], out var firstPair) && firstPair >= 1 && firstPair <= 12
                     && !(int.TryParse(s[2..4], out var middlePair) && middlePair >= 1 && middlePair <= 12)
                        ? s[..2] + "-" + s[2..]
                        : $"{s[..2]}-{s[2..4]}-{s[4..]}",
                4 => s[..2] + "-" + s[2..],
                _ => s,
            };

        // Full dates first, then the month-only forms.
        string[] dayFormats = ["dd-MM-yyyy", "dd/MM/yyyy", "d-M-yyyy", "d/M/yyyy",
                               "dd-MM-yy", "dd/MM/yy", "d-M-yy", "d/M/yy"];
        // Day formats are tried before month formats so that a full date is never cut down to a
        // month-end date.
        foreach (var f in dayFormats)
            if (DateOnly.TryParseExact(s, f, null, System.Globalization.DateTimeStyles.None, out var d))
                return d;

        string[] monthFormats = ["MM-yyyy", "MM/yyyy", "M-yyyy", "M/yyyy", "MMM-yyyy",
                                 "MMM yyyy", "MM-yy", "MM/yy", "M-yy", "M/yy", "MMM-yy", "MMM yy"];
        // A month-only entry resolves to that month's last day. For example, 04-2025 gives 30
        // April 2025 and 2-2024 gives 29 February 2024.
        foreach (var f in monthFormats)
            if (DateTime.TryParseExact(s, f, null, System.Globalization.DateTimeStyles.None, out var my))
                return DateOnly.FromDateTime(new DateTime(my.Year, my.Month, DateTime.DaysInMonth(my.Year, my.Month)));

        // The last fallback parses with the current culture, so the accepted forms depend on the
        // machine's regional settings.
        return DateTime.TryParse(s, out var dt) ? DateOnly.FromDateTime(dt) : null;
    }

    public ObservableCollection<ItemBatch> BatchOptions { get; } = new();

    // Guard flag — item/slab pickers set several props in one go (the _updating pattern).
    internal bool Updating;

    [ObservableProperty] private Item? selectedItem;
    [ObservableProperty] private decimal bags;
    [ObservableProperty] private decimal packQty;
    [ObservableProperty] private decimal extraQty;
    [ObservableProperty] private decimal qty;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private string? description;
    [ObservableProperty] private decimal discountPct;
    [ObservableProperty] private decimal discountAmount;
    [ObservableProperty] private decimal lossGain;
    [ObservableProperty] private decimal moisture;
    [ObservableProperty] private decimal cgstRate;
    [ObservableProperty] private decimal sgstRate;
    [ObservableProperty] private decimal igstRate;
    [ObservableProperty] private decimal gstRate;
    [ObservableProperty] private decimal amount;
    [ObservableProperty] private decimal cgstAmount;
    [ObservableProperty] private decimal sgstAmount;
    [ObservableProperty] private decimal igstAmount;
    [ObservableProperty] private decimal lineTotal;
    [ObservableProperty] private Party? farmer;
    [ObservableProperty] private Party? buyer;
    [ObservableProperty] private bool isOutput;   // a *finished* (output) line, not raw input

    // The Entry screen's per-line detail columns (Gate pass / Remark / Coupon / Comm.Ag /
    // Form I / Stack) — free-text.
    [ObservableProperty] private string? gatePassNo;
    [ObservableProperty] private string? remark;
    [ObservableProperty] private string? couponNo;
    [ObservableProperty] private string? commissionAgent;
    [ObservableProperty] private string? formINo;
    [ObservableProperty] private string? stackNo;

    // The line's lot / expiry.
    [ObservableProperty] private string? batchNo;
    [ObservableProperty] private DateOnly? expiryDate;

    // The selected batch — choosing one copies its batch number and expiry onto the line.
    [ObservableProperty] private ItemBatch? selectedBatch;

    partial void OnSelectedBatchChanged(ItemBatch? value)
    {
        // Clearing the batch leaves the current batch number and expiry on the line.
        if (value is null) return;
        BatchNo = value.BatchNo;
        ExpiryDate = value.Expiry;
    }

    [ObservableProperty] private bool isInterState;   // GST split resolved per-line (per the bill's place of supply)
    [ObservableProperty] private bool qtyEnteredDirectly; // suppress Bags/Pack auto-compute

    /// <summary>
    /// Toggling interstate re-seeds every rate from the item, overwriting any rates typed on the
    /// line.
    /// </summary>
    partial void OnIsInterStateChanged(bool value) { ApplyItemGst(); }

    // Recompute Qty whenever the inputs change. Guarded against item-set loops.
    partial void OnSelectedItemChanged(Item? value)
    {
        // Clearing the item returns early, so the GST rates, levy slabs and Qty from the previous
        // item stay on the line.
        if (value is null || Updating) return;
        // A pack size already entered is kept. The item's default fills it only when it is 0.
        if (PackQty == 0) PackQty = value.DefaultPackQty;
        // GST and the slabs are applied before Qty is recomputed. RecomputeQty needs
        // SelectedItem's unit, which is already set at this point.
        ApplyItemGst();
        ApplyItemLevySlabs();
        RecomputeQty();
    }
    partial void OnBagsChanged(decimal value) { RecomputeQty(); }
    partial void OnPackQtyChanged(decimal value) { RecomputeQty(); }
    partial void OnExtraQtyChanged(decimal value) { RecomputeQty(); }

    /// <summary>
    /// Rate inclusive of the GST percentage entered on the line: Rate × (1 + GST/100),
    /// rounded to two places. Setting it takes the tax back out and stores the result
    /// as Rate.
    /// </summary>
    public decimal RateIncTax
    {
        // With Rate 100 and GST 5, this gives 105.00. Setting 105 stores Rate 100.00. Because both
        // directions round, a typed inclusive rate can come back a paisa off.
        get => MoneyMath.Round2(Rate * (1 + GstRate / 100m));
        set
        {
            var factor = 1 + GstRate / 100m;
            // The factor is 0 only when GST is -100. In that case the value is stored unchanged to
            // avoid a division by zero.
            var noTax = factor == 0 ? value : MoneyMath.Round2(value / factor);
            // When the rounded Rate is unchanged, RateIncTax is still raised so the cell shows the
            // normalised value instead of what was typed.
            if (noTax != Rate) Rate = noTax;   // fires OnRateChanged → PropertyChanged
            else OnPropertyChanged(nameof(RateIncTax));
        }
    }

    partial void OnRateChanged(decimal value) { OnPropertyChanged(nameof(RateIncTax)); }

    /// <summary>Keeps GstRate = CGST + SGST.</summary>
    partial void OnCgstRateChanged(decimal value) { SyncGst(); }
    partial void OnSgstRateChanged(decimal value) { SyncGst(); }

    partial void OnGstRateChanged(decimal value) { OnPropertyChanged(nameof(RateIncTax)); }

    partial void OnExpiryDateChanged(DateOnly? value) { OnPropertyChanged(nameof(ExpiryText)); }

    // Changes while item-driven GST recompute are ignored (no feedback loop).
    private void SyncGst()
    {
        // While ApplyItemGst holds Updating, edits to CGST or SGST do not touch GstRate.
        if (Updating) return;
        Updating = true;
        GstRate = CgstRate + SgstRate;
        Updating = false;
    }

    /// <summary>
    /// Seeds the line's GST fields from the chosen item's CGST/SGST. An interstate
    /// (IGST) bill uses the intrastate rate combined into the IGST field instead of
    /// the CGST/SGST split. GstRate (= CGST+SGST, or IGST) then drives every amount calc.
    /// </summary>
    public void ApplyItemGst()
    {
        // A nested call made while the item-set sequence is running is ignored. This guard also
        // stops the CGST/SGST setters from re-entering SyncGst.
        if (Updating || SelectedItem is null) return;
        Updating = true;
        var total = SelectedItem.CgstRate + SelectedItem.SgstRate;
        if (IsInterState)
        {
            IgstRate = total;
            CgstRate = 0m;
            SgstRate = 0m;
        }
        else
        {
            CgstRate = SelectedItem.CgstRate;
            SgstRate = SelectedItem.SgstRate;
            IgstRate = 0m;
        }
        // GstRate is set directly because SyncGst is skipped while Updating is set. On an
        // interstate line CGST and SGST are 0, and their sum would wipe the rate.
        GstRate = total;
        Updating = false;
    }

    // True only on an untouched row: no item chosen and no Bags, Qty or Rate entered.
    public bool IsEmpty => SelectedItem is null && Bags == 0 && Qty == 0 && Rate == 0;

    // Qty = (Bags × PackQty ÷ Conversion) + Extra Qty — computed only when the user has not
    // entered Qty directly.
    private void RecomputeQty()
    {
        // Once Qty is entered directly, Bags, PackQty and ExtraQty no longer change it.
        if (Updating || QtyEnteredDirectly || SelectedItem is null) return;
        // Setting Qty under the guard keeps the Bags/Pack handlers from re-entering this method.
        Updating = true;
        // Qty uses the item's unit conversion.
        Qty = DocumentCalculator.ComputeQty(Bags, PackQty, SelectedItem.Unit.ConversionOp,
                                            SelectedItem.Unit.ConversionFactor, ExtraQty);
        Updating = false;
    }
}
