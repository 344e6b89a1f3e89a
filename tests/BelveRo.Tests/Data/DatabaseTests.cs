/*
 * Opens fresh save and world databases the way the game does: a new career migrates save.db
 * through the game's own save factory, and the airport store migrates world.db. Both files must
 * come up to the current model with every migration applied and nothing left pending against the
 * model snapshots. On a fresh save, a company-scoped context sees only its own company, a
 * client's history refuses to be rewritten (leaving change detection on), and a cost on a trip
 * no longer an owner's bills no owner.
 */
using BelveRo.Core.Domain;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelveRo.Tests.Data;

public sealed class DatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-db-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task NewCareerBuildsAFreshSaveDatabase()
    {
        var paths = new GamePaths { DataDirectory = _dir };
        var csv = Path.Combine(_dir, "aircraft_performance.csv");
        await File.WriteAllTextAsync(csv, "ICAO,JetCard name\n");
        var saves = new SaveContextFactory(paths, TimeProvider.System);

        var company = await new NewGameService(saves, TimeProvider.System, NullLogger<NewGameService>.Instance)
            .CreateCareerAsync("Test Air", "KTEB", csv);

        Assert.True(File.Exists(paths.SaveDatabasePath));
        await using var db = saves.CreateDbContext();
        Assert.Equal(company.Id, (await db.Companies.SingleAsync()).Id);
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task AirportStoreBuildsAFreshWorldDatabase()
    {
        var paths = new GamePaths { DataDirectory = _dir };
        var worlds = new ServiceCollection()
            .AddDbContextFactory<WorldDbContext>(o => o.UseSqlite("Data Source=" + paths.WorldDatabasePath))
            .BuildServiceProvider()
            .GetRequiredService<IDbContextFactory<WorldDbContext>>();

        var info = await new AirportStore(worlds, NullLogger<AirportStore>.Instance).GetInfoAsync();

        Assert.Equal(0, info!.AirportCount);
        await using var db = await worlds.CreateDbContextAsync();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task AScopedSaveSeesOnlyItsOwnCompany()
    {
        var saves = await FreshSaveAsync();
        Company a = new() { Name = "Alpha Air", HomeBaseIcao = "KTEB" }, b = new() { Name = "Bravo Air", HomeBaseIcao = "KVNY" };
        await using (var db = saves.CreateDbContext())
        {
            db.Companies.AddRange(a, b);
            await db.SaveChangesAsync();
        }

        using (CompanyScope.For(a.Id))
        {
            await using var db = saves.CreateDbContext();
            Assert.Equal(a.Id, (await db.Companies.SingleAsync()).Id);
        }
    }

    [Fact]
    public async Task AClientsHistoryIsOnlyAddedTo()
    {
        var saves = await FreshSaveAsync();
        var client = new Client { Name = "Ann Lee" };
        var row = new ClientHistory { ClientId = client.Id, Line = "First trip" };
        await using var db = saves.CreateDbContext();
        db.AddRange(client, row);
        await db.SaveChangesAsync();

        row.Line = "Another trip";

        Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.SaveChangesAsync());
        // A refused save leaves change detection on.
        Assert.True(db.ChangeTracker.AutoDetectChangesEnabled);
    }

    [Fact]
    public async Task ACostOnATripNoLongerTheOwnersBillsNoOwner()
    {
        var saves = await FreshSaveAsync();
        var deal = new ManagementAgreement { Status = ManagementStatus.Active, OwnerName = "Ann Lee" };
        var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KTEB", IsOwnerTrip = true, ManagementId = deal.Id };
        await using var db = saves.CreateDbContext();
        db.AddRange(deal, trip);
        await db.SaveChangesAsync();

        trip.IsOwnerTrip = false;
        db.LedgerEntries.Add(new LedgerEntry { Amount = -500m, Category = LedgerCategory.Fuel, TripId = trip.Id, AircraftId = Guid.NewGuid() });
        await db.SaveChangesAsync();

        Assert.DoesNotContain(await db.LedgerEntries.ToListAsync(), l => l.MirrorOfId != null);
    }

    private async Task<SaveContextFactory> FreshSaveAsync()
    {
        var saves = new SaveContextFactory(new GamePaths { DataDirectory = _dir }, TimeProvider.System);
        await using var db = saves.CreateDbContext();
        await db.Database.MigrateAsync();
        return saves;
    }
}
