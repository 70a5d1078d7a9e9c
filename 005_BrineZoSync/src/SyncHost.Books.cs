/*
 * Handles a phone's request once it has passed the licence and device checks, choosing a route by
 * HTTP method and path. The read routes list companies, or the active accounts, parties or items
 * in one company's books. The write routes check a company password, or turn a voucher, bill,
 * journal or Form J into a DocumentInput for PostAsync. Each route that needs the books gets a
 * company and a context factory from OpenBooks, and answers 404 when it finds none. PostAsync
 * saves one entry at a time. It stores each answer under the device and ClientRef, so a resent
 * entry gets the same answer without a second save.
 */
using System.Globalization;
using System.Text.Json;
using BrineZo.Data;
using BrineZo.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Sync;

/// <summary>The routes a paired phone uses once its request has passed the checks.</summary>
public sealed partial class SyncHost
{
    /// <summary>
    /// The caller has already trimmed any trailing slash from path and lower-cased it, so the
    /// literal cases below match exactly.
    /// </summary>
    private async Task BooksAsync(HttpContext ctx, bool post, string path, byte[] body, string deviceId)
    {
        var query = ctx.Request.Query;
        // Matching on both the method and the path means a GET to a posting route, or a POST to a
        // listing route, falls through to the 404 default.
        switch (post, path)
        {
            case (false, "/api/companies"):
                // Lists every company with its years without opening any company database.
                await Reply(ctx, 200, companies.LoadAll().Select(c => new
                {
                    c.Number, c.Name, years = companies.Years(c.Number),
                }));
                return;

            case (false, "/api/accounts" or "/api/parties" or "/api/items"):
            {
                // A missing or non-numeric fy becomes null, and a blank company falls back to the
                // open company inside OpenBooks.
                var (_, factory) = OpenBooks(query["company"].ToString(), int.TryParse(query["fy"], out var fy) ? fy : null);
                if (factory is null) { await NoCompany(ctx); return; }
                await using var db = await factory.CreateDbContextAsync();
                // The result is typed object because each branch projects a different anonymous
                // shape. The default branch can only be /api/items, since the case admits just
                // these three paths.
                object rows = path switch
                {
                    "/api/accounts" => await db.Accounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.Name)
                                             .Select(a => new { a.Id, a.Name, a.Kind }).ToListAsync(),
                    "/api/parties" => await db.Parties.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.Name)
                                            .Select(p => new { p.Id, p.Name, p.AccountId, p.City }).ToListAsync(),
                    _ => await db.Items.AsNoTracking().Where(i => i.IsActive).OrderBy(i => i.Name)
                                 .Select(i => new { i.Id, i.Name }).ToListAsync(),
                };
                await Reply(ctx, 200, rows);
                return;
            }

            case (true, "/api/verify"):
            {
                var req = Read<VerifyRequest>(body);
                // When the body did not deserialise, req is null, so OpenBooks receives a null
                // company and year and falls back to the open company.
                var (company, factory) = OpenBooks(req?.Company, req?.Fy);
                if (company is null || factory is null) { await NoCompany(ctx); return; }
                await using var db = await factory.CreateDbContextAsync();
                var settings = await db.Settings.AsNoTracking()
                    .Where(s => s.Key == "security.enabled" || s.Key == "security.password_hash")
                    .ToDictionaryAsync(s => s.Key, s => s.Value);
                // The password is checked only when security.enabled is exactly "1". Any other
                // value, or no setting at all, lets the request through. A missing hash is
                // compared as an empty string.
                if (settings.GetValueOrDefault("security.enabled", "") == "1"
                    && !BrineZo.Ui.Security.Verify(req!.Password ?? "", settings.GetValueOrDefault("security.password_hash", "")))
                { await Reply(ctx, 403, new { error = "Wrong password for this company." }); return; }
                // fy in the reply is the company's StartYear for the year that was opened, which
                // may differ from the fy the phone asked for.
                await Reply(ctx, 200, new { company.Number, company.Name, fy = company.StartYear, company.Period });
                return;
            }

            case (true, "/api/voucher"):
            {
                var req = Read<VoucherRequest>(body);
                if (req is null) { await Malformed(ctx); return; }
                // Day runs while the input is being built, before PostAsync takes its lock. A date
                // in none of its three formats throws FormatException, which the pipeline answers
                // with 400. Vouchers and bills pass no year, while journals and Form J pass
                // req.Fy.
                await PostAsync(ctx, deviceId, req.Company, null, req.ClientRef, new DocumentInput
                {
                    DocTypeCode = req.DocType,
                    DocDate = Day(req.Date),
                    CashAccountId = req.CashAccountId,
                    Narration = req.Narration,
                    VoucherLines = req.Lines.Select(l => new VoucherLineDto { AccountId = l.AccountId, Amount = l.Amount, Remark = l.Remark }).ToList(),
                });
                return;
            }

            case (true, "/api/bill"):
            {
                var req = Read<BillRequest>(body);
                if (req is null) { await Malformed(ctx); return; }
                await PostAsync(ctx, deviceId, req.Company, null, req.ClientRef, new DocumentInput
                {
                    DocTypeCode = req.DocType,
                    DocDate = Day(req.Date),
                    PartyId = req.PartyId,
                    Narration = req.Narration,
                    Lines = req.Lines.Select(l => new DocLineDto { ItemId = l.ItemId, Bags = l.Bags, Qty = l.Qty, Rate = l.Rate }).ToList(),
                });
                return;
            }

            case (true, "/api/journal"):
            {
                var req = Read<JournalRequest>(body);
                if (req is null) { await Malformed(ctx); return; }
                await PostAsync(ctx, deviceId, req.Company, req.Fy, req.ClientRef, new DocumentInput
                {
                    DocTypeCode = DocTypes.Journal,
                    DocDate = Day(req.Date),
                    Narration = req.Narration,
                    JournalLines = req.Lines.Select(l => new JournalLineDto { AccountId = l.AccountId, Debit = l.Debit, Credit = l.Credit, Remark = l.Remark }).ToList(),
                });
                return;
            }

            case (true, "/api/formj"):
            {
                var req = Read<FormJRequest>(body);
                if (req is null) { await Malformed(ctx); return; }
                // A Form J is always one line: the farmer is the document's party and the buyer
                // sits on the line itself.
                await PostAsync(ctx, deviceId, req.Company, req.Fy, req.ClientRef, new DocumentInput
                {
                    DocTypeCode = DocTypes.FormJ,
                    DocDate = Day(req.Date),
                    PartyId = req.FarmerId,
                    Narration = req.Narration,
                    Lines = [new DocLineDto { ItemId = req.ItemId, Bags = req.Bags, Qty = req.Qty, Rate = req.Rate, BuyerPartyId = req.BuyerId }],
                });
                return;
            }

            default:
                await Reply(ctx, 404, new { error = "Unknown request." });
                return;
        }
    }

    /// <summary>One phone entry is saved at a time, so a repeat sent while the first is still saving gets its answer.</summary>
    private readonly SemaphoreSlim posting = new(1, 1);

    /// <summary>
    /// Saves a phone's entry through DocumentService and marks it for review. A ClientRef this phone
    /// has sent before gets the earlier answer again, and nothing is saved twice.
    /// </summary>
    private async Task PostAsync(HttpContext ctx, string deviceId, string? company, int? fy, string? clientRef, DocumentInput input)
    {
        // The lock is held through the duplicate check, the save and the reply. A resend arriving
        // mid-save therefore waits, then finds the stored answer instead of saving again.
        await posting.WaitAsync();
        try
        {
            // Prefixing the device id keeps two phones that use the same ClientRef from sharing an
            // answer. For example, device "p1" with ref " 42 " gives the key "p1:42".
            var key = string.IsNullOrWhiteSpace(clientRef) ? "" : deviceId + ":" + clientRef.Trim();
            if (replies.TryGet(key, out var earlier))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The stored JSON is replayed byte for byte with 200, so the phone sees the same
                // id, docNo and total as the first time.
                await ctx.Response.WriteAsync(earlier);
                return;
            }
            var (_, factory) = OpenBooks(company, fy);
            if (factory is null) { await NoCompany(ctx); return; }
            var documents = new DocumentService(factory);
            long id;
            // Any exception from the save becomes a 422 carrying its message. Nothing is stored in
            // replies, so a resend after fixing the cause tries the save again.
            try { id = await documents.SaveNewAsync(input); }
            catch (Exception ex)
            {
                // Refused by the books (a closed date, a missing account, a repeated number): the phone shows why.
                await Reply(ctx, 422, new { error = ex.Message });
                return;
            }
            // The id from SaveNewAsync is used both to flag the entry for review and to reload it,
            // so that docNo and GrandTotal come from the saved document.
            await documents.MarkMobileUnreviewedAsync(id);
            var doc = await documents.GetAsync(id);
            var answer = JsonSerializer.Serialize(new { id, docNo = doc.DocNo, total = doc.GrandTotal }, Json);
            // The answer is stored before it is written, so if the response is lost on the way,
            // the retry still gets this answer.
            replies.Save(key, answer);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(answer);
        }
        finally { posting.Release(); }
    }

    /// <summary>The company's database for a year (the open company when none is named), opened as the program opens it.</summary>
    private (CompanyLocator.Company? Company, IDbContextFactory<BrineZoDbContext>? Factory) OpenBooks(string? number, int? fy)
    {
        // A blank number means the open company, or an empty string when no company is open.
        var company = companies.Find(string.IsNullOrWhiteSpace(number) ? companyNumber ?? "" : number.Trim(), fy);
        // A company whose database file is missing counts as not found, and every caller then
        // answers with 404.
        if (company is null || !File.Exists(company.DbPath)) return (null, null);
        // EnsureEncrypted runs on the file before a connection string is built for it.
        DbCipher.EnsureEncrypted(company.DbPath);
        return (company, new Books(new DbContextOptionsBuilder<BrineZoDbContext>()
            .UseSqlite(DbKey.ConnString(company.DbPath)).Options));
    }

    /// <summary>
    /// Builds a factory that makes a new context from the same options on each call. Each request
    /// therefore opens and disposes its own context.
    /// </summary>
    private sealed class Books(DbContextOptions<BrineZoDbContext> options) : IDbContextFactory<BrineZoDbContext>
    {
        public BrineZoDbContext CreateDbContext() => new(options);
    }

    /// <summary>The phone's date: yyyy-MM-dd, or dd-MM-yyyy as the program shows dates.</summary>
    private static DateOnly Day(string text) =>
        DateOnly.ParseExact((text ?? "").Trim(), ["yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy"], CultureInfo.InvariantCulture);

    private static Task NoCompany(HttpContext ctx) => Reply(ctx, 404, new { error = "That company or year is not on this computer." });
    /// <summary>
    /// Used only when the JSON body fails to deserialise. Other FormatExceptions, such as a bad
    /// date, reach the pipeline's 400 with their own message instead.
    /// </summary>
    private static Task Malformed(HttpContext ctx) => Reply(ctx, 400, new { error = "The request from the phone was malformed." });
}
