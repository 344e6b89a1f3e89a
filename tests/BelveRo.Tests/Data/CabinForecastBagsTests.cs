/*
 * The Inflight, ClientsMap, Forecast and Luggage sections of the shipped economy.json at work,
 * through the container AddLannetroGame builds and a new career at KVNY with a Phenom: on a board
 * job's leg with its party aboard, run through the server's CabinRun as the stand-in runs a
 * streamed flight's cabin, the seatbelt sign and the drinks are taken at cruise, the leg is settled
 * with a cabin score and the client is on the clients map; the week near you bands busy the days
 * a shipped event lifts the region's postings, and a firm date two clients share counts in the week
 * when the client of its lead row is at the origin; a board job carries the bags verdict for the
 * jet, and a leisure trip to the client's second home is weighed for the season there.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Efb;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class CabinForecastBagsTests
{
    [Fact]
    public async Task TheSignAndTheDrinksAreTakenOnALegWithItsPartyScoredAtSettlementAndTheClientIsOnTheMap()
    {
        var fly = new FlyingLoopTests();
        var (game, jet) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        // The jet and its pilot wait at the job's origin, so its first leg carries the party.
        await using (var save = await game.SaveAsync())
        {
            await save.Aircraft.Where(a => a.Id == jet.Id).ExecuteUpdateAsync(u => u.SetProperty(a => a.LocationIcao, job.OriginIcao));
            await save.Companies.ExecuteUpdateAsync(u => u.SetProperty(c => c.PilotLocationIcao, job.OriginIcao));
        }
        await fly.TakeInHandAsync(game, job);
        var run = new CabinRun(game.Get<InflightOptions>(), game.Get<TrackingOptions>(), fly._clock);
        run.Start(await game.Get<ICabinService>().InflightLegAsync(jet.Id));
        var answers = new List<CabinAnswer>();

        // Out over the sea and back, for a cruise long enough to serve in; each sample stamped by the
        // run, taken by the tracker and the run moved on (stubs/GameServer/ServerCabin.cs's Take).
        await fly.FlyTripAsync(game, jet.Id, via: [(33.0, -120.5)], take: (tracker, sample) =>
        {
            var stamped = run.Stamp(sample);
            tracker.Process(stamped);
            run.After(tracker, stamped);
            if (tracker.Phase == FlightPhase.Cruise && answers.Count == 0)
                answers.AddRange([run.SetSign(false, sample.WallUtc).Item1, run.Serve(InflightServing.Drinks, tracker.Phase, !sample.OnGround)]);
            else if (tracker.Phase == FlightPhase.Descent && answers.Count == 2)
                answers.Add(run.SetSign(true, sample.WallUtc).Item1);
        });

        Assert.True(answers.Count == 3 && answers.All(a => a.Ok), string.Join(" | ", answers.Select(a => a.Text)));
        await using var db = await game.SaveAsync();
        var first = await db.TripLegs.Where(l => l.TripId == job.Id && l.IsOccupied).OrderBy(l => l.Sequence).FirstAsync();
        var log = await db.FlightLogs.SingleAsync(l => l.Id == first.FlightLogId);
        Assert.True(log.InflightCredit > 0);
        Assert.Equal("drinks for the passengers to help themselves at cruise", log.InflightCreditWords);
        Assert.Contains(await game.Get<IClientService>().WhereaboutsAsync(), w => w.ClientId == job.ClientId);
    }

    [Fact]
    public async Task TheWeekNearYouBandsTheDaysBeforeAnEventBusy()
    {
        // Four days before the Rose Bowl at KBUR (1 January): the days the event lifts the region's postings against the rest.
        var clock = new FlyingLoopTests.Clock { Now = new DateTime(2027, 12, 28, 18, 0, 0, DateTimeKind.Utc) };
        await using var game = await TestGame.StartAsync(time: clock);

        var week = Assert.Single(await game.Get<ICharterBoardService>().ForecastAsync(["SOCAL"]));

        Assert.Equal([.. Enumerable.Repeat(ForecastBand.Busy, 5), ForecastBand.Usual, ForecastBand.Usual], week.Days.Select(d => d.Band));
    }

    [Fact]
    public async Task AFirmDateTwoClientsShareCountsInTheWeekWhenTheClientOfItsLeadRowIsAtTheOrigin()
    {
        var clock = new FlyingLoopTests.Clock { Now = new DateTime(2027, 6, 8, 18, 0, 0, DateTimeKind.Utc) };
        await using var game = await TestGame.StartAsync(time: clock);
        await using var db = await game.SaveAsync();
        await db.ClientAgendaEntries.ExecuteUpdateAsync(u => u.SetProperty(e => e.Status, AgendaStatus.Dropped));
        // The lower client id stands away from the origin; the other client, on the lead row (the lower row id), is there.
        var two = (await db.Clients.Where(c => c.FirmId == null).Take(2).ToListAsync()).OrderBy(c => c.Id).ToList();
        foreach (var (row, client, at) in new[] { (1, two[1], "KVNY"), (2, two[0], "KLAS") })
        {
            await db.Clients.Where(c => c.Id == client.Id).ExecuteUpdateAsync(u => u
                .SetProperty(c => c.CurrentIcao, at).SetProperty(c => c.IntentUntilUtc, (DateTime?)null));
            db.ClientAgendaEntries.Add(new ClientAgendaEntry { Id = new Guid($"00000000-0000-0000-0000-00000000000{row}"),
                ClientId = client.Id, RegionId = "SOCAL", Status = AgendaStatus.Planned, OriginIcao = "KVNY", PlaceIcao = "KLAS",
                FirmDateKey = "offsite", StartUtc = clock.Now.AddDays(2), PostAtUtc = clock.Now, LastMomentUtc = clock.Now.AddDays(2) });
        }
        await db.SaveChangesAsync();

        var board = game.Get<CharterBoardService>();
        var (_, week, _) = Assert.Single(await board.ForecastAsync([.. board.Regions().Where(r => r.Id == "SOCAL")], clock.Now, default));

        Assert.Equal(1, week.Sum(d => d.ClientDates));
    }

    [Fact]
    public async Task ABoardJobCarriesTheBagsVerdictForTheJet()
    {
        var fly = new FlyingLoopTests();
        var (game, _) = await fly.StartAsync();
        await using var _ = game;
        await game.Get<ICatchUpService>().RunAsync();

        var board = await game.Get<ICharterBoardService>().ListAsync("SOCAL");

        var bags = board.Jobs.First(j => !j.Job.IsFreelance).Luggage!;
        Assert.Equal(LuggageFit.Fits, bags.Fit);
        Assert.EndsWith(" · fits", bags.Line);
    }

    [Fact]
    public async Task ALeisureTripToTheClientsSecondHomeIsWeighedForTheSeasonThere()
    {
        await using var game = await TestGame.StartAsync(career: false);
        var trip = new Trip { Type = TripType.Leisure, Pax = 2, OriginIcao = "KVNY", DestinationIcao = "KLAS",
            DepartureWindowStartUtc = new DateTime(2027, 6, 8, 18, 0, 0, DateTimeKind.Utc) };
        var client = new Client { Profile = new ClientProfile { SecondHomes = [new SeasonalHome { Icao = "KLAS" }] } };

        Assert.True((await game.Get<CharterBoardService>().LuggageTripAsync(trip, client, default))!.SecondHomeSeason);
    }
}
