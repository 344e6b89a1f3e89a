/*
 * The shipped economy.json and data files switch the game's jobs on for a new career: the board
 * offers the very light starter more than one job, and contracts,
 * crew courses, rankings, hangars and FBO prices answer with figures.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Rankings;
using BelveRo.Core.NewGame;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class GameDataTests
{
    [Fact]
    public async Task TheBoardOffersTheVeryLightStarterMoreThanOneJobItCanBook()
    {
        await using var game = await TestGame.StartAsync();
        var starter = game.Get<IStarterService>();
        Assert.Empty(await starter.TakeStarterLeaseAsync("Cessna Citation Mustang"));

        Assert.Null((await game.Get<ICatchUpService>().RunAsync()).Problem);
        var jobs = (await game.Get<ICharterBoardService>().ListAsync("SOCAL")).Jobs
            .Where(j => !j.Job.IsFreelance && j.Job.MinClass <= AircraftClass.VeryLightJet && j.Job.DepartureWindowStartUtc > DateTime.UtcNow.AddHours(12)).ToList();

        Assert.True(jobs.Count > 1);
        Assert.Empty((await game.Get<ITripService>().BookAsync(jobs[0].Job.Id)).Blockers);
    }

    [Fact]
    public async Task TheJobsThatWereOffAnswerWithFigures()
    {
        await using var game = await TestGame.StartAsync();
        Assert.Empty(await game.Get<IStarterService>().TakeStarterLeaseAsync("Cessna Citation Mustang"));
        Assert.Null((await game.Get<ICatchUpService>().RunAsync()).Problem);

        // Contracts are open (offers come once the market makes clients), the rankings listed, an FBO priced.
        Assert.True((await game.Get<IContractService>().ListAsync()).Enabled);
        var table = await game.Get<IRankingService>().TableAsync(RankingMeasure.Reputation, RankingPeriod.AllTime, "SOCAL", false);
        Assert.NotEqual("The rankings are off on this server.", table.Explanation);
        Assert.All((await game.Get<IFacilityService>().AirportAsync("KVNY")).Fbos, f => Assert.True(f.Price > 0));

        // A hired pilot is quoted a course with its fee.
        var crew = game.Get<ICrewService>();
        var pilot = await game.HiredPilotAsync();
        var quote = await crew.QuoteTrainingAsync(pilot.Id);
        Assert.Empty(quote.Problems);
        Assert.Contains(quote.Courses, c => c.Course.FeeUsd > 0);

        // The starter jet gets a hangar at its rent.
        var facilities = game.Get<IFacilityService>();
        var jet = Assert.Single(await facilities.HangarsAsync());
        Assert.True(jet.MonthlyRent > 0);
        Assert.Empty(await facilities.RentHangarAsync(jet.AircraftId));
    }
}
