using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public static partial class SchemaPatch
{
    /// <summary>Setting keys that the program itself marks as unused; nothing reads them.</summary>
    private static readonly string[] RetiredSettingKeys = [SettingKeys.OptUseD1System, SettingKeys.OptGstExempted];

    /// <summary>Deletes the rows of settings that nothing reads any more.</summary>
    private static IReadOnlyList<string> DropRetiredSettings(BrineZoDbContext db)
    {
        var dropped = db.Settings.Where(s => RetiredSettingKeys.Contains(s.Key)).ExecuteDelete();
        return dropped > 0
            ? new[] { $"removed {dropped} setting(s) no longer used" }
            : Array.Empty<string>();
    }

    /// <summary>
    /// Market fee, HRDF and labour are levied by each commodity's own slab (falling back to the
    /// charge's flat rate), so their charge heads and form defaults are switched to the
    /// commodity-slab basis. Runs once per file, as soon as the file has those heads; the marker
    /// setting records that it did.
    /// </summary>
    private static IReadOnlyList<string> SwitchLeviesToCommoditySlab(BrineZoDbContext db)
    {
        if (db.Settings.Any(s => s.Key == SettingKeys.PatchCommoditySlabLevy)) return Array.Empty<string>();

        var codes = new[] { ChargeCodes.MarketFee, ChargeCodes.Hrdf, ChargeCodes.Labour };
        var heads = db.ChargeTypes.Where(c => codes.Contains(c.Code)).ToList();
        if (heads.Count == 0) return Array.Empty<string>();
        var ids = heads.Select(c => c.Id).ToList();
        var defaults = db.FormChargeDefaults.Where(f => ids.Contains(f.ChargeTypeId)).ToList();
        foreach (var c in heads) c.CalcBasis = ChargeCalcBasis.CommoditySlab;
        foreach (var f in defaults) f.CalcBasis = ChargeCalcBasis.CommoditySlab;

        db.Settings.Add(new Setting { Key = SettingKeys.PatchCommoditySlabLevy, Value = "1" });
        db.SaveChanges();
        return new[] { $"switched {heads.Count} levy charge head(s) and {defaults.Count} form default(s) to the commodity slab" };
    }
}
