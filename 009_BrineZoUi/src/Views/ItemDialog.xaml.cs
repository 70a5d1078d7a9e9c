using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Create/edit a commodity. The commodity's own charge rules are edited right
/// here – no separate rule screen. The user adds a condition (any listed
/// ChargeType) via the Condition dropdown.
/// </summary>
public partial class ItemDialog : Window
{
    private List<ChargeType> chargeHeads = new();

    /// <summary>The commodity's conditions.</summary>
    private readonly ObservableCollection<ItemRuleRowVm> ruleRows = new();

    public ItemDialog(List<Unit> units, bool groupEnabled, IReadOnlyList<string> groups,
                      string? prefillName = null, string? prefillHsn = null)
    {
        InitializeComponent();
        UnitBox.ItemsSource = units;
        UnitBox.SelectedItem = units.FirstOrDefault(u => u.UqcCode == "QTL"
                               || u.Name.StartsWith("Quintal", System.StringComparison.OrdinalIgnoreCase))
                               ?? units.FirstOrDefault();
        // Prefilled text is trimmed and passed through TitleCaseText.AsTyped; a blank or
        // whitespace prefill leaves the box untouched.
        if (!string.IsNullOrWhiteSpace(prefillName)) NameBox.Text = TitleCaseText.AsTyped(prefillName.Trim());
        if (!string.IsNullOrWhiteSpace(prefillHsn)) HsnBox.Text = prefillHsn.Trim();
        UnitBox.SelectionChanged += (_, _) =>
        {
            // A piece-counted commodity whose pack is still 0 gets 1 – an unedited 0
            // reads as zero units when the item is picked.
            if (UnitBox.SelectedItem is Unit u && u.UqcCode == "PCS" && ParseOrZero(PackBox.Text) == 0)
                PackBox.Text = "1";
        };
        MaterialBox.ItemsSource = MaterialTypes.All;
        MaterialBox.SelectedItem = "Commodity";
        GroupBox.ItemsSource = groups;
        if (!groupEnabled) GroupPanel.Visibility = Visibility.Collapsed;

        TaxTypeBox.ItemsSource = GstNatures.All;
        TaxTypeBox.SelectedItem = "Exempt";
        TaxTypeBox.SelectionChanged += (_, _) => ApplyTaxType();
        // "Tax %" is the total; CGST and SGST below it are its halves, recomputed only while taxable.
        IgstBox.TextChanged += (_, _) => { if (IsTaxable) SyncHalves(); };
        // Runs once here so the boxes start locked and zeroed for the default "Exempt" before any
        // selection change fires.
        ApplyTaxType();
        CommodityChargesChk.Checked += (_, _) => ApplyCommodityCharges();
        CommodityChargesChk.Unchecked += (_, _) => ApplyCommodityCharges();
        ApplyCommodityCharges();

        RuleList.ItemsSource = ruleRows;
        // Must follow binding RuleList, since it reads ruleRows to decide which heads can still be
        // added.
        LoadChargeHeads();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>The "add a condition" list: the commodity charge heads.</summary>
    private void LoadChargeHeads()
    {
        // The dialog builds synchronously, so the async call is blocked on; any failure leaves an
        // empty head list and the add row stays hidden.
        try { chargeHeads = AppServices.Masters.GetPerQuantityChargeTypesAsync().GetAwaiter().GetResult(); }
        catch { chargeHeads = new List<ChargeType>(); }
        RefreshAddList();
    }

    /// <summary>Only heads not already in the list can be "added" again.</summary>
    private void RefreshAddList()
    {
        var listed = ruleRows.Select(r => r.ChargeTypeId).ToHashSet();
        var rest = chargeHeads.Where(h => !listed.Contains(h.Id)).ToList();
        AddHeadBox.ItemsSource = rest;
        AddHeadBox.SelectedItem = rest.FirstOrDefault();
        // Re-evaluated after every list change, because the add row shows only while heads remain
        // to add.
        ApplyCommodityCharges();
    }

    private void LoadRules(long itemId)
    {
        List<ItemChargeRule> rules;
        // A failed load leaves the rows empty, so the edit constructor sees no rules and turns the
        // charges switch off.
        try { rules = AppServices.Masters.GetItemRulesAsync(itemId).GetAwaiter().GetResult(); }
        catch { return; }

        var byId = chargeHeads.ToDictionary(h => h.Id);
        var order = chargeHeads.Select((h, i) => (h.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Rows follow the charge-head list order, with unknown heads last (int.MaxValue), and then
        // by side within a head.
        foreach (var rule in rules.OrderBy(r => order.TryGetValue(r.ChargeTypeId, out var i)
                                                    ? i : int.MaxValue)
                                  .ThenBy(r => r.Side))
        {
            // A disabled, all-zero rule is dead data – skip it.
            if (!rule.Enabled && rule.Pct == 0 && rule.Upto == 0
                && rule.PerQtl == 0 && rule.PerUnit == 0 && rule.PerQty == 0 && rule.Fixed == 0)
                continue;
            // A rule whose head is missing from the usable list is looked up across all charge
            // types; if that also fails the rule is dropped.
            var ct = byId.TryGetValue(rule.ChargeTypeId, out var head) ? head : LookUpHead(rule.ChargeTypeId);
            if (ct is null) continue;
            ruleRows.Add(new ItemRuleRowVm(ct, rule));
        }
        RefreshAddList();
    }

    /// <summary>A condition whose ChargeType is not in the usable list (rare) – look it up.</summary>
    private static ChargeType? LookUpHead(long id)
    {
        // Blocks on the async call like the other loads; any exception is reported as "not found".
        try { return AppServices.Masters.GetChargeTypesAsync().GetAwaiter().GetResult()
                    .FirstOrDefault(c => c.Id == id); }
        catch { return null; }
    }

    private void AddCondition_Click(object sender, RoutedEventArgs e)
    {
        if (AddHeadBox.SelectedItem is not ChargeType ct) return;
        ruleRows.Add(new ItemRuleRowVm(ct, null));
        RefreshAddList();
    }

    /// <summary>These rules (figures only) for an existing item.</summary>
    public List<ItemChargeRule> RulesFor(long itemId) => CommodityCharges
        ? ruleRows.Where(r => r.HasFigures).Select(r => r.ToRule(itemId)).ToList() : new();

    /// <summary>A condition's first-side row, by code.</summary>
    private ItemRuleRowVm? Row(string code) => ruleRows.FirstOrDefault(r => r.Code == code && r.Side == ChargeSide.Both);

    // ── charge masking: only the available charges are captured ──────────────
    /// <summary>"Apply commodity charges" – the master switch; off hides the condition rows.</summary>
    private void ApplyCommodityCharges()
    {
        bool on = CommodityChargesChk.IsChecked == true;
        CommodityChargeRows.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        AddRow.Visibility = on && AddHeadBox.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoHeadsNote.Visibility = on && chargeHeads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The switch state of a condition – false when commodity charges are off.</summary>
    private bool IsOn(string code)
        => CommodityCharges && Row(code) is { Enabled: true, HasFigures: true };

    #region Tax % split
    /// <summary>Only a Taxable commodity has an editable "Tax %".</summary>
    private bool IsTaxable => TaxTypeBox.SelectedItem as string == "Taxable";

    /// <summary>Set the lock: only a taxable commodity's Tax % is editable, split in two from it.</summary>
    private void ApplyTaxType()
    {
        bool taxable = IsTaxable;
        IgstBox.IsEnabled = taxable;            // "Tax %" – the only editable rate
        // Returns before zeroing, so a taxable commodity keeps its entered Tax % and only the
        // halves are rewritten.
        if (taxable) { SyncHalves(); return; }  // halves follow Tax %
        IgstBox.Text = "0";                     // exempt: nothing to calculate
        CgstBox.Text = "0";
        SgstBox.Text = "0";
    }

    /// <summary>Recompute CGST = SGST = half of Tax % (taxable only).</summary>
    private void SyncHalves()
    {
        // For example, Tax % 5 gives CGST 2.5 and SGST 2.5; text that does not parse counts as 0
        // and gives 0.
        decimal half = ParseOrZero(IgstBox.Text) / 2;
        // "0.###" keeps up to three decimals, so 0.25 / 2 = 0.125 shows in full and 18 / 2 shows
        // as "9".
        CgstBox.Text = half.ToString("0.###");
        SgstBox.Text = half.ToString("0.###");
    }
    #endregion

    /// <summary>Edit mode – pre-fills every field from the existing commodity.</summary>
    public ItemDialog(List<Unit> units, bool groupEnabled, IReadOnlyList<string> groups, Item existing)
        : this(units, groupEnabled, groups)
    {
        Title = "Edit Commodity - " + existing.Name;
        NameBox.Text = existing.Name;
        UnitBox.SelectedItem = units.FirstOrDefault(u => u.Id == existing.UnitId);
        MaterialBox.SelectedItem = existing.MaterialType ?? "Commodity";
        GroupBox.Text = existing.ItemGroup;
        HsnBox.Text = existing.HsnCode;
        // Tax % comes from IGST when it is positive, otherwise from CGST + SGST; for example 2.5 +
        // 2.5 gives 5.
        IgstBox.Text = (existing.IgstRate > 0 ? existing.IgstRate : existing.CgstRate + existing.SgstRate).ToString("0.###");
        // A stored record with no nature opens as Taxable, unlike the "Exempt" default for a new
        // commodity.
        TaxTypeBox.SelectedItem = string.IsNullOrWhiteSpace(existing.GstNature) ? "Taxable" : existing.GstNature;
        // Called again after setting the nature so the lock and halves match it, even when the
        // selection did not change.
        ApplyTaxType();
        LoadRules(existing.Id);
        // The switch starts on only when at least one condition row survived loading.
        CommodityChargesChk.IsChecked = ruleRows.Count > 0;
        ApplyCommodityCharges();
        PackBox.Text = existing.DefaultPackQty.ToString("0.##");
        MarketRateBox.Text = existing.MarketRate.ToString("0.##");
    }

    public string ItemName => NameBox.Text.Trim();
    public long UnitId => (UnitBox.SelectedItem as Unit)?.Id ?? 0;
    public string? MaterialType => MaterialBox.SelectedItem as string;
    public string? ItemGroup => GroupBox.Text;
    public string? Hsn => HsnBox.Text;
    /// <summary>The commodity GST nature – chosen explicitly, never implied by the rates.</summary>
    public string GstNature => TaxTypeBox.SelectedItem as string ?? "Taxable";
    public decimal Cgst => ParseOrZero(CgstBox.Text);
    public decimal Sgst => ParseOrZero(SgstBox.Text);
    public decimal Igst => ParseOrZero(IgstBox.Text);

    /// <summary>The switch – only charges this commodity actually has are captured.</summary>
    private bool CommodityCharges => CommodityChargesChk.IsChecked == true;

    /// <summary>
    /// The market fee is A = rate, B = upto and C = else-per-quintal of its first-side row; a
    /// missing row yields 0.
    /// </summary>
    public decimal MarketFee => ParseOrZero(Row("MARKET_FEE")?.A);
    public bool MarketFeeEnabled => IsOn("MARKET_FEE");
    public decimal MarketFeeUpto => ParseOrZero(Row("MARKET_FEE")?.B);
    public decimal MarketFeeElsePerQtl => ParseOrZero(Row("MARKET_FEE")?.C);
    public decimal Hrdf => ParseOrZero(Row("HRDF")?.A);
    public bool HrdfEnabled => IsOn("HRDF");
    public decimal HrdfUpto => ParseOrZero(Row("HRDF")?.B);
    public decimal HrdfElsePerQtl => ParseOrZero(Row("HRDF")?.C);

    /// <summary>LABOUR is a charge like any other, with the chargeable labour figures.</summary>
    public bool LabourEnabled => IsOn("LABOUR");
    public decimal LabourPerBag => ParseOrZero(Row("LABOUR")?.A);
    public decimal LabourPerQty => ParseOrZero(Row("LABOUR")?.B);
    public decimal LabourFixed => ParseOrZero(Row("LABOUR")?.C);

    public decimal DefaultPack => ParseOrZero(PackBox.Text);
    public decimal MarketRate => ParseOrZero(MarketRateBox.Text);

    private static decimal ParseOrZero(string? text)
        => decimal.TryParse(text, out var v) ? v : 0m;

    /// <summary>
    /// Single-shot dialog (host leaves SaveHandler null) → DialogResult true and close.
    /// Rapid-entry (host assigns SaveHandler) → validate and hand off, clear the
    /// form, focus Name again, show the running count; the dialog stays open.
    /// </summary>
    public System.Func<ItemDialog, System.Threading.Tasks.Task<bool>>? SaveHandler;
    private int savedCount;

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // UnitId is 0 when no unit is selected, which blocks saving the same as an empty name.
        if (ItemName.Length == 0 || UnitId == 0)
        {
            MessageBox.Show("Name and unit are required.", "Ralbevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // In single-shot mode setting DialogResult closes the dialog; the host then reads the
        // properties.
        if (SaveHandler is null) { DialogResult = true; return; }

        // When the handler returns false the form is left as it is, so the user can correct it and
        // retry.
        if (await SaveHandler(this))
        {
            savedCount++;
            SavedHint.Text = $"✓  Saved ({savedCount}). Enter the next commodity, or press Esc to close.";
            // Only name and HSN are cleared; unit, tax, pack, rate and conditions carry over to
            // the next entry.
            NameBox.Clear();
            HsnBox.Clear();
            NameBox.Focus();
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Ctrl+S saves from anywhere in the dialog.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // The task is discarded; SaveAsync reports validation problems itself through a
            // message box.
            _ = SaveAsync();
            return;
        }
        // Alt+X arrives as SystemKey – close the dialog.
        if ((e.Key == Key.X || e.SystemKey == Key.X) && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
