using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build: written against names this program's model does not have.
// PeekNextDocNoAsync reads DocTypeConfig.IsTransaction/MasterPrefix, DocSequence.NextNo and
// FiscalYear.Label; the working copy of the same job is PeekNextDocNoAsync in DocumentService.CouponsNextDocNo.cs.
// SyncBiltyFreightAsync reads another Bilty shape (Freight, FreightType, LRNo, Date, account ids);
// SaveBiltyAsync posts through CreateFreightVoucherIfEnabledAsync (DocumentService.FreightVoucher.cs) instead.
public partial class DocumentService
{
    /// <summary>Generate number (assigned on save) = prefix + next per-FY counter per the series' policy.</summary>
    public async Task<string> PeekNextDocNoAsync(string docTypeCode, string? seriesCode = null)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var cfg = DocTypes.Get(docTypeCode);
        // SingleOrDefault also throws if more than one fiscal year is active.
        var fy = await db.FiscalYears.SingleOrDefaultAsync(f => f.IsActive)
                 ?? throw new InvalidOperationException("No fiscal year is active.");
        // Master types get a fixed placeholder, not a counter.
        if (!cfg.IsTransaction) return cfg.MasterPrefix + "NEW";
        var seq = await ResolveSeriesAsync(db, fy.Id, cfg, seriesCode);
        // With no series row, the result is the series code plus the year label, with no counter.
        if (seq is null) return cfg.SeriesCode + fy.Label;
        var prefix = await BuildNumberPrefixAsync(db, fy);
        // This is only a preview; the number is fixed on save, so another save in between can take
        // it.
        return prefix + seq.NextNo;
    }
    /// <summary>
    /// Create/update/delete the freight vouchers for a LR/GNG bill.
    /// LCL: Dr Vehicle Freight / Cr Transporter.
    /// FTL: Dr Transporter / Cr POD Pending (wait for POD before personal A/c).
    /// </summary>
    private async Task SyncBiltyFreightAsync(long billDocumentId, Bilty bilty)
    {
        // The bill's DocNo is the LinkedDocNo key that ties the freight vouchers to this bill.
        var bill = await GetAsync(billDocumentId);

        // Old freight vouchers are removed before new ones are posted, so saving a bilty again
        // does not leave duplicates. This also runs when freight is 0, which clears the vouchers
        // an earlier save left behind.
        await DeleteBiltyFreightVouchersAsync(bill.DocNo);
        if (bilty.Freight <= 0m) return;
        // Only "FTL", ignoring case and surrounding spaces, takes the POD path; any other or null
        // type is posted as LCL.
        var isFtl = bilty.FreightType?.Trim().Equals("FTL", StringComparison.OrdinalIgnoreCase) == true;
        if (isFtl)
        {
            // FTL: Transporter ko charge karo, POD Pending (liability) mein jao.
            await SaveNewAsync(new DocumentInput
            {
                DocTypeCode = "JOURNAL",
                DocDate = bilty.Date,
                LinkedDocNo = bill.DocNo,
                Narration = $"FTL {bilty.LRNo} - POD pending via {bill.DocNo}",
                JournalLines = new List<JournalLineDto>
                {
                    new() { AccountId = bilty.TransporterAccountId, Debit = bilty.Freight, Credit = 0, Remark = "FTL charge" },
                    new() { AccountId = bilty.PodPendingAccountId, Debit = 0, Credit = bilty.Freight, Remark = "POD pending" },
                },
            });
        }
        else
        {
            // LCL/other: Freight A/c Dr, Transporter Cr.
            await SaveNewAsync(new DocumentInput
            {
                DocTypeCode = "JOURNAL",
                DocDate = bilty.Date,
                LinkedDocNo = bill.DocNo,
                Narration = $"Freight {bilty.LRNo} via {bill.DocNo}",
                JournalLines = new List<JournalLineDto>
                {
                    new() { AccountId = bilty.FreightAccountId, Debit = bilty.Freight, Credit = 0, Remark = "Freight" },
                    new() { AccountId = bilty.TransporterAccountId, Debit = 0, Credit = bilty.Freight, Remark = "Transporter" },
                },
            });
        }
    }
}
