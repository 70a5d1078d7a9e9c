/*
 * Maps the domain entities to an Entity Framework Core model and rewrites normalized names just
 * before every save. OnModelCreating first gives every non-nullable decimal property precision 18.
 * It then sets unique indexes, enum-to-string columns and delete behaviour per entity. The
 * SaveChanges overrides fill each NameNorm column from its Name, so the unique NameNorm indexes
 * reject names that differ only in case or spacing. Norm is the single rule that produces those
 * keys.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// The options come in through the primary constructor and go straight to the base context. Each
/// DbSet property calls Set&lt;T&gt;() on every access rather than holding a field.
/// </summary>
public class BrineZoDbContext(DbContextOptions<BrineZoDbContext> options) : DbContext(options)
{
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Party> Parties => Set<Party>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<ChargeType> ChargeTypes => Set<ChargeType>();
    public DbSet<FiscalYear> FiscalYears => Set<FiscalYear>();
    public DbSet<DocSequence> DocSequences => Set<DocSequence>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<FormChargeDefault> FormChargeDefaults => Set<FormChargeDefault>();
    public DbSet<FormSetting> FormSettings => Set<FormSetting>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentLine> DocumentLines => Set<DocumentLine>();
    public DbSet<DocumentCharge> DocumentCharges => Set<DocumentCharge>();
    public DbSet<DocumentTax> DocumentTaxes => Set<DocumentTax>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<LedgerEntry> LedgerEntries => Set<LedgerEntry>();
    public DbSet<StockMove> StockMoves => Set<StockMove>();
    public DbSet<Bilty> Bilties => Set<Bilty>();
    public DbSet<PartyDetail> PartyDetails => Set<PartyDetail>();
    public DbSet<PartyAddress> PartyAddresses => Set<PartyAddress>();
    public DbSet<ItemChargeRule> ItemChargeRules => Set<ItemChargeRule>();
    public DbSet<DocumentLineChargeRule> DocumentLineChargeRules => Set<DocumentLineChargeRule>();
    public DbSet<ChequeProfile> ChequeProfiles => Set<ChequeProfile>();
    public DbSet<TagProfile> TagProfiles => Set<TagProfile>();
    public DbSet<DheriMark> DheriMarks => Set<DheriMark>();
    public DbSet<MillingBom> MillingBoms => Set<MillingBom>();
    public DbSet<MillingBomLine> MillingBomLines => Set<MillingBomLine>();

    /// <summary>
    /// Calls to Entity&lt;T&gt;() here only add to what conventions already found, so relationships
    /// and keys not listed keep their conventional mapping.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        // Default decimal precision
        foreach (var prop in mb.Model.GetEntityTypes()
            .SelectMany(t => t.GetProperties())
            .Where(p => p.ClrType == typeof(decimal)))
            prop.SetPrecision(18);

        mb.Entity<AccountGroup>(e =>
        {
            // NameNorm is written by NormalizeNames, so " cane  juice" and "CANE JUICE" both
            // become "CANE JUICE" and collide on this index.
            e.HasIndex(x => x.NameNorm).IsUnique();
            // Enum conversions to string store the member name, so renaming an enum member breaks
            // rows that are already stored.
            e.Property(x => x.Nature).HasConversion<string>();
            // Restrict stops a group that still has child groups from being deleted, since
            // children point at it through ParentId.
            e.HasOne(x => x.Parent).WithMany().HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Restrict);
            // Level, Path and RootName have no columns, so queries cannot filter or sort on them
            // in the database.
            e.Ignore(x => x.Level); e.Ignore(x => x.Path); e.Ignore(x => x.RootName);
        });
        mb.Entity<Account>(e =>
        {
            e.HasIndex(x => x.NameNorm).IsUnique();
            e.HasIndex(x => x.SystemTag).IsUnique();
            e.HasOne(x => x.AccountGroup).WithMany().HasForeignKey(x => x.AccountGroupId).OnDelete(DeleteBehavior.Restrict);
        });
        mb.Entity<Party>(e =>
        {
            e.HasIndex(x => x.NameNorm).IsUnique();
            // Together with the one-to-one mapping below, this unique index lets an account back
            // at most one party.
            e.HasIndex(x => x.AccountId).IsUnique();
            e.HasOne(x => x.Account).WithOne().HasForeignKey<Party>(x => x.AccountId);
        });
        mb.Entity<Unit>(e =>
        {
            e.HasIndex(x => x.NameNorm).IsUnique();
            e.Property(x => x.ConversionOp).HasConversion<string>();
        });
        mb.Entity<Item>(e =>
        {
            e.HasIndex(x => x.NameNorm).IsUnique();
            e.HasOne(x => x.Unit).WithMany().HasForeignKey(x => x.UnitId);
        });

        mb.Entity<ItemChargeRule>(e =>
        {
            // Allows one rule per item, charge type and side; a second rule for the same triple
            // fails on insert.
            e.HasIndex(x => new { x.ItemId, x.ChargeTypeId, x.Side }).IsUnique();
            e.Property(x => x.Side).HasConversion<string>();
            e.Property(x => x.Mode).HasConversion<string>();
            e.HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId).OnDelete(DeleteBehavior.Cascade); // cascade allowed: rules, not documents
            e.HasOne(x => x.ChargeType).WithMany().HasForeignKey(x => x.ChargeTypeId).OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<DocumentLineChargeRule>(e =>
        {
            e.HasIndex(x => x.DocumentLineId);
            e.Property(x => x.Mode).HasConversion<string>();
            // Deleting a document line removes its charge rules, which matches the cascade from
            // Document to Lines.
            e.HasOne(x => x.DocumentLine).WithMany(l => l.ChargeRules).HasForeignKey(x => x.DocumentLineId).OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<ChargeType>(e =>
        {
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.CalcBasis).HasConversion<string>();
            // Restrict: a charge type referenced by a rule/default/line cannot be
            // deleted out from under them (matches Item/Party/Unit delete safety).
            e.HasOne(x => x.ExpenseAccount).WithMany().HasForeignKey(x => x.ExpenseAccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.IncomeAccount).WithMany().HasForeignKey(x => x.IncomeAccountId).OnDelete(DeleteBehavior.Restrict);
        });
        mb.Entity<FiscalYear>(e => e.HasIndex(x => x.Code).IsUnique());
        mb.Entity<DocSequence>(e =>
        {
            // A series code is unique within a fiscal year, while DocTypeCode is indexed only for
            // lookup, so one type can have several series.
            e.HasIndex(x => new { x.FiscalYearId, x.SeriesCode }).IsUnique();
            e.HasIndex(x => new { x.FiscalYearId, x.DocTypeCode });
            // NextNumber is in the UPDATE's WHERE clause. If two contexts read the same value and
            // both increment it, the second save throws DbUpdateConcurrencyException instead of
            // issuing the same number twice.
            e.Property(x => x.NextNumber).IsConcurrencyToken();
        });
        mb.Entity<Setting>(e => e.HasIndex(x => x.Key).IsUnique());
        mb.Entity<FormChargeDefault>(e =>
        {
            // Allows one default per document type and charge type; deleting the charge type
            // deletes its defaults.
            e.HasIndex(x => new { x.DocTypeCode, x.ChargeTypeId }).IsUnique();
            e.HasOne(x => x.ChargeType).WithMany().HasForeignKey(x => x.ChargeTypeId).OnDelete(DeleteBehavior.Cascade);
        });
        mb.Entity<FormSetting>(e => e.HasIndex(x => x.DocTypeCode).IsUnique());

        mb.Entity<Document>(e =>
        {
            // Document numbers repeat across fiscal years and document types but not within one
            // pair.
            e.HasIndex(x => new { x.FiscalYearId, x.DocTypeCode, x.DocNo }).IsUnique();
            e.HasIndex(x => x.DocDate);
            e.HasIndex(x => new { x.PartyId, x.DocDate });
            e.HasIndex(x => x.DocTypeCode);
            // A party with documents cannot be deleted.
            e.HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId).OnDelete(DeleteBehavior.Restrict);
            // The cascades on this and the following collections mean that deleting a document
            // also deletes its lines, charges, taxes, journal lines, ledger entries and stock
            // moves.
            e.HasMany(x => x.Lines).WithOne(l => l.Document).HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Charges).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Taxes).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.JournalLines).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.LedgerEntries).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.StockMoves).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.Status).HasConversion<string>();
            e.Property(x => x.SupplyType).HasConversion<string>();
        });
        mb.Entity<DocumentLine>(e =>
        {
            e.HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId).OnDelete(DeleteBehavior.Restrict);
            // Restrict, not SetNull: a stock-out line's FarmerPartyId is an input
            // read by CaneFifo at post/finalize; silently nulling the pool owner
            // would strand the feed payable while quietly clearing cane custody.
            e.HasOne(x => x.FarmerParty).WithMany().HasForeignKey(x => x.FarmerPartyId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.BuyerParty).WithMany().HasForeignKey(x => x.BuyerPartyId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.DocumentId);
            e.HasIndex(x => x.ItemId);
            // SourceLineId has only an index here, with no relationship configured in this block.
            e.HasIndex(x => x.SourceLineId);
        });
        mb.Entity<DocumentCharge>(e =>
        {
            e.HasOne(x => x.ChargeType).WithMany().HasForeignKey(x => x.ChargeTypeId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.DocumentId);
        });
        mb.Entity<DocumentTax>(e => { e.Property(x => x.TaxType).HasConversion<string>(); e.HasIndex(x => x.DocumentId); });
        mb.Entity<JournalLine>(e => { e.HasOne(x => x.Account).WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict); e.HasIndex(x => x.DocumentId); });
        mb.Entity<LedgerEntry>(e =>
        {
            // The two composite indexes serve date-ordered statements per account and per party.
            e.HasIndex(x => new { x.AccountId, x.EntryDate });
            e.HasIndex(x => new { x.PartyId, x.EntryDate });
            e.HasIndex(x => x.DocumentId);
            e.HasOne(x => x.Account).WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
        });
        mb.Entity<StockMove>(e =>
        {
            e.HasIndex(x => new { x.ItemId, x.MoveDate });
            e.HasIndex(x => x.DocumentId);
            e.Property(x => x.Direction).HasConversion<string>();
            e.Property(x => x.Ownership).HasConversion<string>();
            e.HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId).OnDelete(DeleteBehavior.Restrict);
        });

        mb.Entity<DheriMark>(e =>
        {
            // The unique source line gives each document line at most one mark. The relationship
            // below has no navigation, so the mark is reached only through SourceLineId, and
            // deleting the line deletes the mark.
            e.HasIndex(x => x.SourceLineId).IsUnique();
            e.HasOne<DocumentLine>().WithMany()
             .HasForeignKey(x => x.SourceLineId).OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<Bilty>(e =>
        {
            // Allows at most one bilty per document; it is deleted with the document.
            e.HasIndex(x => x.DocumentId).IsUnique();
            e.HasOne<Document>().WithOne().HasForeignKey<Bilty>(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<PartyAddress>(e =>
        {
            e.HasIndex(x => x.PartyId);
            // Addresses belong to the party's Addresses collection and are removed when the party
            // is deleted.
            e.HasOne<Party>().WithMany(p => p.Addresses).HasForeignKey(x => x.PartyId).OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<MillingBom>(e =>
        {
            e.HasIndex(x => x.NameNorm).IsUnique();
            // BOM lines have no back-navigation and are deleted with their BOM, while the item
            // each line uses cannot be deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.MillingBomId).OnDelete(DeleteBehavior.Cascade);
        });
        mb.Entity<MillingBomLine>(e =>
        {
            e.HasIndex(x => x.MillingBomId);
            e.HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId).OnDelete(DeleteBehavior.Restrict);
        });

        mb.Entity<PartyDetail>(e =>
        {
            // Allows one party detail per document, reached as Document.PartyDetail and deleted
            // with it.
            e.HasIndex(x => x.DocumentId).IsUnique();
            e.HasOne<Document>().WithOne(d => d.PartyDetail).HasForeignKey<PartyDetail>(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// The parameterless SaveChanges and SaveChangesAsync delegate to these overloads, so every
    /// save path normalizes names first.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess) { NormalizeNames(); return base.SaveChanges(acceptAllChangesOnSuccess); }
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default) { NormalizeNames(); return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct); }

    private void NormalizeNames()
    {
        // Entries() detects changes first, so edited entities show as Modified. NameNorm set here
        // is picked up by the detection the base save runs again. Deleted and unchanged entities
        // keep their stored NameNorm.
        foreach (var e in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            // Entity types without a case here are left untouched.
            switch (e.Entity)
            {
                case AccountGroup g: g.NameNorm = Norm(g.Name); break;
                case Account a: a.NameNorm = Norm(a.Name); break;
                case Party p: p.NameNorm = Norm(p.Name); break;
                case Item i: i.NameNorm = Norm(i.Name); break;
                case Unit u: u.NameNorm = Norm(u.Name); break;
                case MillingBom m: m.NameNorm = Norm(m.Name); break;
            }
        }
    }

    /// <summary>
    /// Splits only on the space character. For "  cane   juice ", Trim gives "cane   juice",
    /// upper-casing gives "CANE   JUICE", and dropping empty pieces gives "CANE JUICE". Tabs stay
    /// inside words, an empty name yields "", and a null name throws.
    /// </summary>
    public static string Norm(string name)
        => string.Join(' ', name.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
