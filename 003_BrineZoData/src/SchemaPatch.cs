using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace BrineZo.Data;

/// <summary>
/// Brings an existing company file up to the current schema.
///
/// A file opens against the model the app was built with, so an older file can lag
/// behind it in three ways:
///   1. a table the current model has (created through TablePatch.EnsureTables);
///   2. a new column on an existing table;
///   3. data that has to be moved because its shape changed.
/// This patch covers all three and reports what it changed.
///
/// Additive, so it is safe to run against any file, current or not.
/// </summary>
public static partial class SchemaPatch
{
    /// <summary>Idempotent. Returns one line per thing it changed; empty when nothing was due.</summary>
    public static IReadOnlyList<string> Apply(BrineZoDbContext db)
    {
        // The lines collected here are what Apply returns. If every step finds nothing to do, the
        // list stays empty.
        var report = new List<string>();
        report.AddRange(TablePatch.EnsureTables(db));

        // ---- Account tree: groups nest inside groups ----

        EnsureColumn(db, report, typeof(Domain.Entities.AccountGroup), "ParentId");

        // DocumentLine: columns a copy taken before they went in does not have.
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "GatePassNo");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "Remark");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "Description");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "DiscountPct");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "DiscountAmount");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "LossGain");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "Moisture");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "CouponNo");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "CommissionAgent");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "FormINo");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "StackNo");

        // Lot traceability on the line. Without the columns an older company file fails
        // the moment a stock entry is posted, because the entity carries BatchNo /
        // ExpiryDate and the insert names every column.
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "BatchNo");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "ExpiryDate");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "MarketFeeSlabOn");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "MarketFeeSlabPct");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "MarketFeeSlabUpto");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "MarketFeeSlabPerQtl");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "HrdfSlabOn");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "HrdfSlabPct");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "HrdfSlabUpto");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "HrdfSlabPerQtl");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "LabourOn");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "LabourPerBag");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "LabourPerQty");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentLine), "LabourFixed");

        // How a form's default charge is calculated.
        EnsureColumn(db, report, typeof(Domain.Entities.FormChargeDefault), "CalcBasis");

        // ---- Ledger heads ----

        // The order a head is printed and listed in. Without the column a company file
        // taken before it fails on every query that reads it.
        EnsureColumn(db, report, typeof(Domain.Entities.ChargeType), nameof(Domain.Entities.ChargeType.SortOrder));

        // A document sequence: its digits, the type it belongs to, its name and whether
        // it is the default book for that type.
        EnsureColumn(db, report, typeof(Domain.Entities.DocSequence), "Digits");
        EnsureColumn(db, report, typeof(Domain.Entities.DocSequence), nameof(Domain.Entities.DocSequence.DocTypeCode));
        EnsureColumn(db, report, typeof(Domain.Entities.DocSequence), nameof(Domain.Entities.DocSequence.Name));
        EnsureColumn(db, report, typeof(Domain.Entities.DocSequence), nameof(Domain.Entities.DocSequence.IsDefault));

        // ---- Charge lines: a tax line records the tax, not just the amount ----

        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "CgstRate");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "CgstAmount");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "SgstRate");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "SgstAmount");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "IgstRate");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "IgstAmount");
        EnsureColumn(db, report, typeof(Domain.Entities.DocumentCharge), "CalcBasis");

        EnsureColumn(db, report, typeof(Domain.Entities.Document), "MobileUnreviewed");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "GoodsAccountId");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "PoNo");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "DocTime");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "Form38No");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "EwayBillNo");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "Irn");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "PrintCalcDetail");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "AgentName");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "PackingMaterialTransfer");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "PackingMaterialItemId");

        // Lot traceability on a stock movement. An older copy fails the moment a stock
        // movement is written, because the insert names every column the entity carries.
        EnsureColumn(db, report, typeof(Domain.Entities.StockMove), "BatchNo");
        EnsureColumn(db, report, typeof(Domain.Entities.StockMove), "ExpiryDate");

        // Commission on a document, and the freight figures on a bilty.
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "CommissionRate");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "CommissionAmount");
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "CommissionOnExpenses");
        EnsureColumn(db, report, typeof(Domain.Entities.Bilty), "AdvancePaid");
        EnsureColumn(db, report, typeof(Domain.Entities.Bilty), "NetBalanceFreight");

        // Party details a copy made before they appeared does not have.
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "District");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "Pincode");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "State");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "MobileNo");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "Email");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "MandiCode");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "PropName");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "SharePercent");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "InterestRate");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "GstRegType");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "BankName");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "BankBranch");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "BankAccountNo");
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "BankIfsc");
        // Whether the printed sale bill carries this party's bank details.
        EnsureColumn(db, report, typeof(Domain.Entities.Party), "PrintBankInSaleBill");

        // District, mandi code and PAN per party address. A copy taken before these
        // columns existed fails on the first query that reads them.
        EnsureColumn(db, report, typeof(Domain.Entities.PartyAddress), "District");
        EnsureColumn(db, report, typeof(Domain.Entities.PartyAddress), "MandiCode");
        EnsureColumn(db, report, typeof(Domain.Entities.PartyAddress), "Pan");

        // The bill to / ship to state picked for a party detail. A file made before the
        // columns existed otherwise fails on its first query.
        EnsureColumn(db, report, typeof(Domain.Entities.PartyDetail), "BillToStateCode");
        EnsureColumn(db, report, typeof(Domain.Entities.PartyDetail), "ShipToStateCode");

        // Item classifications and the commodity's charge settings.
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "MaterialType");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "ItemGroup");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "GstNature");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "MarketFeeEnabled");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "MarketFeeUpto");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "MarketFeeElsePerQtl");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "HrdfEnabled");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "HrdfUpto");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "HrdfElsePerQtl");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "LabourEnabled");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "LabourPerBag");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "LabourPerQty");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "LabourFixed");
        EnsureColumn(db, report, typeof(Domain.Entities.Item), "MarketRate");

        // What produced a journal line.
        EnsureColumn(db, report, typeof(Domain.Entities.JournalLine), nameof(Domain.Entities.JournalLine.Source));

        // Cash paid on a document, and the HSN code and GST rate an account carries.
        EnsureColumn(db, report, typeof(Domain.Entities.Document), "CashPaid");
        EnsureColumn(db, report, typeof(Domain.Entities.Account), "HsnCode");
        EnsureColumn(db, report, typeof(Domain.Entities.Account), "GstRate");

        // Font sizes on a tag profile. A copy taken before the columns existed fails on
        // the first query that reads them.
        EnsureColumn(db, report, typeof(Domain.Entities.TagProfile), nameof(Domain.Entities.TagProfile.DateFontSize));
        EnsureColumn(db, report, typeof(Domain.Entities.TagProfile), nameof(Domain.Entities.TagProfile.NameFontSize));

        // Portrait or landscape. A copy taken before the column existed must get it, or
        // the first query of a cheque profile fails.
        EnsureColumn(db, report, typeof(Domain.Entities.ChequeProfile), nameof(Domain.Entities.ChequeProfile.Orientation));

        // The percent on a milling bill-of-materials line. Databases copied before the
        // column existed do not have it, and EF then fails on every query that mentions it.
        EnsureColumn(db, report, typeof(Domain.Entities.MillingBomLine), nameof(Domain.Entities.MillingBomLine.Percent));

        // This runs after the column patches above. Adding a Bilty through EF names every mapped
        // column, so AdvancePaid and NetBalanceFreight have to exist first, and so does the
        // Bilties table from EnsureTables.
        var migrated = BackfillBilty(db);
        // The count is bilties inserted on this run. Skipped and already-present rows are not
        // included.
        if (migrated > 0) report.Add($"migrated {migrated} bilty row(s) from the old JSON column");

        report.AddRange(DropRetiredSettings(db));
        report.AddRange(SwitchLeviesToCommoditySlab(db));
        report.AddRange(NameExistingSeries(db));
        // This reads whole Item rows through EF, so it relies on the Item columns ensured above
        // (MarketFeeUpto, HrdfElsePerQtl, LabourFixed and the rest) already being present.
        report.AddRange(MoveItemConditionsToRules(db));
        report.AddRange(MakeCashBillable(db));
        return report;
    }

    /// <summary>
    /// A sequence made before this existed has no tie to its type and no name. Each such
    /// sequence whose series code belongs to a known document type is named "Main", tied to
    /// that type and made the default – the one used when a range holds no series of its own.
    /// </summary>
    private static IReadOnlyList<string> NameExistingSeries(BrineZoDbContext db)
    {
        // ToDictionary throws if two document types share a SeriesCode.
        var byCode = Domain.DocTypes.All.Values.ToDictionary(c => c.SeriesCode, c => c);
        // A null code and an empty code both mean the sequence was never named.
        var unnamed = db.DocSequences.Where(s => s.DocTypeCode == null || s.DocTypeCode == "").ToList();
        if (unnamed.Count == 0) return Array.Empty<string>();

        foreach (var row in unnamed)
        {
            // A row whose series code matches no known type keeps an empty DocTypeCode, so it is
            // picked up again on every later run.
            if (!byCode.TryGetValue(row.SeriesCode, out var type)) continue;
            row.DocTypeCode = type.Code;
            row.Name = "Main";
            row.IsDefault = true;
        }
        // One save covers every row changed in the loop.
        db.SaveChanges();
        return new[] { $"named {unnamed.Count} numbering book(s) \"Main\" and tied them to their type" };
    }

    /// <summary>
    /// A company that carries a Cash account but no party under it gets a single Cash party,
    /// so cash can be picked in the party list. Its state code is the company's, or "06"
    /// when the company has none set.
    /// </summary>
    private static IReadOnlyList<string> MakeCashBillable(BrineZoDbContext db)
    {
        var cash = db.Accounts.FirstOrDefault(a => a.SystemTag == "CASH");
        if (cash is null) return Array.Empty<string>();
        // Any party already on the cash account, whatever its name, means nothing is added. This
        // keeps repeated runs from adding a second Cash party.
        if (db.Parties.Any(p => p.AccountId == cash.Id)) return Array.Empty<string>();

        // If the setting is missing or blank, the state code falls back to "06" below.
        var stateCode = db.Settings.Where(s => s.Key == "company.state_code").Select(s => s.Value).FirstOrDefault();
        db.Parties.Add(new Domain.Entities.Party
        {
            Name = "Cash",
            AccountId = cash.Id,
            StateCode = string.IsNullOrWhiteSpace(stateCode) ? "06" : stateCode,
        });
        db.SaveChanges();
        return new[] { "Cash can now be billed to (it is offered in the party list)" };
    }

    /// <summary>
    /// The charge conditions held on a commodity – market fee, HRDF and labour – written out
    /// as expense rules, one row per condition.
    ///
    /// Run once per database. A second run is harmless – the rows it would add already
    /// exist – but the marker stops it from bothering.
    /// </summary>
    private static IReadOnlyList<string> MoveItemConditionsToRules(BrineZoDbContext db)
    {
        // The marker makes this step run at most once per file.
        if (db.Settings.Any(s => s.Key == "patch.item_charge_rules"))
            return Array.Empty<string>();

        var heads = db.ChargeTypes
            .Where(c => c.Code == "MARKET_FEE" || c.Code == "HRDF" || c.Code == "LABOUR")
            .ToDictionary(c => c.Code, c => c.Id);
        // The existing (item, head) pairs are loaded once. Anonymous types with the same property
        // names, order and types compare by value, so the check in Add matches this projection.
        var existing = db.ItemChargeRules
            .Select(r => new { r.ItemId, r.ChargeTypeId }).ToHashSet();

        var made = 0;
        foreach (var item in db.Items.ToList())
        {
            void Add(string code, ChargeRuleMode mode,
                     bool on, decimal pct, decimal upto, decimal perQtl,
                     decimal perUnit, decimal perQty, decimal flat)
            {
                // If a charge head is missing from the file, that condition is skipped.
                if (!heads.TryGetValue(code, out var head)) return;
                // A rule that already exists for this item and head is left untouched, so a rule
                // made by hand is never overwritten.
                if (existing.Contains(new { ItemId = item.Id, ChargeTypeId = head })) return;
                // A commodity that never switched a condition off held no values for it, and
                // writing a row for it would switch off a charge the older fields left alone.
                if (!on && pct == 0 && upto == 0 && perQtl == 0
                    && perUnit == 0 && perQty == 0 && flat == 0) return;

                db.ItemChargeRules.Add(new Domain.Entities.ItemChargeRule
                {
                    ItemId = item.Id,
                    ChargeTypeId = head,
                    Side = ChargeSide.Sale,
                    Enabled = on,
                    Mode = mode,
                    Pct = pct,
                    Upto = upto,
                    PerQtl = perQtl,
                    PerUnit = perUnit,
                    PerQty = perQty,
                    Fixed = flat,
                });
                made++;
            }

            // Market fee, HRDF: a percentage up to the slab, a rate per quintal above it.
            Add("MARKET_FEE", ChargeRuleMode.Slab,
                item.MarketFeeEnabled, pct: item.MarketFeeRate, upto: item.MarketFeeUpto, perQtl: item.MarketFeeElsePerQtl,
                perUnit: 0, perQty: 0, flat: 0);
            Add("HRDF", ChargeRuleMode.Slab,
                item.HrdfEnabled, pct: item.HrdfRate, upto: item.HrdfUpto, perQtl: item.HrdfElsePerQtl,
                perUnit: 0, perQty: 0, flat: 0);

            // Labour: per bag, per quantity and a fixed amount.
            Add("LABOUR", ChargeRuleMode.AddUp,
                item.LabourEnabled, pct: 0, upto: 0, perQtl: 0,
                perUnit: item.LabourPerBag, perQty: item.LabourPerQty, flat: item.LabourFixed);
        }

        // The marker is written even when no rows were made. After that, conditions held on items
        // are not moved by this step again.
        db.Settings.Add(new Domain.Entities.Setting { Key = "patch.item_charge_rules", Value = "1" });
        db.SaveChanges();
        // Only a run that actually wrote rules reports anything.
        return made > 0
            ? new[] { $"moved {made} commodity condition(s) onto the expense-rule table" }
            : Array.Empty<string>();
    }

    /// <summary>
    /// An older file stored the bilty as a JSON string on Document. It now has its own
    /// table: every readable saved row is carried across, then the column is dropped.
    /// </summary>
    private static int BackfillBilty(BrineZoDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        // The connection is opened only if it was closed, and it is closed again only in that
        // case. A connection the caller already had open is left open.
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            // If the column is gone, the move has already finished, or the file never had it.
            // Nothing is read and nothing is dropped.
            if (!ColumnExists(conn, "Documents", "BiltyJson")) return 0;

            var rows = new List<(long Doc, string Json)>();
            using (var cmd = conn.CreateCommand())
            {
                // Null and empty blobs hold no bilty and are not read.
                cmd.CommandText = "SELECT Id, BiltyJson FROM \"Documents\" WHERE BiltyJson IS NOT NULL AND BiltyJson <> '';";
                using var r = cmd.ExecuteReader();
                while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1)));
            }

            var migrated = 0;
            var unreadable = false;
            if (rows.Count > 0)
            {
                // Anything already carried across – because this patch was interrupted –
                // is left as it is, never written twice.
                var already = db.Bilties.Select(b => b.DocumentId).ToHashSet();
                foreach (var (doc, json) in rows)
                {
                    // After an interrupted run, bilties can be saved while the column is still
                    // there. This check stops the second run from inserting them again.
                    if (already.Contains(doc)) continue;
                    Domain.Entities.Bilty? bilty;
                    // A blob that fails to parse or gives null is not carried across. A null one
                    // is dropped with the rest; an unreadable one keeps the column in place.
                    try { bilty = System.Text.Json.JsonSerializer.Deserialize<Domain.Entities.Bilty>(json); }
                    catch { unreadable = true; continue; }      // an unreadable blob is skipped
                    if (bilty is null) continue;

                    // The key is reset so the database assigns a new one. An Id carried in the
                    // JSON could clash with an existing row.
                    bilty.Id = 0;
                    bilty.DocumentId = doc;
                    db.Bilties.Add(bilty);
                    migrated++;
                }
                // Saving before the drop means a failure here leaves the JSON in place to retry,
                // never a dropped column with unsaved rows.
                if (migrated > 0) db.SaveChanges();
            }

            // The column stays while any blob could not be read, so its JSON is not lost.
            if (unreadable) return migrated;

            using (var drop = conn.CreateCommand())
            {
                drop.CommandText = "ALTER TABLE \"Documents\" DROP COLUMN \"BiltyJson\";";
                drop.ExecuteNonQuery();
            }
            return migrated;
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }

    private static void EnsureColumn(
        BrineZoDbContext db, List<string> report, Type entityType, string propertyName)
    {
        var entity = db.Model.FindEntityType(entityType)
            ?? throw new InvalidOperationException($"Unknown entity {entityType.Name}.");
        var table = entity.GetTableName();
        // GetTableName is null for an entity that is not mapped to a table of its own, so there is
        // no column to add.
        if (table is null) return;                               // owned / not persisted
        var property = entity.FindProperty(propertyName)
            ?? throw new InvalidOperationException($"{entityType.Name}.{propertyName} is not mapped.");
        var store = StoreObjectIdentifier.Table(table);
        // A property with no explicit column name is stored under its property name.
        var column = property.GetColumnName(store) ?? propertyName;
        // A property with no configured store type falls back to TEXT.
        var sqlType = property.GetColumnType(store) ?? "TEXT";

        var conn = db.Database.GetDbConnection();
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            if (ColumnExists(conn, table, column)) return;       // already current

            // A new non-nullable column needs a default for the rows already in the table.
            var tail = property.IsNullable ? "NULL" : "NOT NULL DEFAULT '0'";
            using var cmd = conn.CreateCommand();
            // The table and column names are quoted so that a name matching an SQL keyword still
            // works.
            cmd.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {sqlType} {tail};";
            cmd.ExecuteNonQuery();
            report.Add($"added column {table}.{column}");
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }

    private static bool ColumnExists(System.Data.Common.DbConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(\"" + table + "\");";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
