/*
 * Creates a seeded company-year database for tests and adds parties and items to it, each time
 * through a short-lived context from the pooled factory it returns. Seeded must run first, because
 * AddParty and AddItem read an account group and a unit from the database and throw if none
 * matches.
 */
using BrineZo.Data;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BrineZo.Tests;

/// <summary>A seeded, encrypted company-year database (2025-26) for the tests, and masters added to it.</summary>
internal static class TestBooks
{
    public static IDbContextFactory<BrineZoDbContext> Seeded(string dbPath)
    {
        var factory = new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>()
            .UseSqlite(DbKey.ConnString(dbPath)).Options);
        using var db = factory.CreateDbContext();
        db.Database.EnsureCreated();
        SchemaPatch.Apply(db);
        SeedData.EnsureSeeded(db, 2025);
        return factory;
    }

    /// <summary>
    /// The party and its PARTY account are saved in one SaveChanges with state code "06", and the
    /// party's generated id is returned.
    /// </summary>
    public static long AddParty(IDbContextFactory<BrineZoDbContext> factory, string name, string group, decimal share = 0m)
    {
        using var db = factory.CreateDbContext();
        var account = new Account { Name = name, Kind = "PARTY", AccountGroupId = db.AccountGroups.First(g => g.Name == group).Id };
        var party = new Party { Name = name, Account = account, StateCode = "06", SharePercent = share };
        db.Parties.Add(party);
        db.SaveChanges();
        return party.Id;
    }

    public static long AddItem(IDbContextFactory<BrineZoDbContext> factory, string name)
    {
        using var db = factory.CreateDbContext();
        // The item takes whichever unit comes first.
        var item = new Item { Name = name, UnitId = db.Units.First().Id, HsnCode = "1001" };
        db.Items.Add(item);
        db.SaveChanges();
        return item.Id;
    }
}
