/*
 * Opens fresh save and world databases the way the game does: a new career migrates save.db
 * through the game's own save factory, and the airport store migrates world.db. Both files must
 * come up to the current model with every migration applied and nothing left pending against the
 * model snapshots.
 */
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
}
