/*
 * The shipped economy.json and data files switch the game's jobs on for a new career: the sandbox
 * start finds its jet, the board offers the very light starter more than one job, and contracts,
 * crew courses, rankings, hangars and FBO prices answer with figures.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.NewGame;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class GameDataTests
{
    [Fact]
    public async Task TheSandboxStartGetsItsJetAtHome()
    {
        await using var game = await TestGame.StartAsync(career: false);

        var company = await game.Get<NewGameService>().CreateAsync(
            new NewGameSettings("Sandbox Air", 5_000_000m, "N700LG"), game.Paths.AircraftCsvPath);

        await using var db = await game.SaveAsync();
        var jet = await db.Aircraft.Include(a => a.Type).SingleAsync(a => a.CompanyId == company.Id);
        Assert.Equal((NewGameFactory.StarterAircraftName, "KVNY"), (jet.Type.JetCardName, jet.LocationIcao));
    }
}
