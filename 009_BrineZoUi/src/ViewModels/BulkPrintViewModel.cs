using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using BrineZo.Domain;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BrineZo.Ui.ViewModels;

/// <summary>The bulk print dialog: prints or exports every document of the ticked types in a period.</summary>
public partial class BulkPrintViewModel : ObservableObject
{
    MainViewModel owner;

    /// <summary>The reserved code for the ledger-wide print. Never a DocumentService type —
    /// it runs the ledger report once per account — so GetIdsForPrintAsync must not be asked
    /// about it.</summary>
    public const string AllLedgersCode = "ALL_LEDGERS";

    public BulkPrintViewModel(MainViewModel main)
    {
        owner = main;
        Types = new ObservableCollection<BulkTypeVm>();
        TypeGroups = new ObservableCollection<BulkTypeGroupVm>();
        // Defaults to the whole financial year from AppServices.
        fromDate = AppServices.FyStartDt;
        toDate = AppServices.FyEndDt;
        copies = 1;
        status = "Pick a period and the documents to print, then press Count.";
    }

    /// <summary>Every printable type, ordered by module and then by name.
    /// "All Ledger" is added separately: it is not a type in the catalogue at all.</summary>
    public ObservableCollection<BulkTypeVm> Types { get; }

    /// <summary>The same rows, split by module for the grouped display.</summary>
    public ObservableCollection<BulkTypeGroupVm> TypeGroups { get; }

    /// <summary>Fills Types. No database work, so it is synchronous.</summary>
    public Task InitializeAsync()
    {
        Types.Clear();
        TypeGroups.Clear();
        // Opening entries, generated entries and milling are not offered for printing.
        foreach (DocTypeConfig c in DocTypes.All.Values.Where(c => !c.IsOpening && !c.Generated && c.Code != "MILLING")
                     .OrderBy(c => ModuleOrder(c.Module)).ThenBy(c => c.Name))
            Types.Add(new BulkTypeVm { Code = c.Code, Name = c.Name, Module = c.Module });

        // Last in its own module, after the catalogue — a ledger is not a primary document.
        Types.Add(new BulkTypeVm { Code = AllLedgersCode, Name = "All Ledger", Module = "Finance",
            Hint = "The Account Ledger of EVERY ledger that has an entry in this period, one after another, in name order.\n"
                 + "Ledgers with nothing in the period are skipped, and so is the Suspense A/c when its two sides cancel out.\n"
                 + "Copies do not apply to it." });

        foreach (IGrouping<string, BulkTypeVm> g in Types.GroupBy(t => t.Module))
            TypeGroups.Add(new BulkTypeGroupVm { Module = g.Key, Items = g.ToList() });
        return Task.CompletedTask;
    }

    /// <summary>The order the rows appear in, fixed because Dictionary order is not.</summary>
    static int ModuleOrder(string module) => module switch
    {
        "Trade" => 0, "Finance" => 1, "Mandi" => 2, "Inventory" => 3, _ => 4
    };

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private int copies;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string status;
    [ObservableProperty] private int progressValue;
    [ObservableProperty] private int progressMax;

    CancellationTokenSource? cancel;

    List<BulkTypeVm> Chosen => Types.Where(t => t.IsSelected).ToList();

    [RelayCommand] private void SelectAll() { foreach (var t in Types) t.IsSelected = true; }
    [RelayCommand] private void SelectNone() { foreach (var t in Types) t.IsSelected = false; }

    /// <summary>Counts per type without printing anything — queries only, no render — so the
    /// user can see what the period holds before committing. Slow-ish on a busy FY, which is
    /// why it is a separate button rather than something every keystroke triggers.</summary>
    [RelayCommand]
    private async Task CountAsync()
    {
        if (IsBusy) return;
        List<BulkTypeVm> chosen = Chosen;
        if (chosen.Count == 0) { Status = "Tick at least one document type."; return; }
        IsBusy = true;
        try
        {
            (DateOnly from, DateOnly to) = Range();
            int total = 0;
            foreach (BulkTypeVm t in chosen)
            {
                // "All Ledger" has no DocumentService type — it is counted by the accounts
                // that have entries in the period.
                t.Count = t.Code == AllLedgersCode
                    ? (await AppServices.Masters.GetTradeAccountNamesAsync(from, to, true)).Count
                    : (await AppServices.Documents.GetIdsForPrintAsync(t.Code, from, to)).Count;
                // A ledger count and a document count are added into the same total, so the status
                // line counts ledgers as documents.
                total += t.Count;
            }
            // Zeroes the ticked-off ones out so a count from before they were unticked does
            // not go on squatting in the Count column.
            foreach (BulkTypeVm t in Types.Where(x => !x.IsSelected)) t.Count = 0;
            Status = total == 0
                ? "No documents found in this period."
                : $"{total} document(s) across {chosen.Count(t => t.Count > 0)} type(s).";
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private async Task PrintAsync() => await RunAsync(toPdf: false);
    [RelayCommand] private async Task ExportPdfAsync() => await RunAsync(toPdf: true);
    [RelayCommand] private void Stop() => cancel?.Cancel();

    /// <summary>The shared shape of Print and Export: query by type, confirm, render, then send
    /// each type as its own print job (its own PDF when exporting). "2 copies" means each
    /// document printed twice, not the whole job twice.</summary>
    async Task RunAsync(bool toPdf)
    {
        if (IsBusy) return;
        List<BulkTypeVm> chosen = Chosen;
        if (chosen.Count == 0) { Status = "Tick at least one document type."; return; }
        (DateOnly from, DateOnly to) = Range();

        // Query up front, before any dialog.
        // "All Ledger" rides along as a pseudo-type with an account id instead of a document
        // id, and renders a ReportPdfModel instead of a DocumentPrintModel.
        List<(BulkTypeVm Type, List<long> Ids)> work = [];
        // Filled only on the All Ledger branch; the print and export loops fall back to an empty
        // name for any id not found here.
        var ledgerNames = new Dictionary<long, string>(); // for the status text only
        foreach (BulkTypeVm t in chosen)
        {
            List<long> ids;
            if (t.Code == AllLedgersCode)
            {
                List<(long Id, string Name)> all = await AppServices.Masters.GetTradeAccountNamesAsync(from, to, true);
                foreach ((long id, string name) in all) ledgerNames[id] = name;
                ids = all.Select(a => a.Id).ToList();
            }
            else ids = await AppServices.Documents.GetIdsForPrintAsync(t.Code, from, to);
            // Count is refreshed from this query, so the Count column matches what is actually
            // about to print even if the earlier Count was stale.
            t.Count = ids.Count;
            // Types with nothing in the period are dropped here, so they open no print job and
            // produce no file.
            if (ids.Count > 0) work.Add((t, ids));
        }
        int total = work.Sum(w => w.Ids.Count);
        if (total == 0) { Status = "Nothing found in this period."; return; }

        string verb = toPdf ? "export" : "print";
        // Named per type, because the ALL LEDGER print spends a whole page on every
        // account — a total "2,400 documents" undersells what is about to leave the desk.
        int ledgerCount = work.FirstOrDefault(w => w.Type.Code == AllLedgersCode).Ids?.Count ?? 0;
        int docCount = total - ledgerCount;
        string scope = string.Join(" and ", new[]
        {
            docCount > 0 ? $"{docCount} document(s) across {work.Count(w => w.Type.Code != AllLedgersCode)} type(s)" : null,
            ledgerCount > 0 ? $"{ledgerCount} ledger(s)" : null
        }.Where(p => p != null));
        bool ok = MessageBox.Show(
            $"{scope} will {verb}" + (Copies > 1 && docCount > 0 ? $", {Copies} copies each" : "") + ".\n\n"
            + (toPdf ? "One PDF per document type." : "Each type prints as its own job.")
            + (ledgerCount > 0 ? "\nAll Ledger prints one ledger after another, each starting on a new page." : "")
            + "\n\nContinue?", "Bulk Print", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;
        if (!ok) return;

        string? folder = null;
        if (toPdf)
        {
            var dlg = new OpenFolderDialog { Title = "Where should the PDFs go?", InitialDirectory = ExportPaths.Dir() };
            if (dlg.ShowDialog() != true) return;
            folder = dlg.FolderName;
        }

        cancel = new CancellationTokenSource();
        CancellationToken token = cancel.Token;
        IsBusy = true;
        ProgressValue = 0; ProgressMax = total;
        // Labels are computed once for the run; the ledger paths ignore them, which is why copies
        // do not apply to All Ledger.
        IReadOnlyList<string> labels = PdfExporter.CopyLabels(Copies);
        int done = 0;
        try
        {
            foreach ((BulkTypeVm type, List<long> ids) in work)
            {
                // Checked between types as well as inside each loop, so a stop during one type
                // keeps later types from even opening a print job.
                if (token.IsCancellationRequested) break;
                if (type.Code == AllLedgersCode)
                {
                    // The ledger branch always ends with continue, so it never reaches the
                    // document path below; a refused printer dialog (false) stops the whole run
                    // with break.
                    if (toPdf) await ExportLedgersAsync(ids, ledgerNames, folder!, token, () => ProgressValue = ++done);
                    else if (await PrintLedgersAsync(ids, ledgerNames, token, () => ProgressValue = ++done)) { }
                    else break;
                    continue;
                }
                if (toPdf) await ExportTypeAsync(type, ids, labels, folder!, token, () => ProgressValue = ++done);
                else if (!await PrintTypeAsync(type, ids, labels, token, () => ProgressValue = ++done)) break;
            }
            // Status is read from the token, so a run ended by a refused printer dialog, without
            // Stop being pressed, reports Finished with a done count lower than total.
            Status = token.IsCancellationRequested
                ? $"Stopped - {done} of {total} document(s) done."
                : $"Finished: {done} document(s) {(toPdf ? "exported" : "sent to the printer")}.";
            owner.StatusText = Status;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bulk Print", MessageBoxButton.OK, MessageBoxImage.Error);
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
            cancel?.Dispose();
            cancel = null;
        }
    }

    async Task<bool> PrintTypeAsync(BulkTypeVm type, List<long> ids, IReadOnlyList<string> labels,
        CancellationToken token, Action step)
    {
        DocumentPrintJob? job = DocumentPrintJob.Begin($"Ralbevel - {type.Name}");
        if (job == null) { Status = $"Cancelled at {type.Name}."; return false; }
        foreach (long id in ids)
        {
            if (token.IsCancellationRequested) break;
            // ProgressValue + 1 is the overall position across every type, not within this one,
            // because step advances a single shared counter; e.g. the 3rd invoice after 10
            // receipts shows 13 of ProgressMax.
            Status = $"{type.Name}: rendering {ProgressValue + 1} of {ProgressMax}…";
            DocumentPrintModel model = await BuildAsync(id);
            // Every copy of the document is rendered together and added to the job.
            List<byte[]> batch = await Task.Run(() => DocumentPdf.GenerateImages(model, labels));
            foreach (byte[] image in batch) job.AddPage(image);
            step();
        }
        // A job that was stopped before its first document has no pages and is never sent; a
        // partly filled job is still sent, so a stop mid-type prints what was already rendered.
        if (job.PageCount > 0) { Status = $"Sending {type.Name} to the printer…"; job.Send(); }
        return true;
    }

    async Task ExportTypeAsync(BulkTypeVm type, List<long> ids, IReadOnlyList<string> labels,
        string folder, CancellationToken token, Action step)
    {
        List<DocumentPrintModel> models = new(ids.Count);
        foreach (long id in ids)
        {
            if (token.IsCancellationRequested) break;
            Status = $"{type.Name}: preparing {ProgressValue + 1} of {ProgressMax}…";
            models.Add(await BuildAsync(id));
            step();
        }
        // When stopped before the first document, no file is written at all rather than an empty
        // PDF.
        if (models.Count == 0) return;
        // Invalid file-name characters are replaced by hyphens, e.g. a type name "Sale/Return"
        // gives "Sale-Return"; the dates use dd-MM-yyyy so the name carries no slashes either.
        string safe = string.Join("-", type.Name.Split(Path.GetInvalidFileNameChars()));
        // Two exports of the same type and period to one folder share this name, so the second one
        // targets the same path.
        string path = Path.Combine(folder, $"{safe} {FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}.pdf");
        Status = $"Writing {safe}…";
        // The whole PDF is written in one go after every model is built, so stopping during the
        // write itself is not observed.
        await Task.Run(() => DocumentPdf.GenerateMany(models, labels, path));
    }

    /// <summary>One ReportPdfModel per account, rendered one after another into a single
    /// print job.</summary>
    async Task<bool> PrintLedgersAsync(List<long> accountIds, Dictionary<long, string> names,
        CancellationToken token, Action step)
    {
        DocumentPrintJob? job = DocumentPrintJob.Begin("Ralbevel - All Ledger");
        if (job == null) { Status = "Cancelled at All Ledger."; return false; }
        foreach (long id in accountIds)
        {
            if (token.IsCancellationRequested) break;
            Status = $"All Ledger: {names.GetValueOrDefault(id, "")} ({ProgressValue + 1} of {ProgressMax})…";
            ReportPdfModel model = await LedgerModelAsync(id);
            List<byte[]> batch = await Task.Run(() => ReportPdf.GenerateImages(model));
            foreach (byte[] image in batch) job.AddPage(image);
            step();
        }
        if (job.PageCount > 0) { Status = "Sending All Ledger to the printer…"; job.Send(); }
        return true;
    }

    async Task ExportLedgersAsync(List<long> accountIds, Dictionary<long, string> names,
        string folder, CancellationToken token, Action step)
    {
        List<ReportPdfModel> models = new(accountIds.Count);
        foreach (long id in accountIds)
        {
            if (token.IsCancellationRequested) break;
            Status = $"All Ledger: {names.GetValueOrDefault(id, "")} ({ProgressValue + 1} of {ProgressMax})…";
            models.Add(await LedgerModelAsync(id));
            step();
        }
        if (models.Count == 0) return;
        string path = Path.Combine(folder, $"All Ledger {FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}.pdf");
        Status = "Writing All Ledger…";
        await Task.Run(() => ReportPdf.GenerateMany(models, path));
    }

    async Task<ReportPdfModel> LedgerModelAsync(long accountId)
    {
        (DateOnly from, DateOnly to) = Range();
        return await PdfExporter.BuildReportModelAsync(await AppServices.Reports.LedgerAsync(accountId, from, to, false));
    }

    static async Task<DocumentPrintModel> BuildAsync(long id)
        => await PdfExporter.BuildDocumentModelAsync(await AppServices.Documents.GetAsync(id));

    (DateOnly From, DateOnly To) Range() => (DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));

    /// <summary>Back, or — while a bulk job is running — a stop request: left alone the spool
    /// submission would carry right on after the dialog is gone, with no way to stop it but
    /// the print queue itself.</summary>
    [RelayCommand]
    private void Close()
    {
        // Cancel only signals the token; the running loop notices it at its next check and clears
        // IsBusy itself, so the dialog stays open until then.
        if (IsBusy) { cancel?.Cancel(); return; }
        owner.GoBack();
    }
}
