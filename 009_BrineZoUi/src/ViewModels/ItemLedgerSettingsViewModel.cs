/*
 * Editable per-item charge rows are built from a charge head and its optional stored rule, and
 * turned back into rules with ToRule. Text inputs A, B and C stand for Pct, Upto and PerQtl under
 * Slab, and for PerUnit, PerQty and Fixed under AddUp. Changing Mode or Side also refreshes the
 * computed labels and selections bound to them. A separate journal row holds an account, amount,
 * remark and balance display text.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui.ViewModels;

public sealed record ModeChoice(ChargeRuleMode Value, string Text);
public sealed record SideChoice(ChargeSide Value, string Text);

/// <summary>One charge's rule row. Editable inputs: mode, side, A/B/C text. Display columns
/// A/B/C are hardcoded per mode so a % row never shows a qty and a per-unit row never shows %
/// (their stored units differ — never show one under the other's header).</summary>
public partial class ItemRuleRowVm : ObservableObject
{
    public long ChargeTypeId { get; }
    public string Code { get; }
    public string Name { get; }
    public IReadOnlyList<ModeChoice> Modes { get; } = new[]
    {
        new ModeChoice(ChargeRuleMode.Slab, "% slab"),
        new ModeChoice(ChargeRuleMode.AddUp, "Per unit"),
    };

    /// <summary>
    /// Mode must be one of the two listed values, since First throws when nothing matches; a null
    /// set is ignored and Mode keeps its value.
    /// </summary>
    public ModeChoice SelectedMode
    {
        get => Modes.First(m => m.Value == Mode);
        set { if (value is not null) Mode = value.Value; }
    }

    public IReadOnlyList<SideChoice> Sides { get; } = new[]
    {
        new SideChoice(ChargeSide.Both, "Both"),
        new SideChoice(ChargeSide.Purchase, "Purchase"),
        new SideChoice(ChargeSide.Sale, "Sale"),
    };

    /// <summary>
    /// Side must be one of the three listed values for the getter to find a match; a null set is
    /// ignored.
    /// </summary>
    public SideChoice SelectedSide
    {
        get => Sides.First(s => s.Value == Side);
        set { if (value is not null) Side = value.Value; }
    }

    [ObservableProperty] private bool enabled;
    [ObservableProperty] private ChargeSide side;
    [ObservableProperty] private string a = "0";
    [ObservableProperty] private string b = "0";
    [ObservableProperty] private string c = "0";
    [ObservableProperty] private ChargeRuleMode mode;

    public ItemRuleRowVm(ChargeType head, ItemChargeRule? rule)
    {
        ChargeTypeId = head.Id; Code = head.Code; Name = head.Name;
        // With no stored rule, MARKET_FEE and HRDF heads start as Slab and every other head starts
        // as AddUp.
        Mode = rule?.Mode ?? (head.Code is "MARKET_FEE" or "HRDF"
            ? ChargeRuleMode.Slab : ChargeRuleMode.AddUp);
        Enabled = rule?.Enabled ?? true;
        Side = rule?.Side ?? ChargeSide.Both;
        // Each input reads the stored field for the rule's own mode, so a Slab rule with Pct 2.5
        // shows A as "2.5".
        A = Text(rule is null ? 0 : rule.Mode == ChargeRuleMode.Slab ? rule.Pct : rule.PerUnit);
        B = Text(rule is null ? 0 : rule.Mode == ChargeRuleMode.Slab ? rule.Upto : rule.PerQty);
        C = Text(rule is null ? 0 : rule.Mode == ChargeRuleMode.Slab ? rule.PerQtl : rule.Fixed);
    }

    partial void OnSideChanged(ChargeSide value) => OnPropertyChanged(nameof(SelectedSide));

    /// <summary>
    /// LabelA, LabelB, LabelC and SelectedMode are computed from Mode, so they must be re-notified
    /// here or the bound view keeps stale headers.
    /// </summary>
    partial void OnModeChanged(ChargeRuleMode value)
    {
        OnPropertyChanged(nameof(LabelA));
        OnPropertyChanged(nameof(LabelB));
        OnPropertyChanged(nameof(LabelC));
        OnPropertyChanged(nameof(SelectedMode));
    }

    /// <summary>Hardcoded per-mode column headers.</summary>
    public string LabelA => Mode == ChargeRuleMode.Slab ? "% upto" : "/ Unit";
    public string LabelB => Mode == ChargeRuleMode.Slab ? "else" : "/ Qty";
    public string LabelC => Mode == ChargeRuleMode.Slab ? "per Qntl" : "Fixed";

    /// <summary>True when any of the three figure inputs has a value.</summary>
    public bool HasFigures => Num(A) != 0 || Num(B) != 0 || Num(C) != 0;

    /// <summary>
    /// Only the fields for the current mode get values and the other three are zeroed, so switching
    /// mode before saving discards the old mode's figures.
    /// </summary>
    public ItemChargeRule ToRule(long itemId) => new()
    {
        ItemId = itemId, ChargeTypeId = ChargeTypeId, Side = Side, Enabled = Enabled,
        Mode = Mode,
        Pct = Mode == ChargeRuleMode.Slab ? Num(A) : 0,
        Upto = Mode == ChargeRuleMode.Slab ? Num(B) : 0,
        PerQtl = Mode == ChargeRuleMode.Slab ? Num(C) : 0,
        PerUnit = Mode == ChargeRuleMode.AddUp ? Num(A) : 0,
        PerQty = Mode == ChargeRuleMode.AddUp ? Num(B) : 0,
        Fixed = Mode == ChargeRuleMode.AddUp ? Num(C) : 0,
    };

    /// <summary>
    /// Text that fails to parse with current-culture rules becomes 0, so "abc" or an empty string
    /// saves as zero.
    /// </summary>
    private static decimal Num(string? text) =>
        decimal.TryParse(text, out var v) ? v : 0m;
    /// <summary>
    /// Up to three decimals are kept and trailing zeros dropped, so 2.5000 shows as "2.5" and
    /// 1.23456 as "1.235".
    /// </summary>
    private static string Text(decimal v) => v.ToString("0.###");
}

public partial class JournalBookRowVm : ObservableObject
{
    [ObservableProperty] private Account? account;
    [ObservableProperty] private decimal amount;
    [ObservableProperty] private string? remark;

    /// <summary>Account's current balance, formatted.</summary>
    [ObservableProperty] private string balanceText = "";

    /// <summary>Per-row running balance, formatted.</summary>
    [ObservableProperty] private string balanceAfterText = "";

    /// <summary>Current balance of the row's account.</summary>
    public decimal BalanceBefore { get; set; }

    public bool HasBalance { get; set; }
    public string? Source { get; set; }

    /// <summary>
    /// A row counts as empty only when it has no account and a zero amount; a remark alone does not
    /// make it non-empty.
    /// </summary>
    public bool IsEmpty => Account is null && Amount == 0;
}
