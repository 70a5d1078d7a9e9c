/*
 * Syncs an item's charge rule rows with the charge settings held on the item, then defines two
 * records for merge listings. The method looks up the three charge types by code and loads the
 * item's existing rules once. It creates any missing rule as a purchase-side row, overwrites its
 * fields from the item, and saves every change in one SaveChangesAsync call. Rules are matched and
 * created by item.Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    /// <summary>
    /// Brings the market-fee, HRDF and labour charge rules of <paramref name="item"/>
    /// in line with the item's own fields, adding any of those rules that has no row yet.
    /// Any failure is swallowed.
    /// </summary>
    public async Task AddChargeRulesAsync(Item item, BrineZoDbContext db)
    {
        try
        {
            var heads = await db.ChargeTypes
                .Where(c => c.Code == "MARKET_FEE" || c.Code == "HRDF" || c.Code == "LABOUR")
                .Select(c => new { c.Id, c.Code })
                .ToListAsync();

            // If none of the three codes exists, nothing is added or saved.
            if (heads.Count == 0) return;

            // These are loaded once, so each charge type is matched in memory rather than by one
            // query per type.
            List<ItemChargeRule> existing = await db.ItemChargeRules
                .Where(r => r.ItemId == item.Id)
                .ToListAsync();

            foreach (var head in heads)
            {
                // If several rules share a charge type, only the first one found is updated.
                ItemChargeRule? rule = existing.FirstOrDefault(r => r.ChargeTypeId == head.Id);
                if (rule is null)
                {
                    rule = new ItemChargeRule
                    {
                        ItemId = item.Id,
                        ChargeTypeId = head.Id,
                        Side = ChargeSide.Purchase,
                    };
                    db.ItemChargeRules.Add(rule);
                }

                // Each case sets only the fields of its own mode, so an existing rule keeps the
                // others; for example, a LABOUR rule keeps its old Pct.
                switch (head.Code)
                {
                    case "MARKET_FEE":
                        rule.Enabled = item.MarketFeeEnabled;
                        rule.Mode    = ChargeRuleMode.Slab;
                        rule.Pct     = item.MarketFeeRate;
                        rule.Upto    = item.MarketFeeUpto;
                        rule.PerQtl  = item.MarketFeeElsePerQtl;
                        break;
                    case "HRDF":
                        rule.Enabled = item.HrdfEnabled;
                        rule.Mode    = ChargeRuleMode.Slab;
                        rule.Pct     = item.HrdfRate;
                        rule.Upto    = item.HrdfUpto;
                        rule.PerQtl  = item.HrdfElsePerQtl;
                        break;
                    case "LABOUR":
                        rule.Enabled = item.LabourEnabled;
                        rule.Mode    = ChargeRuleMode.AddUp;
                        rule.PerUnit = item.LabourPerBag;
                        rule.PerQty  = item.LabourPerQty;
                        rule.Fixed   = item.LabourFixed;
                        break;
                }
            }

            // One save covers both new and changed rules; if it throws, the catch drops them all.
            await db.SaveChangesAsync();
        }
        catch { }
    }
}

public record MergeMaster(long Id, string Name, string Extra)
{
    /// <summary>
    /// An Extra that is null, empty or only spaces shows just Name; Name "Salt" with Extra "Kg"
    /// shows "Salt  ·  Kg".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Extra) ? Name : $"{Name}  ·  {Extra}";
}

/// <summary>
/// Every field is a string, so dates and amounts keep whatever format the caller supplied.
/// </summary>
public record MergeEntry(
    string Date,
    string Number,
    string Particulars,
    string Amount1,
    string Amount2);
