/*
 * Builds three kinds of reports, each from its own short-lived database context: a Balance Sheet
 * laid out as a section and group tree, a Group Trial Balance, and registers of posted
 * debit/credit notes or inward/outward documents. Both ledger reports start from
 * AccountNetBalancesAsync nets and the group list ordered by GroupTree.Arrange, and that arranged
 * order and each group's Level drive nesting and indentation. BalanceSheetTreeAsync prepares
 * account tuples per side and hands them to BuildSide to turn into display lines. Both register
 * entry points only choose doc types and a title, then share SideRegisterAsync.
 */
using System.Globalization;
using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    // ---------- Balance Sheet in the Tally layout (foundation ARRANGE/CONSOLE scheme) ----------
    // /B arrangement: group nesting is sub-group-first (alphabetical within each level);
    // accounts under a group list before its later-created sub-groups, newest first.

    public async Task<BalanceSheetResult> BalanceSheetTreeAsync(DateOnly asOn, bool detailed = false)
    {
        // Each call opens and disposes its own context, so no tracked state carries between
        // reports.
        await using var db = await factory.CreateDbContextAsync();
        var nets = await AccountNetBalancesAsync(db, asOn);
        decimal closingStock = await ComputeClosingStockValueAsync(db, asOn);            // booking-basis rule, shared with ESB
        decimal openingStock = await OpeningStockValueAsync(db, asOn);
        // period result: income/gain net, closing stock in, opening stock out
        decimal periodResult = MoneyMath.Round2(-nets.Where(a => a.Nature is AccountNature.Income or AccountNature.Expense).Sum(a => a.Net)
                                               + closingStock - openingStock);
        // Period result sign: nets are debit-positive, so the income/expense sum is negated. E.g.
        // nets of −1000, closing 300 and opening 200 give 1000 + 300 − 200 = 1100. Subtracting
        // what already sits in PROFIT_LOSS (say 400) leaves 700 to show, and that account is
        // excluded from liabItems so it is not counted twice.
        decimal transferred = MoneyMath.Round2(nets.Where(a => a.SystemTag == "PROFIT_LOSS").Sum(a => a.Net)); // trf leg only
        decimal shownProfit = MoneyMath.Round2(periodResult - transferred);

        // Presentation section = Tally GROUP OF NATURE of the standard root group:
        // assets network as "Foreign A/c" (Tally's stock-transfer destination or its copy),
        // IDr copy as Trade, Group Fees Payable as Provisions, G copies as Liabilities.
        // A/c-wise: liabilities = net credit (reverse copies), assets = net debit.
        var liabItems = nets.Where(a => a.Nature is AccountNature.Liability or AccountNature.Equity
                                     && a.SystemTag != "PROFIT_LOSS")
                            .Select(a => (a.AccountId, a.Name, a.GroupId, a.Group, Section: LiabSection(a.RootGroup, a.Nature), Val: -a.Net))
                            .Where(x => x.Val != 0).ToList();
        // Opening-stock accounts are left out because stock enters the assets only as the computed
        // closing value added below.
        var assetItems = nets.Where(a => a.Nature == AccountNature.Asset && a.SystemTag != "OPENING_STOCK")
                             .Select(a => (a.AccountId, a.Name, a.GroupId, a.Group, Section: AssetSection(a.RootGroup), Val: a.Net))
                             .Where(x => x.Val != 0).ToList();
        // Closing stock uses AccountId 0 and a null GroupId, so BuildSide lists it among the
        // trailing ungrouped lines without an account id.
        if (closingStock != 0)
            assetItems.Add((0L, "Closing Stock", (long?)null, "Closing Stock", "Current Assets", closingStock));

        // BuildSide walks groups in this arranged order and uses Level for indentation, so the
        // arrangement decides nesting on screen.
        var groups = GroupTree.Arrange(await db.AccountGroups.AsNoTracking().ToListAsync());
        // The profit lines are appended after BuildSide, so they always come after every liability
        // section.
        var liabs  = BuildSide(liabItems, groups, LiabOrder, detailed);
        if (shownProfit != 0)
        {
            liabs.Add(new BsLine("Profit & Loss A/c", AmtBs(shownProfit), 0, "PL"));
            liabs.Add(new BsLine("Current Period",    AmtBs(shownProfit), 1, "Account"));
        }
        var assets = BuildSide(assetItems, groups, AssetOrder, detailed);

        // The liability total includes shownProfit just as the lines do; the two totals are
        // returned without being compared.
        decimal lT = liabItems.Sum(x => x.Val) + shownProfit, aT = assetItems.Sum(x => x.Val);
        return new BalanceSheetResult(liabs, MoneyZ(lT), assets, MoneyZ(aT));
    }

    /// <summary>
    /// Tally right-pane: top-level sections in fixed column order, then within each section the
    /// groups in /B nesting order, members 'A to Z'. With <paramref name="detailed"/>, each
    /// group's own accounts follow the group line one level deeper.
    /// </summary>
    private static List<BsLine> BuildSide(List<(long AccountId, string Name, long? GroupId, string Group, string Section, decimal Val)> items,
        List<AccountGroup> groups, string[] order, bool detailed)
    {
        var lines = new List<BsLine>();

        // Maps each parent id to its immediate child group ids, one level only; Subtree recurses
        // through it for deeper totals.
        var childIds = groups.Where(x => x.ParentId != null).GroupBy(x => x.ParentId!.Value)
            .ToDictionary(c => c.Key, c => c.Select(x => x.Id).ToList());
        // Sections in the fixed order come first, then any other section names in order of first
        // appearance; sections with no items are skipped below.
        foreach (string sec in order.Concat(items.Select(x => x.Section).Distinct().Where(s => !order.Contains(s))).ToList())
        {
            var secItems = items.Where(x => x.Section == sec).ToList();
            if (secItems.Count == 0) continue;
            // Items without a GroupId are not keyed here and end up in the trailing account list.
            var direct = secItems.Where(x => x.GroupId != null)
                .GroupBy(x => x.GroupId!.Value).ToDictionary(g => g.Key, g => g.ToList());
            // ONLY THE GROUPS the units resolve to (Tally-shaped view: Cash never shows Current Assets).
            var shown = groups.Where(g => direct.ContainsKey(g.Id) ||
                childIds.GetValueOrDefault(g.Id, new()).Any(direct.ContainsKey)).ToList();
            // A group is shown if it holds items itself or one immediate child does; a group whose
            // items sit only two or more levels down is not shown, though its amounts still roll
            // into its shown ancestors through Subtree.
            var shownIds = shown.Select(g => g.Id).ToHashSet();
            // The section line carries the group name only when exactly one group is shown.
            lines.Add(new BsLine(sec, AmtBs(secItems.Sum(x => x.Val)), 0, "Section", GroupName: shown.Count == 1 ? shown[0].Name : null));
            // Flat case: no shown groups, or one shown group with no child holding items; every
            // section item, grouped or not, is then listed A–Z at level 1.
            if (shown.Count == 0 || (shown.Count == 1 && !childIds.GetValueOrDefault(shown[0].Id, new()).Any(id => direct.ContainsKey(id))))
            {   // no displayed groups → its units, A–Z at the section level
                foreach (var a in secItems.OrderBy(x => x.Name))
                    lines.Add(new BsLine(a.Name, AmtBs(a.Val), 1, "Account", a.AccountId != 0 ? a.AccountId : (long?)null));
                continue;
            }
            // Indentation is relative to the shallowest shown group; shown groups at Levels 2 and
            // 3 become lines at levels 1 and 2.
            int depth0 = shown.Min(g => g.Level);
            // Recursive total of a group's own items plus all descendants, including descendants
            // that are not shown; the group tree must be free of cycles.
            decimal Subtree(long id) => direct.GetValueOrDefault(id, new()).Sum(x => x.Val)
                + childIds.GetValueOrDefault(id, new()).Sum(c => Subtree(c));
            foreach (var g in shown)
            {
                int lvl = g.Level - depth0 + 1;
                lines.Add(new BsLine(g.Name, AmtBs(Subtree(g.Id)), lvl, "Group", GroupName: g.Name));
                // In detailed mode a group's own accounts follow its line one level deeper, before
                // the next group in arranged order.
                if (detailed)
                {
                    foreach (var a in direct.GetValueOrDefault(g.Id, new()).OrderBy(x => x.Name))
                        lines.Add(new BsLine(a.Name, AmtBs(a.Val), lvl + 1, "Account", a.AccountId));
                }
            }
            // Leftovers are items with no group or with a group id absent from the groups list,
            // such as Closing Stock; they close the section at level 1.
            foreach (var a in secItems.Where(x => x.GroupId == null || !shownIds.Contains(x.GroupId.Value))
                .OrderBy(x => x.Name))
                lines.Add(new BsLine(a.Name, AmtBs(a.Val), 1, "Account", a.AccountId != 0 ? a.AccountId : (long?)null));
        }
        return lines;
    }

    // ---------- Group-wise Trial Balance (Tally-style Display) ----------
    /// <summary>
    /// Group-wise Trial Balance: aggregates balances by account group, shows parent and child totals.
    /// </summary>
    public async Task<ReportResult> GroupTrialBalanceAsync(DateOnly asOn, bool detailed = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        var nets = await AccountNetBalancesAsync(db, asOn);
        var groups = GroupTree.Arrange(await db.AccountGroups.AsNoTracking().ToListAsync());

        var rr = new ReportResult
        {
            Title = "Group Trial Balance", SubTitle = "As on " + Date(asOn),
            Columns =
            [
                new("name","Group / Account",false,false,3.4), new("credit","Credit",true,false,0.9), new("debit","Debit",true,false,0.9)
            ]
        };

        // Zero-net accounts are dropped; ungrouped accounts share key 0.
        var byGroup = nets.Where(a => a.Net != 0).GroupBy(a => a.GroupId ?? 0).ToDictionary(g => g.Key, g => g.ToList());
        var dr = new Dictionary<long, decimal>(); var cr = new Dictionary<long, decimal>();
        
        // First pass: leaf accounts to immediate groups
        foreach (long gid in groups.Select(g => g.Id).Append(0L))
        {
            // Every group plus key 0 gets an entry, so later lookups by g.Id never miss. Positive
            // nets count as debit, negative as credit: nets 500 and −200 give dr 500, cr 200.
            var members = byGroup.GetValueOrDefault(gid, []);
            dr[gid] = members.Where(a => a.Net > 0).Sum(a => a.Net);
            cr[gid] = members.Where(a => a.Net < 0).Sum(a => -a.Net);
        }

        // Second pass: accumulate group totals upwards (deepest first)
        foreach (var g in groups.OrderByDescending(x => x.Level))
        {
            // Deepest first, so a child already holds its own children's totals before it is added
            // to its parent: 100 at Level 2 reaches Level 1, then Level 0. A ParentId missing from
            // the dictionary is skipped.
            if (g.ParentId is long pid && dr.ContainsKey(pid))
            {
                dr[pid] += dr[g.Id];
                cr[pid] += cr[g.Id];
            }
        }

        // Display groups
        foreach (var g in groups)
        {
            // Groups with nothing on either side are hidden; a group can show both debit and
            // credit at once.
            if (dr[g.Id] == 0 && cr[g.Id] == 0) continue;
            rr.Add(g.Name, dr[g.Id], cr[g.Id], g.Level);
            if (detailed)
            {
                foreach (var a in byGroup.GetValueOrDefault(g.Id, []).OrderBy(x => x.Name))
                {
                    decimal d = a.Net > 0 ? a.Net : 0, c = a.Net < 0 ? -a.Net : 0;
                    rr.Add(a.Name, d, c, g.Level + 1, a.AccountId);
                }
            }
        }

        // The ungrouped bucket is shown last at level 0, after all groups.
        if (dr[0] != 0 || cr[0] != 0)
        {
            rr.Add("(No Group)", dr[0], cr[0], 0);
            if (detailed)
            {
                foreach (var a in byGroup.GetValueOrDefault(0L, []).OrderBy(x => x.Name))
                {
                    decimal d = a.Net > 0 ? a.Net : 0, c = a.Net < 0 ? -a.Net : 0;
                    rr.Add(a.Name, d, c, 1, a.AccountId);
                }
            }
        }

        // Only Level-0 groups are summed because they already contain their descendants; summing
        // every level would count amounts more than once.
        decimal td = groups.Where(g => g.Level == 0).Sum(g => dr[g.Id]) + dr[0];
        decimal tc = groups.Where(g => g.Level == 0).Sum(g => cr[g.Id]) + cr[0];
        rr.Totals["name"] = "TOTAL"; rr.Totals["debit"] = MoneyZ(td); rr.Totals["credit"] = MoneyZ(tc);
        return rr;
    }

    // ---------- Dr-Cr note & Inward-Outward registers ----------
    /// <summary>Debit / credit note register: side 0 both, 1 debit notes, 2 credit notes. Detailed
    /// mode lists each note's goods lines under it.</summary>
    public async Task<ReportResult> DrCrNoteRegisterAsync(DateOnly from, DateOnly to, int side = 0, bool detailed = false)
    {
        // Any side other than 1 or 2 falls back to both note types.
        var types = side switch { 1 => new[] { DocTypes.DebitNote }, 2 => new[] { DocTypes.CreditNote }, _ => new[] { DocTypes.DebitNote, DocTypes.CreditNote } };
        return await SideRegisterAsync(side == 1 ? "Dr Note Register" : side == 2 ? "Cr Note Register" : "Dr-Cr Note Register",
            types, from, to, detailed);
    }

    /// <summary>
    /// Known sub-types are matched after trimming and ignoring case and then title-cased; any other
    /// value is returned trimmed and upper-cased, and null becomes an empty string.
    /// </summary>
    private static string NoteTypeText(string? sub) => (sub ?? "").Trim().ToUpperInvariant() switch
    {
        "RETURN" => "Return", "SHORTAGE" => "Shortage", "GAIN" => "Gain", "GENERAL" => "General", "" => "", var t => t
    };

    /// <summary>Inward / outward (stock-only) register: side 0 both, 1 inward, 2 outward.</summary>
    public async Task<ReportResult> InwardOutwardRegisterAsync(DateOnly from, DateOnly to, int side = 0, bool detailed = false)
    {
        var types = side switch { 1 => new[] { DocTypes.Inward }, 2 => new[] { DocTypes.Outward }, _ => new[] { DocTypes.Inward, DocTypes.Outward } };
        return await SideRegisterAsync(side == 1 ? "Inward Register" : side == 2 ? "Outward Register" : "Inward-Outward Register",
            types, from, to, detailed);
    }

    /// <summary>One row per posted document of the given types (detailed: its lines under it).</summary>
    private async Task<ReportResult> SideRegisterAsync(string title, string[] types, DateOnly from, DateOnly to, bool detailed)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Party is always loaded for the party column; lines and items only in detailed mode.
        IQueryable<Document> q = Docs(db).AsNoTracking().Include(d => d.Party);
        if (detailed) q = q.Include(d => d.Lines).ThenInclude(l => l.Item);
        // Only posted documents count, with both date bounds inclusive; ordering by Id after date
        // keeps same-day documents in a fixed order.
        var docs = await q.Where(d => d.Status == DocumentStatus.Posted && types.Contains(d.DocTypeCode)
                                      && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();
        var rr = new ReportResult
        {
            Title = title,
            SubTitle = Date(from) + " – " + Date(to),
            Columns =
            [
                new("date", "Date"), new("no", "No.", false, false, 0.5), new("party", "Party", Width: 2),
                new("type", "Type", false, false, 0.8), new("purpose", "Remarks", Width: 1.5),
                new("bags", "Units", IsQty: true, Width: 0.7), new("qty", "Qty", IsQty: true, Width: 0.9),
                new("amount", "Amount", true)
            ]
        };
        foreach (var d in docs)
        {
            // The double-underscore keys carry document id and type next to the visible columns;
            // line rows repeat them below so each line still points at its document.
            var row = new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["no"] = d.DocNo, ["party"] = d.Party?.Name ?? "",
                ["type"] = DocTypes.ShortNameOf(d.DocTypeCode) + (string.IsNullOrEmpty(d.SubType) ? "" : " " + NoteTypeText(d.SubType)),
                ["purpose"] = d.Narration ?? "", ["bags"] = Qty(d.TotalBags), ["qty"] = Qty(d.TotalQty),
                ["amount"] = MoneyZ(d.GrandTotal), ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            };
            // Header rows are marked bold and as group heads only in detailed mode, where line
            // rows follow them.
            if (detailed) { row["__bold"] = "1"; row["__group"] = "1"; }
            rr.Rows.Add(row);
            if (detailed)
                foreach (var l in d.Lines.OrderBy(l => l.LineNo))
                    rr.Rows.Add(new Dictionary<string, string>
                    {
                        ["party"] = "    " + l.Item?.Name, ["bags"] = Qty(l.Bags), ["qty"] = Qty(l.Qty), ["amount"] = Money(l.Amount),
                        ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
                    });
        }
        // Totals come from document header figures, not from summed lines, and the count shows as
        // "N x".
        rr.Totals["no"] = docs.Count + " x";
        rr.Totals["bags"] = Qty(docs.Sum(d => d.TotalBags)); rr.Totals["qty"] = Qty(docs.Sum(d => d.TotalQty));
        rr.Totals["amount"] = MoneyZ(docs.Sum(d => d.GrandTotal));
        return rr;
    }
}
