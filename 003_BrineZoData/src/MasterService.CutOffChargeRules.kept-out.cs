// Kept out of the build (see README "kept out"): a second GetChargeTypesAsync from MasterService.CutOffChargeRules.cs (all charge
// types). MasterService.cs holds the copy every caller reads (the active charge types).
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{

    /// <summary>All charge types in their stored sort order.</summary>
    public async Task<List<ChargeType>> GetChargeTypesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.ChargeTypes.AsNoTracking()
            .OrderBy(c => c.SortOrder)
            .ToListAsync();
    }
}
