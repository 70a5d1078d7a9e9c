using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
	private async Task<List<AcctNet>> AccountNetBalancesAsync(BrineZoDbContext db, DateOnly asOn)
	{
		// Net is debits minus credits per account, counting entries dated on or before asOn; e.g.
		// debits 500, credits 200 gives 300.
		var sums = await Entries(db).AsNoTracking()
			.Where(e => e.EntryDate <= asOn)
			.GroupBy(e => e.AccountId)
			.Select(g => new { AccountId = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) })
			.ToListAsync();
		Dictionary<long, Account> accounts = await db.Accounts.AsNoTracking().Include(a => a.AccountGroup).ToDictionaryAsync(a => a.Id);
		List<AccountGroup> groups = await db.AccountGroups.AsNoTracking().ToListAsync();
		// Maps each group id to its top-level group, whose name places the account in the reports.
		Dictionary<long, AccountGroup> rootOf = GroupTree.RootOf(groups);
		// Only accounts whose net is non-zero are returned; an account with entries that cancel
		// out is dropped. Any summed account missing from accounts throws KeyNotFoundException.
		return sums
			.Where(s => s.Net != 0m)
			.Select(s => (a: accounts[s.AccountId], s.Net))
			.Select(x => new AcctNet(x.a.Name, x.a.AccountGroup?.Name, x.a.AccountGroupId is long g && rootOf.TryGetValue(g, out var root) ? root.Name : "",
				x.a.AccountGroup?.Nature ?? AccountNature.Asset, x.Net, x.a.SystemTag ?? "", x.a.Id, x.a.AccountGroupId))
			.ToList();
	}
}
