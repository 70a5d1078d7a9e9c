/*
 * Edits the opening stock: each row links its quantity, rate and amount, and the view model totals
 * the rows and saves the filled ones as one document. Each line view model works out its quantity
 * from bags, pack and extra through the item's unit conversion. It then keeps rate and amount in
 * step, using a flag so its own writes do not set off more recalculation. The entry view model
 * loads the items and any saved opening stock, pads the grid with blank rows and recomputes the
 * totals on any row or list change. Saving sends only rows that have an item.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class OpeningStockLineVm : ObservableObject
{
    /// <summary>
    /// Set while one setter writes another property, so the change callbacks that follow return
    /// early instead of bouncing between qty, rate and amount.
    /// </summary>
    private bool syncing;

    [ObservableProperty] private BrineZo.Domain.Entities.Item? selectedItem;
    [ObservableProperty] private decimal bags;
    [ObservableProperty] private decimal pack;
    [ObservableProperty] private decimal extra;
    [ObservableProperty] private decimal qty;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private decimal amount;

    partial void OnSelectedItemChanged(BrineZo.Domain.Entities.Item? value)
    {
        // The pack is only defaulted when it is still zero, so a typed or loaded pack is kept.
        if (value != null && Pack == 0) Pack = value.DefaultPackQty;
        RecomputeQty();
    }

    partial void OnBagsChanged(decimal value) => RecomputeQty();

    partial void OnPackChanged(decimal value) => RecomputeQty();

    partial void OnExtraChanged(decimal value) => RecomputeQty();

    partial void OnQtyChanged(decimal value) => Reprice();

    partial void OnRateChanged(decimal value) => PriceFromRate();

    partial void OnAmountChanged(decimal value) => PriceFromAmount();

    private void RecomputeQty()
    {
        // With no item or unit there is no conversion, so a typed quantity is left as it is.
        if (syncing || SelectedItem?.Unit == null) return;
        syncing = true;
        Qty = BrineZo.Domain.Engines.DocumentCalculator.ComputeQty(Bags, Pack, SelectedItem.Unit.ConversionOp,
            SelectedItem.Unit.ConversionFactor, Extra);
        syncing = false;
        // Called after syncing is cleared; otherwise Reprice would return at once.
        Reprice();
    }

    private void Reprice()
    {
        if (syncing) return;
        syncing = true;
        // Rate wins when set: qty 10 at rate 2.5 gives amount Round2(25). With rate zero and an
        // amount typed, the rate comes from it instead: amount 25 over qty 8 gives Round2(3.125).
        if (Rate != 0) Amount = BrineZo.Domain.Engines.MoneyMath.Round2(Qty * Rate);
        else if (Amount != 0 && Qty != 0) Rate = BrineZo.Domain.Engines.MoneyMath.Round2(Amount / Qty);
        syncing = false;
    }

    private void PriceFromRate()
    {
        if (syncing) return;
        syncing = true;
        Amount = BrineZo.Domain.Engines.MoneyMath.Round2(Qty * Rate);
        syncing = false;
    }

    private void PriceFromAmount()
    {
        if (syncing) return;
        syncing = true;
        // A zero qty is skipped to avoid dividing by zero, and the rate stays unchanged.
        if (Qty != 0) Rate = BrineZo.Domain.Engines.MoneyMath.Round2(Amount / Qty);
        syncing = false;
    }

    /// <summary>
    /// SaveAsync leaves out rows that match this.
    /// </summary>
    public bool IsEmpty => SelectedItem == null && Qty == 0 && Amount == 0;
}

public partial class OpeningStockEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    /// <summary>
    /// True while InitializeAsync fills the grid, so the totals are worked out once at the end and
    /// not per assignment.
    /// </summary>
    private bool loading;

    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private decimal totalQty;
    [ObservableProperty] private decimal totalAmount;
    [ObservableProperty] private bool isBusy;

    public DocTypeConfig Config { get; }
    public ObservableCollection<BrineZo.Domain.Entities.Item> Items { get; } = new();
    public ObservableCollection<OpeningStockLineVm> Lines { get; } = new();

    public OpeningStockEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId)
    {
        this.main = main;
        Config = config;
        DocDate = AppServices.EntryDate;
        Lines.CollectionChanged += LinesChanged;
    }

    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        var edited = await ItemEditor.EditAsync(param);
        if (edited is null)
        {
            return;
        }

        var updated = await ItemEditor.RefreshAsync(Items, edited.Id);
        if (updated is null)
        {
            return;
        }

        // The snapshot lists the rows before they change. Assigning the refreshed item runs
        // OnSelectedItemChanged, which recomputes qty with that item's current unit.
        foreach (var line in Lines.Where(l => l.SelectedItem?.Id == updated.Id).ToList())
        {
            line.SelectedItem = updated;
        }
    }

    public async Task InitializeAsync()
    {
        loading = true;
        try
        {
            foreach (var item in await AppServices.Masters.GetItemsAsync())
            {
                Items.Add(item);
            }

            // Replaces the entry date set in the constructor with the start of the active
            // financial year.
            DocDate = (await AppServices.Documents.ActiveFyStartAsync()).ToDateTime(TimeOnly.MinValue);
            var existing = await AppServices.Documents.GetOpeningStockAsync();
            if (existing is not null)
            {
                foreach (var line in existing.Lines.OrderBy(l => l.LineNo))
                {
                    var vm = NewLine();
                    // A line whose item is missing from Items gets a null item. RecomputeQty then
                    // returns early, so the stored Qty below stays.
                    vm.SelectedItem = Items.FirstOrDefault(i => i.Id == line.ItemId);
                    vm.Bags = line.Bags;
                    vm.Pack = line.PackQty;
                    vm.Extra = line.ExtraQty;
                    // The stored values are set after the item, bags, pack and extra, so they
                    // overwrite the derived qty. Setting Rate then Amount runs PriceFromRate and
                    // then PriceFromAmount, which can round the rate again.
                    vm.Qty = line.Qty;
                    vm.Rate = line.Rate;
                    vm.Amount = line.Amount;
                    Lines.Add(vm);
                }
            }

            // Pads the grid to five rows; a saved document with more lines keeps them all.
            for (var i = Lines.Count; i < 5; i++)
            {
                Lines.Add(NewLine());
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            loading = false;
            // Runs even after a load error, so the totals always reflect whatever lines were
            // added.
            Recompute();
        }
    }

    private OpeningStockLineVm NewLine()
    {
        var vm = new OpeningStockLineVm();
        // Any change on a line, including its intermediate recalculations, refreshes the totals.
        vm.PropertyChanged += (_, _) => Recompute();
        return vm;
    }

    private void LinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Recompute();

    private void Recompute()
    {
        if (loading) return;
        // Quantities are rounded with Round3 and money with Round2.
        TotalQty = BrineZo.Domain.Engines.MoneyMath.Round3(Lines.Sum(l => l.Qty));
        TotalAmount = BrineZo.Domain.Engines.MoneyMath.Round2(Lines.Sum(l => l.Amount));
    }

    [RelayCommand]
    public void AddLine() => Lines.Add(NewLine());

    public void DeleteLine(OpeningStockLineVm? line)
    {
        // The last remaining row is never removed.
        if (line is not null && Lines.Count > 1)
        {
            Lines.Remove(line);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops a second save from starting while one is still pending.
        if (IsBusy)
        {
            return;
        }

        // Only rate is sent per line, not amount.
        var input = new DocumentInput
        {
            DocTypeCode = Config.Code,
            DocDate = DateOnly.FromDateTime(DocDate),
            Lines = Lines.Where(l => !l.IsEmpty && l.SelectedItem is not null).Select(l => new DocLineDto
            {
                ItemId = l.SelectedItem!.Id,
                Bags = l.Bags,
                PackQty = l.Pack,
                ExtraQty = l.Extra,
                Qty = l.Qty,
                Rate = l.Rate
            }).ToList()
        };
        // Nothing is saved and IsBusy stays false when every row is empty.
        if (input.Lines.Count == 0)
        {
            MessageBox.Show("Enter at least one commodity.", "Opening Stock", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsBusy = true;
        try
        {
            await AppServices.Documents.SaveOpeningStockAsync(input);
            // Reports the total computed in this view, not a value returned by the save.
            main.StatusText = $"Opening stock saved - total {TotalAmount:0.00}.";
            MessageBox.Show($"Opening stock saved.\n\nTotal value {TotalAmount:0.00}", "Opening Stock", MessageBoxButton.OK, MessageBoxImage.Information);
            main.GoBack();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared after success or failure, so a failed save can be retried.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => main.CloseEntry();
}
