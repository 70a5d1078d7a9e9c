using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
	public async Task<List<AcctNet>> AccountNetBalancesAsync(BrineZoDbContext db, DateOnly asOn)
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
		// Maps each group id to its top-level group, used to flag capital accounts.
		Dictionary<long, long> rootOf = GroupTree.RootOf(groups);
		// Only accounts whose net is non-zero are returned; an account with entries that cancel
		// out is dropped. Any summed account missing from accounts or rootOf throws
		// KeyNotFoundException.
		return sums
			.Where(s => s.Net != 0m)
			.Select(s => new AcctNet(s.AccountId, accounts[s.AccountId].Name, accounts[s.AccountId].GroupId, rootOf[accounts[s.AccountId].GroupId], rootOf[accounts[s.AccountId].GroupId] == GroupCatalog.CapitalRoot, s.Net))
			.ToList();
	}
}
