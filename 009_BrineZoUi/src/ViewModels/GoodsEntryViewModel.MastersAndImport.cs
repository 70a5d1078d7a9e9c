using System.Windows;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Help;
using BrineZo.Ui.Controls;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class GoodsEntryViewModel
{
    /// <summary>Raised after a commodity is quick-added from the form.</summary>
    public event Action? ItemCreated;

    /// <summary>Quick-adds a ledger from the form and selects it.</summary>
    [RelayCommand]
    private async Task AddPartyAsync()
    {
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var settings = await AppServices.Masters.GetSettingsAsync();
        var dlg = new PartyDialog(groups, null, null, settings) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var saved = await AppServices.Masters.SavePartyAsync(dlg.WithExtras(new Party { Name = dlg.PartyName, PropName = dlg.PropName, Address = dlg.Address, City = dlg.City, District = dlg.District, Pincode = dlg.Pincode, State = dlg.State, StateCode = dlg.StateCode, GstRegType = dlg.GstRegType, Gstin = dlg.Gstin, Pan = dlg.Pan, MobileNo = dlg.MobileNo, Email = dlg.Email, MandiCode = dlg.MandiCode, SharePercent = dlg.SharePercent, DefaultDueDays = dlg.DefaultDueDays, InterestRate = dlg.InterestRate, IsFarmer = dlg.IsFarmer, IsTransporter = dlg.IsTransporter }), dlg.GroupId, dlg.Hsn, dlg.GstRate);
            Parties.Add(saved);
            BuyerOptions.Add(saved);
            SelectedParty = saved;   // pick it up on this grid right away
            MessageBox.Show($"Ledger \"{saved.Name}\" saved successfully.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            PartyCreated?.Invoke();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Creates a ledger from a + picker, adds it to the party lists, and selects it in the
    /// picker that asked for it.</summary>
    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var saved = await LedgerEditor.CreateAsync();
        if (saved is null) return;
        // The editor may hand back a ledger that is already listed. Checking by Id keeps each list
        // free of duplicates.
        if (Parties.All(p => p.Id != saved.Id)) Parties.Add(saved);
        if (BuyerOptions.All(p => p.Id != saved.Id)) BuyerOptions.Add(saved);
        // Only a SearchDropdown passed as the command parameter gets the new ledger selected.
        // Called from anywhere else, the ledger is added to the lists but nothing is selected.
        if (param is SearchDropdown menu) menu.SelectedItem = LedgerEditor.Match(menu.ItemsSource, saved);
        PartyCreated?.Invoke();
    }

    /// <summary>Edits a ledger - the one handed over, or the header's selected party - and swaps the
    /// saved record into the party lists.</summary>
    [RelayCommand]
    private async Task EditPartyAsync(object? param)
    {
        // The pencil hands its ledger over; the toolbar button edits the header ledger directly.
        var editing = param as Party ?? SelectedParty;
        // Ids of zero or below belong to ledgers that have never been saved, so there is no record
        // to edit.
        if (editing is null || editing.Id <= 0) return;  // nothing selected
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var addresses = await AppServices.Masters.GetPartyAddressesAsync(editing.Id);
        var usedAddrNames = await AppServices.Masters.ExistingPartyAddressTypesAsync(editing.Id);
        var dlg = new PartyDialog(groups, editing, addresses, usedAddrNames) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var saved = await AppServices.Masters.SavePartyAsync(dlg.WithExtras(new Party { Id = editing.Id, Name = dlg.PartyName, PropName = dlg.PropName, Address = dlg.Address, City = dlg.City, District = dlg.District, Pincode = dlg.Pincode, State = dlg.State, StateCode = dlg.StateCode, GstRegType = dlg.GstRegType, Gstin = dlg.Gstin, Pan = dlg.Pan, MobileNo = dlg.MobileNo, Email = dlg.Email, MandiCode = dlg.MandiCode, SharePercent = dlg.SharePercent, DefaultDueDays = dlg.DefaultDueDays, InterestRate = dlg.InterestRate, IsFarmer = dlg.IsFarmer, IsTransporter = dlg.IsTransporter }), dlg.GroupId, dlg.Hsn, dlg.GstRate);
            // IndexOf looks for the old instance, so the saved record takes its place in each
            // list. If the instance is not found in a list, that list is left as it is.
            var i = Parties.IndexOf(editing);
            if (i >= 0) Parties[i] = saved;
            var b = BuyerOptions.IndexOf(editing);
            if (b >= 0) BuyerOptions[b] = saved;
            // Reference comparison, so the header switches to the saved record only when the
            // ledger being edited was the header party, not a picker's ledger that happens to
            // share its Id.
            if (ReferenceEquals(SelectedParty, editing)) SelectedParty = saved;
            RecomputeDueDate();     // the due date tracks the default credit days that may just have changed
            main.StatusText = $"Updated {saved.Name}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Shows how the Goods Total, charges, commission, tax and roundoff were arrived at. Runs the
    /// same ComputeTotals over the same inputs, so the figures shown here match the live totals.
    /// Read-only: only the "print with bill" choice is taken back.
    /// </summary>
    [RelayCommand]
    private void ShowCalcDetail()
    {
        var supply = IsIntra ? SupplyType.Intra : SupplyType.Inter;
        var (lines, charges) = BuildInputs();
        var calc = ComputeTotals(lines, charges, supply);
        var rows = new List<CalcDetailRow>();

        rows.Add(CalcDetailRow.Banner("Goods"));
        // calc.Lines is read in step with lines by index, which assumes ComputeTotals returns
        // exactly one result per input line, in the same order.
        for (var i = 0; i < calc.Lines.Count; i++)
        {
            var res = calc.Lines[i];
            rows.Add(CalcDetailRow.Row(lines[i].Vm.SelectedItem?.Name ?? "",
                $"{CalcDetailRow.Qty(res.Input.Qty)} × {CalcDetailRow.Money(res.Input.Rate)}", res.Amount));
        }
        rows.Add(CalcDetailRow.Total("Goods Total", calc.GoodsTotal));

        // Charges, together with the per-line labour/levy they were built from.
        if (ShowCharges && calc.Charges.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("Expenses"));
            foreach (var ch in calc.Charges)
            {
                // Charge rows are matched back to their inputs by ChargeTypeId to get the display
                // name. When no input matches, FirstOrDefault returns a default tuple whose Vm
                // is null, and the name falls back to the charge code.
                var name = charges.FirstOrDefault(x => x.Input.ChargeTypeId == ch.Input.ChargeTypeId).Vm?.SelectedChargeType?.Name ?? ch.Input.ChargeCode;
                rows.Add(CalcDetailRow.Row(name,
                    CalcDetailBuilder.Working(ch.Input.CalcBasis, ch.Input.Rate, calc.GoodsTotal, calc.TotalQty, calc.TotalBags, ch.Amount), ch.Amount));
                // "As per Commodity" charges get one breakdown row per goods line. LABOUR rows use bags
                // and qty; any other code is a levy, with HRDF using the HRDF slab and everything
                // else using the market-fee slab.
                if (ch.Input.CalcBasis == ChargeCalcBasis.CommoditySlab)
                {
                    for (var m = 0; m < calc.Lines.Count; m++)
                    {
                        var lineResult = calc.Lines[m];
                        var itemName = lines[m].Vm.SelectedItem?.Name ?? "";
                        rows.Add(ch.Input.ChargeCode == "LABOUR"
                            ? CalcDetailBuilder.LabourRow(itemName, lineResult.Input.Labour, lineResult.Input.Bags, lineResult.Input.Qty, ch.Input.Rate)
                            : CalcDetailBuilder.LevyRow(itemName,
                                ch.Input.ChargeCode == "HRDF" ? lineResult.Input.HrdfSlab : lineResult.Input.MarketFeeSlab,
                                lineResult.Input.Rate, lineResult.Amount, lineResult.Input.Qty, ch.Input.Rate));
                    }
                }
            }
            rows.Add(CalcDetailRow.Total(Config.ChargesReduceParty ? "Total Expenses (deducted)" : "Total Expenses", calc.ChargesTotal));
        }

        if (calc.CommissionAmount != 0 && CommissionInputOrNull is { } commission)
        {
            rows.Add(CalcDetailRow.Banner("Commission"));
            // The commission base follows the OnExpenses flag. For example, a 2% rate on goods
            // 10,000 plus expenses 500 gives 210 when the flag is on and 200 when it is off.
            var commBase = commission.OnExpenses ? calc.GoodsTotal + calc.ChargesTotal : calc.GoodsTotal;
            rows.Add(CalcDetailRow.Row($"Commission @ {CalcDetailRow.Pct(commission.Rate)}%",
                $"{CalcDetailRow.Pct(commission.Rate)}% of {(commission.OnExpenses ? "Goods + Expenses" : "Goods")} {CalcDetailRow.Money(commBase)}", calc.CommissionAmount));
        }

        // GST - one line per tax summary row.
        if (ShowTax && calc.Taxes.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("GST"));

            // The goods + expenses (+ commission) wording applies only when DocGst is mapped.
            var gstBase = DocGst is not null;
            foreach (var t in calc.Taxes)
            {
                var body = gstBase
                    ? $"{CalcDetailRow.Pct(t.Rate)}% of Goods + Expenses" + (calc.CommissionAmount != 0 ? " + Commission " : " ") + CalcDetailRow.Money(t.TaxableValue)
                    : $"{CalcDetailRow.Pct(t.Rate)}% of taxable {CalcDetailRow.Money(t.TaxableValue)}";
                rows.Add(CalcDetailRow.Row($"{t.TaxType.ToString().ToUpper()} @ {CalcDetailRow.Pct(t.Rate)}%", body, t.Amount));
            }
            rows.Add(CalcDetailRow.Total("Total GST", calc.TaxTotal));
        }

        if (calc.TcsAmount != 0)
        {
            rows.Add(CalcDetailRow.Banner("TCS"));
            // The wording states the TCS base as goods + expenses + commission + GST. Only the
            // amount comes from the calculation.
            rows.Add(CalcDetailRow.Row($"TCS 206C(1H) @ {CalcDetailRow.Pct(tcsRate)}%",
                $"{CalcDetailRow.Pct(tcsRate)}% of Goods + Expenses + GST {CalcDetailRow.Money(calc.GoodsTotal + calc.ChargesTotal + calc.CommissionAmount + calc.TaxTotal)}", calc.TcsAmount));
        }

        // TDS - one line per TDS line of the calculation.
        if (calc.TdsLines.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("TDS (withheld from the party)"));
            foreach (var t in calc.TdsLines)
            {
                rows.Add(CalcDetailRow.Row($"TDS {t.Section} @ {CalcDetailRow.Pct(t.Rate)}%",
                    $"{CalcDetailRow.Pct(t.Rate)}% of {CalcDetailRow.Money(t.TaxableValue)}", t.Amount));
            }
            rows.Add(CalcDetailRow.Total("Total TDS", calc.TdsAmount));
        }

        // Expenses are passed as zero when the charges section is hidden, so the net worked out
        // here matches the rows shown above it.
        rows.AddRange(CalcDetailBuilder.Net(Config.ChargesReduceParty,
            calc.GoodsTotal, ShowCharges ? calc.ChargesTotal : 0m,
            calc.CommissionAmount, calc.TaxTotal,
            calc.TcsAmount, calc.RoundOff, calc.GrandTotal,
            calc.TdsAmount, IsSelfForm));

        var dlg = new CalcDetailDialog(rows, $"{Config.Name} - {DocNoDisplay}", PrintCalcDetail) { Owner = Application.Current.MainWindow };
        dlg.ShowDialog();
        // The dialog is read-only; only the print choice comes back from it, even if the dialog
        // was simply closed.
        PrintCalcDetail = dlg.PrintWithBill;
    }

    /// <summary>Shows the selected party's ledger snapshot as of the document date.</summary>
    [RelayCommand]
    private async Task ShowLedgerSnapshotAsync()
    {
        var party = SelectedParty;
        // A party with no linked account (AccountId of zero or less) has no ledger to show.
        if (party is null || party.AccountId <= 0) return;
        await LedgerSnapshotPrompt.ShowAsync(main, party.AccountId, party.Name, DocDate, documentId);
    }

    /// <summary>Edits a commodity, refreshes the item lists and re-applies it to the lines that use it.</summary>
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        var edited = await ItemEditor.EditAsync(param);
        if (edited is null) return;
        var updated = await ItemEditor.RefreshAsync(Items, edited.Id);
        if (updated is null) return;
        await ItemEditor.RefreshOneAsync(PackingMaterials, updated.Id);
        // The packing-material list keeps its own item instances, so the selected one is swapped
        // for the refreshed record as well.
        if (SelectedPackingMaterial?.Id == updated.Id) SelectedPackingMaterial = updated;
        // ToList takes a snapshot of the matching lines before any of them are changed, so
        // updating a line cannot disturb the loop.
        foreach (var line in Lines.Where(l => l.SelectedItem?.Id == updated.Id).ToList())
        {
            // Suppress the line's own recompute while the item is swapped in, so the item's GST
            // and levy slabs are applied once, explicitly, below rather than from a half-updated
            // line.
            line.Updating = true;
            line.SelectedItem = updated;
            line.Updating = false;
            line.ApplyItemGst();
            line.ApplyItemLevySlabs();
        }
        Recompute();
        main.StatusText = $"Updated {updated.Name}.";
    }

    /// <summary>Quick-adds a commodity from the form, saves its charge rules and refreshes the
    /// item list.</summary>
    [RelayCommand]
    private async Task AddItemAsync(object? prefillName)
    {
        var units = await AppServices.Masters.GetUnitsAsync();
        // The optional commodity-group setting feeds the dialog its group list.
        var groupOn = await AppServices.Masters.GetSettingAsync("opt.commodity_group_system") == "1";
        var groups = groupOn ? await AppServices.Masters.GetItemGroupsAsync() : new List<string>();
        var dialog = new BrineZo.Ui.Views.ItemDialog(units, groupOn, groups, prefillName as string) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var saved = await AppServices.Masters.SaveItemAsync(new Item
            {
                Name = dialog.ItemName, UnitId = dialog.UnitId, MaterialType = dialog.MaterialType,
                ItemGroup = dialog.ItemGroup, GstNature = dialog.GstNature, HsnCode = dialog.Hsn,
                CgstRate = dialog.Cgst, SgstRate = dialog.Sgst, IgstRate = dialog.Igst,
                MarketFeeRate = dialog.MarketFee, MarketFeeEnabled = dialog.MarketFeeEnabled,
                MarketFeeUpto = dialog.MarketFeeUpto, MarketFeeElsePerQtl = dialog.MarketFeeElsePerQtl,
                HrdfRate = dialog.Hrdf, HrdfEnabled = dialog.HrdfEnabled,
                HrdfUpto = dialog.HrdfUpto, HrdfElsePerQtl = dialog.HrdfElsePerQtl,
                LabourEnabled = dialog.LabourEnabled,
                LabourPerBag = dialog.LabourPerBag, LabourPerQty = dialog.LabourPerQty,
                LabourFixed = dialog.LabourFixed,
                MarketRate = dialog.MarketRate,
                DefaultPackQty = dialog.DefaultPack,
            });
            await AppServices.Masters.SaveItemRulesAsync(saved.Id, dialog.RulesFor(saved.Id));
            // Failing to reload the charge rules is ignored, because the item itself is already
            // saved; the rules loaded earlier stay in use.
            try { itemChargeRules = await AppServices.Masters.GetChargeRulesAsync(IsPurchaseSide); } catch { }
            // Refresh the item cache so the new commodity is offered in the dropdowns.
            Items.Clear();
            foreach (var it in await AppServices.Masters.GetItemsAsync()) Items.Add(it);
            MessageBox.Show($"Commodity \"{dialog.ItemName}\" saved successfully.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            ItemCreated?.Invoke();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Whether the form offers importing a supplier invoice or a received Form-I.</summary>
    public bool ShowImportFromFile => ShowPurRefNo || IsFormICredit;

    /// <summary>Reads a supplier's purchase invoice (PDF, or an OCR'd image) or a received Form-I
    /// (digital PDF) and fills the form: header (invoice no / date / supplier), then the commodity
    /// lines matched by name to the item list. For an invoice, expenses and commission are filled
    /// too. An unknown supplier and unmatched commodities are offered for creation. The result is
    /// placed in the form for review - nothing is saved here.</summary>
    [RelayCommand]
    private async Task ImportFromFileAsync()
    {
        // The same check as the button's visibility, so running the command when the button is
        // hidden does nothing.
        if (!ShowImportFromFile) return;
        var formI = IsFormICredit;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = formI ? "Import a Form-I received from another aadhti" : "Import purchase invoice",
            Filter = formI ? "Form-I (PDF)|*.pdf|All files|*.*" : "Invoice (PDF / Image)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
            InitialDirectory = ImportPaths.Dir(),
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var doc = BrineZo.Import.FileTextExtractor.Extract(dlg.FileName);
            if (doc.IsEmpty)
            {
                MessageBox.Show("Could not read text from this file (a scanned PDF with no text layer?).\n\n"
                                + (formI
                                    ? "Form-I import needs a DIGITAL pdf - the one the other aadhti's software produced, not a scan or a photo of the printed paper."
                                    : "Try a clear photo/scan image (PNG/JPG) or a digital PDF."), "Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var inv = formI ? BrineZo.Import.FormIParser.Parse(doc) : BrineZo.Import.PurchaseInvoiceParser.Parse(doc);
            // A Form-I with no goods lines stops the import. The message depends on the cause: the
            // file was read by OCR, it does not look like a Form-I, or the goods table could not
            // be read.
            if (formI && inv.Lines.Count == 0)
            {
                MessageBox.Show(
                    doc.UsedOcr
                        ? "A photo or scan cannot be read for Form-I yet - the goods table needs a digital pdf.\n\nAsk the other aadhti to send the PDF their software printed."
                        : !BrineZo.Import.FormIParser.LooksLikeFormI(doc)
                            ? "This file does not look like a Form-I. Please pick the Form-I pdf."
                            : "The goods table could not be read from this Form-I.\n\nIts columns need to be headed (Commodity / Units or Bags / Qty / Rate / Amount). Please enter this one by hand and send me the file so the reader can be taught it.",
                    "Import Form-I", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // --- the supplier (the form's party)
            // Match on GSTIN first (exact), then by name.
            var supplier = !string.IsNullOrWhiteSpace(inv.Gstin)
                ? Parties.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Gstin) && string.Equals(p.Gstin, inv.Gstin, StringComparison.OrdinalIgnoreCase))
                : null;
            // The name fallback needs a non-empty normalised name; without the length check a
            // blank supplier name would match the first party whose name is also blank.
            supplier ??= Parties.FirstOrDefault(p => Norm(p.Name) == Norm(inv.SupplierName) && Norm(p.Name).Length > 0);
            if (supplier is not null) SelectedParty = supplier;
            if (!string.IsNullOrWhiteSpace(inv.InvoiceNo)) PiNo = inv.InvoiceNo!;
            // An invoice date outside the open financial year is dropped and the form keeps its
            // own date, since a document cannot be dated outside the year being entered.
            if (inv.InvoiceDate is { } fd && fd >= AppServices.FyStart && fd <= AppServices.FyEnd) DocDate = fd.ToDateTime(TimeOnly.MinValue);

            // --- line items (append after any existing non-empty lines)
            for (var i = Lines.Count - 1; i >= 0; i--) if (Lines[i].IsEmpty) Lines.RemoveAt(i);
            var added = 0;
            var unmatched = new List<BrineZo.Import.ParsedInvoiceLine>();
            foreach (var l in inv.Lines)
            {
                var hit = MatchItem(l.Description);
                if (hit is null)
                {
                    unmatched.Add(l);      // offered for creation below
                    continue;
                }
                AddImportedLine(hit, l);
                added++;
            }

            // --- expenses + commission - invoice import only; a Form-I's charges are not taken over.
            if (!formI)
            {
                ApplyImportedCharges(inv.Charges);
                ApplyImportedCommission(inv);
            }

            var summary = new System.Text.StringBuilder();
            summary.AppendLine(supplier is not null ? (formI ? "Aadhti: " : "Supplier: ") + supplier.Name
                : ((formI ? "Aadhti" : "Supplier") + $" '{inv.SupplierName}' not found - offered below to create."));
            if (supplier is null && !string.IsNullOrWhiteSpace(inv.Gstin)) summary.AppendLine($"GSTIN read: {inv.Gstin}");
            summary.AppendLine($"Invoice No: {inv.InvoiceNo}    Date: {inv.InvoiceDate:dd-MM-yyyy}");
            summary.AppendLine($"Commodity lines matched: {added} of {inv.Lines.Count}");
            if (unmatched.Count > 0) summary.AppendLine($"Not in your commodities: {string.Join(", ", unmatched.Select(u => u.Description).Take(6))}");
            if (formI) summary.AppendLine("Expenses are NOT taken from their form - your own commodity rules are applied.");
            else if (inv.Charges.Count > 0 || inv.Commission is not null)
                summary.AppendLine($"Expenses read: {inv.Charges.Count}" + (inv.Commission is not null ? $" + commission {inv.Commission.Value:N2}" : ""));
            if (inv.GrandTotal is { } gt) summary.AppendLine($"Invoice total (to cross-check): {gt:N2}");
            summary.Append(inv.UsedOcr ? "\nRead with OCR - please verify every figure, then Save (Ctrl+S)." : "\nPlease verify the entry, then Save (Ctrl+S).");

            MessageBox.Show(summary.ToString(), "Imported - review before saving", MessageBoxButton.OK, MessageBoxImage.Information);

            // --- offer to create the unknown supplier and commodities
            if (supplier is null && (!string.IsNullOrWhiteSpace(inv.SupplierName) || !string.IsNullOrWhiteSpace(inv.Gstin)))
            {
                if (MessageBox.Show($"Create the supplier ledger '{inv.SupplierName}'" +
                                    (string.IsNullOrWhiteSpace(inv.Gstin) ? "" : $" (GSTIN {inv.Gstin})") + "?",
                        "Create supplier?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    await CreateSupplierAsync(inv.SupplierName, inv.Gstin);
            }
            if (unmatched.Count > 0)
            {
                if (MessageBox.Show($"{unmatched.Count} commodity(ies) on the invoice are not in your list:\n\n" +
                                    string.Join("\n", unmatched.Select(u => "• " + u.Description).Take(10)) +
                                    "\n\nCreate them now? (you'll confirm each one)",
                        "Create new commodities?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    await CreateMissingItemsAsync(unmatched);
            }

            // keep an empty row ready for the next entry
            if (Lines.Count == 0 || !Lines[^1].IsEmpty) Lines.Add(NewLineVm());
            Recompute();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddImportedLine(Item item, BrineZo.Import.ParsedInvoiceLine l)
    {
        var vm = NewLineVm();
        vm.SelectedItem = item;
        // Updating is raised only after the item is set, so choosing the item still runs its
        // defaults (pack size, GST and the like); bags, pack, extra and qty then land together
        // without each one recomputing the others.
        vm.Updating = true;                                 // set bags + pack + extra + qty together
        if (l.Bags is { } b) vm.Bags = b;
        // A pack of zero or less is ignored and the item's default pack is kept, so a misread pack
        // cannot turn bags into a zero quantity.
        if (l.Pack is { } p && p > 0) vm.PackQty = p;
        if (l.Extra is { } x) vm.ExtraQty = x;
        if (l.Qty is { } q) vm.Qty = q;
        vm.Updating = false;
        // Rate is set after Updating is cleared so that this assignment alone recomputes the line
        // amount from the final quantity.
        if (l.Rate is { } r) vm.Rate = r;
        Lines.Add(vm);
    }
}
