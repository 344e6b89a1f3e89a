/*
 * The pilot through the container AddLannetroGame builds: a ticket is bought while the board has
 * jobs, the sandbox start's aircraft is in condition with its pilot at home, and the developer
 * tools add a class rating.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.NewGame;
using BelveRo.Core.Pilot;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class PilotTests
{
    [Fact]
    public async Task ATicketIsBoughtWithJobsOnTheBoard()
    {
        // Starts a game with the default settings; the later test passes career: false, so this
        // one runs with whatever company and base TestGame sets up by default.
        await using var game = await TestGame.StartAsync();
        // The block disposes the save context, which commits the ledger entry before any game
        // service reads it.
        await using (var save = await game.SaveAsync())
        {
            // Posts 10,000 of starting capital to the company's ledger, so the catch-up pass and
            // the later ticket purchase see that balance.
            save.LedgerEntries.Add(new LedgerEntry { CompanyId = game.Company.Id, OccurredUtc = DateTime.UtcNow,
                Category = LedgerCategory.StartingCapital, Amount = 10_000m, Description = "Starting capital" });
            await save.SaveChangesAsync();
        }
        // The catch-up pass fills the charter board; the next line only checks that the board
        // listed under "SOCAL" is not empty.
        await game.Get<ICatchUpService>().RunAsync();
        Assert.NotEmpty((await game.Get<ICharterBoardService>().ListAsync("SOCAL")).Jobs);

        // A null answer from TravelAsync means the trip was made. The next line reads the pilot's
        // whereabouts back to confirm the move to KSNA.
        Assert.Null(await game.Get<ITravelService>().TravelAsync("KSNA"));
        Assert.Equal("KSNA", (await game.Get<ITravelService>().WhereaboutsAsync()).Icao);
    }

    [Fact]
    public async Task TheSandboxStartsJetIsAtHomeInConditionAndItsPilotThere()
    {
        await using var game = await TestGame.StartAsync(career: false);

        // Creates the sandbox company with 5,000,000 in capital and the tail N700LG. It reads the
        // aircraft types from the CSV at the game's path.
        var company = await game.Get<NewGameService>().CreateAsync(
            new NewGameSettings("Sandbox Air", 5_000_000m, "N700LG"), game.Paths.AircraftCsvPath);

        await using var db = await game.SaveAsync();
        // Include loads the aircraft type so JetCardName can be read. SingleAsync also asserts
        // that the new company owns exactly one aircraft.
        var jet = await db.Aircraft.Include(a => a.Type).SingleAsync(a => a.CompanyId == company.Id);
        Assert.Equal((NewGameFactory.StarterAircraftName, "KVNY"), (jet.Type.JetCardName, jet.LocationIcao));
        // SingleAsync on Companies passes only if the sandbox company is the only one in this
        // save.
        Assert.Equal((100, "KVNY"), (jet.ConditionPercent, (await db.Companies.SingleAsync()).PilotLocationIcao));
    }

    [Fact]
    public async Task TheDeveloperToolsAddAClassRating()
    {
        await using var game = await TestGame.StartAsync();

        // Passes "set" unchanged; the assertion then expects the single-engine turbine rating
        // among the ratings the pilot holds.
        await game.Get<IDeveloperService>().AddRatingAsync("set");

        Assert.Contains(RatingCodes.SingleEngineTurbine, (await game.Get<IPilotService>().StateAsync()).Held);
    }
}
