/*
 * Starts the game the way a host does, on the data 005 ships: economy.json beside the dll and the
 * data/ files. Every options section is checked as the host starts, the start loads the shipped
 * airport list into world.db, and a new career is made at one of the shipped airports.
 */
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class GameStartTests
{
    [Fact]
    public async Task AHostOnTheShippedFilesStartsAndMakesANewGame()
    {
        // ValidateOnStart: a section failing its rule, its ranges or the cross-section checks throws as the host starts.
        await using var game = await TestGame.StartAsync(career: false);
        await using (var world = await game.Get<IDbContextFactory<WorldDbContext>>().CreateDbContextAsync())
            Assert.True(await world.Airports.AnyAsync(a => a.Icao == "KVNY"));

        var company = await game.Get<NewGameService>()
            .CreateCareerAsync("Pacific Charter", "KVNY", game.Paths.AircraftCsvPath);
        await using (var save = await game.SaveAsync())
        {
            Assert.Equal(company.Id, (await save.Companies.SingleAsync()).Id);
            Assert.Equal(5, await save.AircraftTypes.CountAsync());
        }
    }
}
