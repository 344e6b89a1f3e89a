/*
 * Starts the game the way a host does, on the data 005 ships: economy.json beside the dll and the
 * data/ files. Every options section is checked as the host starts, the start loads the shipped
 * airport list into world.db, and a new career is made at one of the shipped airports.
 */
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelveRo.Tests.Data;

public sealed class GameStartTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-game-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task AHostOnTheShippedFilesStartsAndMakesANewGame()
    {
        var paths = new GamePaths { DataDirectory = _dir };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "economy.json")).AddInMemoryCollection(TestGame.OnThisMachine);
        builder.Services.AddLannetroGame(builder.Configuration, paths);
        using var host = builder.Build();

        // ValidateOnStart: a section failing its rule, its ranges or the cross-section checks throws here.
        await host.StartAsync();
        var services = host.Services;
        await using (var world = await services.GetRequiredService<IDbContextFactory<WorldDbContext>>().CreateDbContextAsync())
            Assert.True(await world.Airports.AnyAsync(a => a.Icao == "KVNY"));

        var company = await services.GetRequiredService<NewGameService>()
            .CreateCareerAsync("Pacific Charter", "KVNY", paths.AircraftCsvPath);
        await using (var save = await services.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync())
        {
            Assert.Equal(company.Id, (await save.Companies.SingleAsync()).Id);
            Assert.Equal(5, await save.AircraftTypes.CountAsync());
        }
        await host.StopAsync();
    }
}
