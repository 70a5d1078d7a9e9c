/*
 * A WPF view model for a manual sale or purchase voucher that posts one ledger plus GST.
 * InitializeAsync loads the parties and the selectable ledgers, then either peeks the next voucher
 * number for a new entry or loads a saved document, which it can turn into a copy. Changing the
 * party, ledger or taxable amount runs Recompute. Recompute splits GST into CGST/SGST or IGST by
 * supply type, sets the grand total and the projected party balance, and rebuilds the debit/credit
 * preview. SaveAsync sends the figures as a document with one line for the accounting item, either
 * updating the saved document or creating a new one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Ui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>Manual single-head <em>accounting</em> voucher: one ledger (income for a Sale,
/// expense for a Purchase) plus GST, instead of a product lines grid. Driven by the per-type
/// <see cref="DocTypeConfig"/> the same way the line-item entry is.</summary>
public partial class AccountingEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private long? documentId;                   // null ⇒ create
    private readonly bool copyFrom;             // copy-from an existing doc (only meaningful with a documentId)
    /// <summary>
    /// While true, Recompute and the date-change balance refresh do nothing, so the fields
    /// InitializeAsync fills one by one don't trigger partial recalculations; its finally clears
    /// the flag and runs Recompute once.
    /// </summary>
    private bool loading;

    public DocTypeConfig Config { get; }
    /// <summary>Set (to the original's voucher no) when this entry is a copy-from. Renders a
    /// banner on the page so the user knows it isn't an in-place edit.</summary>
    public string CopiedFrom { get; private set; } = "";

    public ObservableCollection<Party> Parties { get; } = new();
    public ObservableCollection<Account> Ledgers { get; } = new();
    public SeriesPicker Series { get; }

    [ObservableProperty] private string docNoDisplay = "(auto)";

    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private Party? selectedParty;
    [ObservableProperty] private Account? selectedLedger;

    [ObservableProperty] private decimal taxableAmount;
    /// <summary>The selected ledger's HSN, echoed here on its GST tab for reference.</summary>
    [ObservableProperty] private string hsn = "";
    [ObservableProperty] private decimal gstRate;          // transaction rate — intra ⇒ equal CGST/SGST halves, inter ⇒ IGST

    [ObservableProperty] private decimal cgstAmount;
    [ObservableProperty] private decimal sgstAmount;
    [ObservableProperty] private decimal igstAmount;
    [ObservableProperty] private decimal grandTotal;
    /// <summary>The status line on the GST tab: "Intra-state · CGST + SGST" / "Inter-state ·
    /// IGST" once a rate is set.</summary>
    [ObservableProperty] private string supplyTypeLabel = "";
    [ObservableProperty] private string partyGstin = "";

    public ObservableCollection<AcctPreviewRow> Preview { get; } = new();
    [ObservableProperty] private decimal debitTotal;
    [ObservableProperty] private decimal creditTotal;
    [ObservableProperty] private string narration = "";
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private string partyBalanceText = "";
    [ObservableProperty] private string partyBalanceAfterText = "";
    /// <summary>
    /// True only after a successful balance fetch has recorded an account id and produced non-empty
    /// text.
    /// </summary>
    public bool HasPartyBalance => balanceAccountId != 0L && PartyBalanceText.Length > 0;
    /// <summary>"as on 06-08-2026" — the inline label that frames <see cref="PartyBalanceText"/>, so
    /// the amount isn't a bare "52,750.00 DR" with no clue what date it's for.</summary>
    public string PartyBalanceAsOnText => $"as on {balanceAsOn:dd-MM-yyyy}";
    /// <summary>
    /// Snapshot of the last fetched balance; RefreshPartyBalanceAfter adds this voucher's effect to
    /// it, and an account id of 0 means no usable balance.
    /// </summary>
    private decimal partyBalance;
    private long balanceAccountId;
    private DateOnly balanceAsOn;

    public AccountingEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId, bool copyFrom = false)
    {
        this.main = main;
        Config = config;
        this.documentId = documentId;
        this.copyFrom = copyFrom;
        // Defaults to today when today lies inside the financial year, otherwise to the year's
        // first day.
        DocDate = DateTime.Today is var t && t >= AppServices.FyStartDt && t <= AppServices.FyEndDt
            ? t : AppServices.FyStartDt;
        Series = new SeriesPicker(config.Code);
        // The handler is synchronous, so the number refresh is started and discarded.
        Series.Changed += () => _ = RefreshDocNoAsync();
    }

    private async Task<string> LoadSeriesAndPeekAsync()
    {
        await Series.LoadAsync();
        return await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
    }

    /// <summary>
    /// Keeps the loaded voucher number as CopiedFrom and clears documentId so that saving creates a
    /// new document. It then peeks a fresh number and re-fetches the balance, now with no document
    /// id to pass.
    /// </summary>
    private async Task BecomeCopyAsync()
    {
        CopiedFrom = DocNoDisplay;
        documentId = null;
        await Series.LoadAsync();
        // If the peek fails, the original's number stays displayed.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { }
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
        await RefreshPartyBalanceAsync(SelectedParty);
    }

    private async Task RefreshDocNoAsync()
    {
        if (documentId is not null) return;     // keep the existing voucher no when editing
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { }
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
    }

    /// <summary>
    /// A credit-side party is a supplier, so the voucher is a purchase.
    /// </summary>
    public bool IsPurchase => Config.PartySide == PartySide.Credit;
    public string Heading => (IsPurchase ? "Purchase (Accounting)" : "Sale (Accounting)")
                           + (documentId is not null ? $"  ·  Editing {DocNoDisplay}" : "");
    public bool IsCopy => CopiedFrom != "";
    public string CopyBanner => IsCopy ? $"Copy of {CopiedFrom}" : "";

    /// <summary>For a sale, the ledger being picked is where the sale is credited (income);
    /// for a purchase, the ledger being picked is where the purchase is debited (expense).</summary>
    public string LedgerLabel => IsPurchase ? "Purchase Ledger" : "Sales Ledger";
    public string PartyLabel => IsPurchase ? "Supplier" : "Customer";

    partial void OnDocDateChanged(DateTime value)
    {
        // During loading the party change already starts a refresh, so this one is skipped.
        if (!loading) _ = RefreshPartyBalanceAsync(SelectedParty);
    }

    partial void OnSelectedPartyChanged(Party? value)
    {
        // Recompute is needed here too because the party's state decides between intra and
        // inter-state tax.
        PartyGstin = value?.Gstin ?? "";
        _ = RefreshPartyBalanceAsync(value);
        Recompute();
    }

    partial void OnSelectedLedgerChanged(Account? value)
    {
        Hsn = value?.HsnCode ?? "";
        // The ledger's own GST rate becomes the transaction rate; clearing the ledger sets it to
        // zero.
        GstRate = value?.GstRate ?? 0m;
        Recompute();
    }

    partial void OnTaxableAmountChanged(decimal value) => Recompute();

    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        // The editor returns a Party; its Account, if any, also becomes a pickable ledger, and the
        // dropdown passed as the parameter is set to the new entry.
        var created = await LedgerEditor.CreateAsync();
        if (created is null) return;
        if (Parties.All(p => p.Id != created.Id)) Parties.Add(created);
        if (created.Account is { } acc && Ledgers.All(a => a.Id != acc.Id)) Ledgers.Add(acc);
        if (param is SearchDropdown dd)
            dd.SelectedItem = LedgerEditor.Match(dd.ItemsSource, created);
    }

    private async Task RefreshPartyBalanceAsync(Party? party)
    {
        // Reset first so HasPartyBalance reads false while the fetch is pending or after it fails.
        balanceAccountId = 0L;
        if (!AppServices.EntryBalances) { PartyBalanceText = ""; PartyBalanceAfterText = ""; return; }
        // The pattern rejects a null party as well as a missing or non-positive AccountId.
        if (party?.AccountId is not > 0) { PartyBalanceText = ""; PartyBalanceAfterText = ""; OnPropertyChanged(nameof(HasPartyBalance)); return; }
        try
        {
            var asOn = DateOnly.FromDateTime(DocDate);
            // exclude this voucher's own posted lines when editing/copying, else it gets
            // counted both as its "current balance" and again in the delta → doubled effect.
            var balance = await AppServices.Masters.GetBalanceOnDateAsync(party.AccountId, asOn, documentId);
            partyBalance = balance;
            balanceAccountId = party.AccountId;
            balanceAsOn = asOn;
            PartyBalanceText = LedgerBalance.Text(balance);
            RefreshPartyBalanceAfter();
        }
        catch { PartyBalanceText = ""; PartyBalanceAfterText = ""; }
        OnPropertyChanged(nameof(HasPartyBalance));
        OnPropertyChanged(nameof(PartyBalanceAsOnText));
    }

    [RelayCommand]
    private async Task ShowLedgerSnapshotAsync()
    {
        // Only a party with a real account has a ledger to show.
        if (SelectedParty is not { AccountId: > 0L } party) return;
        await LedgerSnapshotPrompt.ShowAsync(main, party.AccountId, party.Name, DocDate, documentId);
    }

    private void RefreshPartyBalanceAfter()
    {
        // A sale raises the party balance by the grand total and a purchase lowers it. For
        // example, a balance of 52,750.00 and a sale totalling 1,180.00 give 53,930.00.
        if (balanceAccountId == 0 || GrandTotal == 0) { PartyBalanceAfterText = ""; return; }
        var delta = IsPurchase ? -GrandTotal : GrandTotal;
        PartyBalanceAfterText = LedgerBalance.Text(MoneyMath.Round2(partyBalance + delta));
    }
    /// <summary>
    /// With no party chosen the supply is treated as intra-state; otherwise the company's state
    /// code is compared with the party's.
    /// </summary>
    private bool IsIntra => SelectedParty is null || TaxEngine.DetermineSupplyType(AppServices.CompanyStateCode, SelectedParty.StateCode) == SupplyType.Intra;

    private void Recompute()
    {
        if (loading) return;
        var amt = TaxableAmount;
        var rate = GstRate;
        if (IsIntra)
        {
            // Dividing by 200 takes half the percentage. For example, 1,000 at 18% gives CGST 90
            // and SGST 90, and the grand total is 1,180.
            CgstAmount = MoneyMath.Round2(amt * rate / 200m);
            SgstAmount = CgstAmount;
            IgstAmount = 0;
            SupplyTypeLabel = rate > 0 ? "Intra-state · CGST + SGST" : "";
        }
        else
        {
            // For example, 1,000 at 18% inter-state gives IGST 180.
            IgstAmount = MoneyMath.Round2(amt * rate / 100m);
            CgstAmount = 0; SgstAmount = 0;
            SupplyTypeLabel = rate > 0 ? "Inter-state · IGST" : "";
        }
        GrandTotal = MoneyMath.Round2(amt + CgstAmount + SgstAmount + IgstAmount);
        RefreshPartyBalanceAfter();
        BuildPreview();
    }

    private void BuildPreview()
    {
        // Zero amounts print blank, so each row shows only its debit or its credit side.
        static string F(decimal v) => v > 0 ? v.ToString("N2") : "";
        Preview.Clear();
        var partyName = SelectedParty?.Name ?? "(party)";
        var ledgerName = SelectedLedger?.Name ?? "(ledger)";
        var taxSide = IsPurchase ? "Input" : "Output";
        // On a sale the party is debited the grand total, and the ledger and output tax accounts
        // are credited. On a purchase the ledger and input tax are debited and the party is
        // credited.
        if (!IsPurchase)
        {
            Preview.Add(new AcctPreviewRow(partyName, F(GrandTotal), ""));
            Preview.Add(new AcctPreviewRow(ledgerName, "", F(TaxableAmount)));
            if (CgstAmount > 0) Preview.Add(new AcctPreviewRow($"CGST {taxSide} A/c", "", F(CgstAmount)));
            if (SgstAmount > 0) Preview.Add(new AcctPreviewRow($"SGST {taxSide} A/c", "", F(SgstAmount)));
            if (IgstAmount > 0) Preview.Add(new AcctPreviewRow($"IGST {taxSide} A/c", "", F(IgstAmount)));
        }
        else
        {
            Preview.Add(new AcctPreviewRow(ledgerName, F(TaxableAmount), ""));
            if (CgstAmount > 0) Preview.Add(new AcctPreviewRow($"CGST {taxSide} A/c", F(CgstAmount), ""));
            if (SgstAmount > 0) Preview.Add(new AcctPreviewRow($"SGST {taxSide} A/c", F(SgstAmount), ""));
            if (IgstAmount > 0) Preview.Add(new AcctPreviewRow($"IGST {taxSide} A/c", F(IgstAmount), ""));
            Preview.Add(new AcctPreviewRow(partyName, "", F(GrandTotal)));
        }
        // Each side's rows add up to the taxable amount plus the taxes, which is GrandTotal, so
        // both totals are set from it directly.
        DebitTotal = GrandTotal;
        CreditTotal = GrandTotal;
    }

    public async Task InitializeAsync()
    {
        loading = true;
        try
        {
            foreach (var p in await AppServices.Masters.GetPartiesAsync()) Parties.Add(p);
            // Cash, bank and tax accounts are left out of the ledger choices.
            foreach (var a in (await AppServices.Masters.GetAccountsAsync())
                     .Where(a => a.Kind is not ("CASH" or "BANK" or "TAX"))) Ledgers.Add(a);

            // copyFrom only matters here, after an existing document has loaded.
            if (documentId is long id)
            {
                await LoadExistingAsync(id);
                if (copyFrom) await BecomeCopyAsync();
            }
            else
            {
                DocNoDisplay = await LoadSeriesAndPeekAsync();
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { loading = false; Recompute(); }
    }

    private async Task LoadExistingAsync(long id)
    {
        // If the document isn't found, the form keeps its defaults.
        if (await AppServices.Documents.GetAsync(id) is not { } doc) return;
        // The date is set before the party so that the balance refresh started by the party change
        // uses the voucher's date.
        DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
        DocNoDisplay = doc.DocNo;
        SelectedParty = Parties.FirstOrDefault(p => p.Id == doc.PartyId);
        // Selecting the ledger sets GstRate from the ledger's current rate through
        // OnSelectedLedgerChanged.
        SelectedLedger = Ledgers.FirstOrDefault(a => a.Id == doc.GoodsAccountId);
        TaxableAmount = doc.GoodsTotal;
        Narration = doc.Narration;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Deletion applies only to a saved document and needs two confirmations.
        if (documentId is not long id || IsBusy) return;
        if (MessageBox.Show($"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
                $"The document and its ledger / stock effect are removed for good - this cannot be undone.",
            "Delete document", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (MessageBox.Show($"Are you sure? {DocNoDisplay} will be PERMANENTLY deleted.",
            "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteAsync(id);
            main.StatusText = $"{Config.Name} {DocNoDisplay} deleted.";
            main.GoBack();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // Saving requires a party, a ledger and a positive taxable amount; each missing one stops
        // the save with a message.
        if (SelectedParty is null) { MessageBox.Show($"Select a {PartyLabel.ToLower()}.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (SelectedLedger is null) { MessageBox.Show($"Select a {LedgerLabel.ToLower()}.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (TaxableAmount <= 0) { MessageBox.Show("Enter the taxable amount.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        IsBusy = true;
        try
        {
            // Every accounting voucher's single line points at this item.
            var itemId = await AppServices.Masters.GetAccountingItemIdAsync();

            var intra = IsIntra;
            // For example, 18% gives 9% each for CGST and SGST.
            var halfRate = MoneyMath.Round2(GstRate / 2m);
            // DocGst is null at a zero rate. Qty 1 × Rate TaxableAmount makes the line's value
            // equal the taxable amount.
            var input = new DocumentInput
            {
                DocTypeCode = Config.Code,
                DocDate = DateOnly.FromDateTime(DocDate),
                SeriesCode = Series.Code,
                PartyId = SelectedParty.Id,
                GoodsAccountId = SelectedLedger.Id,
                Narration = Narration,
                DocGst = GstRate > 0
                    ? new DocGstRates(intra ? halfRate : 0m, intra ? halfRate : 0m, intra ? 0m : GstRate)
                    : null,
                Lines = new List<DocLineDto>
                {
                    new() { ItemId = itemId, Qty = 1m, Rate = TaxableAmount, HsnCode = SelectedLedger.HsnCode }
                },
            };

            // A document id means edit in place; a copy has already cleared it, so it saves as
            // new.
            if (documentId is long id)
                await AppServices.Documents.UpdateAsync(id, input);
            else
                await AppServices.Documents.SaveNewAsync(input);

            main.StatusText = $"{Heading} saved - {GrandTotal:0.00}.";
            MessageBox.Show($"{Heading} saved.   ({GrandTotal:0.00})", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            main.GoBack();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Close() => main.CloseEntry();
}

/// <summary>
/// One read-only preview row, with a formatted amount on one side and an empty string on the other.
/// </summary>
public class AcctPreviewRow
{
    public AcctPreviewRow(string ledger, string debit, string credit) { Ledger = ledger; Debit = debit; Credit = credit; }
    public string Ledger { get; }
    public string Debit { get; }
    public string Credit { get; }
}
