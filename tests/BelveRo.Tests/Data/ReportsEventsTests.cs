/*
 * Reports, events and the company news through the container AddLannetroGame builds: the analytics
 * split a month's operating cost from a loan payment's interest, survive a leg flown in an aircraft
 * outside the fleet, and itemise a trip's maintenance and FBO costs; the world pass lists the shipped
 * recurring events and posts tenders for the major ones; three days before the shipped Rose Bowl, world
 * passes draw clients' trips to it and its group tenders from origins within reach, and a round trip split
 * as it is taken in hand holds one slot in the crowd; a crew notice reaches the company news log, and a crew
 * member past their date leaves and is unseated from the boarding trip they sit on.
 */
using System.Linq.Expressions;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class ReportsEventsTests
{
    private static async Task PostAsync(TestGame game, params LedgerEntry[] entries)
    {
        await using var db = await game.SaveAsync();
        foreach (var e in entries)
        {
            e.CompanyId = game.Company.Id;
            e.OccurredUtc = DateTime.UtcNow.AddMinutes(-1);
            db.LedgerEntries.Add(e);
        }
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task TheAnalyticsSplitOperatingCostsFromFinancingAndTieALegOutsideTheFleetToNoAircraft()
    {
        await using var game = await TestGame.StartAsync();
        var log = new FlightLog { CompanyId = game.Company.Id, AircraftId = Guid.NewGuid(), DepartureIcao = "KVNY", ArrivalIcao = "KPSP",
            BlockOutUtc = DateTime.UtcNow.AddHours(-2), BlockInUtc = DateTime.UtcNow.AddHours(-1) };
        await using (var db = await game.SaveAsync())
        {
            db.FlightLogs.Add(log);
            await db.SaveChangesAsync();
        }
        await PostAsync(game,
            new LedgerEntry { Category = LedgerCategory.StartingCapital, Amount = 50_000m, Description = "Capital" },
            new LedgerEntry { Category = LedgerCategory.FixedCost, Amount = -2_000m, Description = "Insurance" },
            new LedgerEntry { Category = LedgerCategory.LoanInterest, Amount = -500m, Description = "Loan payment: interest" },
            new LedgerEntry { Category = LedgerCategory.LoanPrincipal, Amount = -1_500m, Description = "Loan payment: principal" },
            new LedgerEntry { Category = LedgerCategory.PilotPay, Amount = 900m, FlightLogId = log.Id, Description = "Freelance leg" });

        var charts = await game.Get<IReportService>().ChartsAsync(ChartPeriod.Days30);

        var f = charts.Figures;
        Assert.Equal((900m, -2_000m, -500m, -1_600m), (f.Revenue, f.OperatingCosts, f.FinancingCosts, f.NetIncome));
        var month = charts.Months[^1];
        Assert.Equal((-2_000m, -500m, -1_600m), (month.OperatingCosts, month.FinancingCosts, month.Net));
        Assert.Equal(900m, charts.Untied.Revenue);
    }

    [Fact]
    public async Task ATripResultItemisesItsMaintenanceAndFboCosts()
    {
        await using var game = await TestGame.StartAsync();
        var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KPSP", CompanyId = game.Company.Id, SettledUtc = DateTime.UtcNow };
        await using (var db = await game.SaveAsync())
        {
            db.Trips.Add(trip);
            await db.SaveChangesAsync();
        }
        await PostAsync(game,
            new LedgerEntry { Category = LedgerCategory.CharterRevenue, Amount = 9_000m, TripId = trip.Id, Description = "Charter" },
            new LedgerEntry { Category = LedgerCategory.MaintenanceWork, Amount = -700m, TripId = trip.Id, Description = "Maintenance and reserves" },
            new LedgerEntry { Category = LedgerCategory.FboCosts, Amount = -300m, TripId = trip.Id, Description = "Landing and handling" });

        var pnl = Assert.Single(await game.Get<ILedgerService>().TripResultsAsync()).Pnl;

        Assert.Equal((-700m, -300m, 0m, 8_000m), (pnl.Variable, pnl.Fees, pnl.Other, pnl.Net));
    }

    [Fact]
    public async Task TheWorldPassListsTheRecurringEventsAndPostsTendersForTheMajorOnes()
    {
        // A year ahead, so every shipped event's next edition is in both windows whatever the date.
        await using var game = await TestGame.StartAsync(new Dictionary<string, string?>
        {
            ["Events:LookAheadDays"] = "400", ["Charters:Tenders:PostDaysBefore"] = "400",
        });

        await game.Get<CatchUpService>().RunWorldAsync();

        var events = await game.Get<IEventService>().UpcomingAsync();
        Assert.Contains(events, e => e.Name == "Academy Awards" && e.IsMajor && e.AirportIcao == "KVNY");
        Assert.Contains(events, e => e.Name == "Los Angeles Marathon" && !e.IsMajor);
        var major = events.Where(e => e.IsMajor).Select(e => e.Id).ToHashSet();
        await using var db = await game.SaveAsync();
        Assert.NotEmpty(await db.Trips.Where(t => t.EventId != null && t.TenderKey != null).Select(t => t.EventId!).ToListAsync());
        Assert.All(await db.Trips.Where(t => t.TenderKey != null).Select(t => t.EventId!).ToListAsync(), id => Assert.Contains(id, major));
    }

    /// <summary>Three days before the shipped Rose Bowl Game at KBUR (1 January, 22:00Z).</summary>
    private static readonly DateTime RoseBowlEve = new(2026, 12, 29, 18, 0, 0, DateTimeKind.Utc);

    private static async Task<EventListing> RoseBowlAsync(TestGame game)
        => (await game.Get<IEventService>().UpcomingAsync()).Single(e => e.Name == "Rose Bowl Game");

    [Fact]
    public async Task WorldPassesDrawClientsTripsToTheRoseBowl()
    {
        var clock = new FlyingLoopTests.Clock { Now = RoseBowlEve };
        await using var game = await TestGame.StartAsync(time: clock);
        var bowl = await RoseBowlAsync(game);
        await using var db = await game.SaveAsync();
        // A client's own trip (no agenda date, no tender) to the game.
        Expression<Func<Trip, bool>> toTheGame = t => t.EventId == bowl.Id && t.AgendaEntryId == null && t.TenderKey == null;
        // Each pass finds the board lapsed and draws it anew, until one is drawn.
        for (var pass = 0; pass < 40 && !await db.Trips.AnyAsync(toTheGame); pass++)
        {
            await db.Trips.Where(t => t.Status == TripStatus.Open && t.TenderKind == TenderKind.None)
                .ExecuteUpdateAsync(u => u.SetProperty(t => t.ExpiresUtc, clock.Now));
            await game.Get<CatchUpService>().RunWorldAsync();
        }

        Assert.True(await db.Trips.AnyAsync(toTheGame));
    }

    [Fact]
    public async Task AWorldPassPostsTheRoseBowlsGroupTendersFromOriginsWithinReach()
    {
        await using var game = await TestGame.StartAsync(time: new FlyingLoopTests.Clock { Now = RoseBowlEve });
        var bowl = await RoseBowlAsync(game);

        await game.Get<CatchUpService>().RunWorldAsync();

        await using var db = await game.SaveAsync();
        var origins = await db.Trips.Where(t => t.TenderKey!.StartsWith(bowl.Id + ":group:")).Select(t => t.OriginIcao).ToListAsync();
        Assert.Equal(2, origins.Count); // importance 0.8 at two a unit
        var (airports, charters) = (game.Get<IAirportStore>(), game.Get<CharterOptions>());
        var venue = (await airports.FindAsync(bowl.AirportIcao))!;
        foreach (var icao in origins)
        {
            var origin = (await airports.FindAsync(icao))!;
            Assert.InRange(GeoMath.DistanceNm(venue.Latitude, venue.Longitude, origin.Latitude, origin.Longitude),
                charters.MinTripDistanceNm, charters.Tenders.GroupOriginMaxNm);
        }
    }

    [Fact]
    public async Task ARoundTripSplitAsItIsTakenInHandHoldsOneSlotInTheCrowd()
    {
        var fly = new FlyingLoopTests();
        fly._clock.Now = RoseBowlEve;
        var (game, _) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        // The job becomes a round trip from the game's field to KPSP, waiting there a day and flying back in on the game's morning.
        var (leaves, back) = (RoseBowlEve.AddDays(1), new DateTime(2027, 1, 1, 14, 0, 0, DateTimeKind.Utc));
        await using (var db = await game.SaveAsync())
        {
            job = await db.Trips.SingleAsync(t => t.Id == job.Id);
            Itinerary.Set(job, [new("KBUR", "KPSP", leaves, leaves.AddHours(1), 95, 0.7, job.Price / 2),
                new("KPSP", "KBUR", back, back.AddHours(1), 95, 0.7, job.Price - job.Price / 2)]);
            (job.OriginIcao, job.DestinationIcao, job.DepartureWindowStartUtc, job.DepartureWindowEndUtc, job.DeadlineUtc) =
                ("KBUR", "KBUR", leaves, leaves.AddHours(1), null);
            (job.DistanceNm, job.EstimatedBlockHours, job.StandbyDays, job.StandbyAmount) = (95, 1.4, 0, 0m);
            await db.SaveChangesAsync();
        }

        await fly.TakeInHandAsync(game, job);

        await using var saved = await game.SaveAsync();
        var slot = Assert.Single(await saved.EventSlots.Where(s => s.AirportIcao == "KBUR").ToListAsync());
        var arriving = await saved.Trips.SingleAsync(t => t.ReturnOfTripId == job.Id);
        Assert.Equal((arriving.Id, EventSlots.Day(back.AddHours(0.7))), (slot.TripId, slot.Day));
    }

    [Fact]
    public async Task ACrewNoticeReachesTheCompanyNewsLog()
    {
        await using var game = await TestGame.StartAsync();
        var pilot = await game.HiredPilotAsync();
        await using (var db = await game.SaveAsync())
        {
            (await db.Crew.SingleAsync(c => c.Id == pilot.Id)).LeavesUtc = DateTime.UtcNow.AddDays(10);
            await db.SaveChangesAsync();
        }

        await game.Get<CrewService>().TickAsync(default);

        Assert.True(game.Get<CompanyNewsLog>().Reader.TryRead(out var item));
        Assert.Equal(game.Company.Id, item.CompanyId);
        Assert.Contains(pilot.Name, item.Line);
    }

    [Fact]
    public async Task ACrewMemberPastTheirDateLeavesAndIsUnseatedFromABoardingTrip()
    {
        await using var game = await TestGame.StartAsync();
        var pilot = await game.HiredPilotAsync();
        var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KPSP", CompanyId = game.Company.Id, Status = TripStatus.Accepted,
            CopilotId = pilot.Id };
        await using (var db = await game.SaveAsync())
        {
            (await db.Crew.SingleAsync(c => c.Id == pilot.Id)).LeavesUtc = DateTime.UtcNow.AddDays(-1);
            db.Trips.Add(trip);
            await db.SaveChangesAsync();
        }

        await game.Get<CrewService>().TickAsync(default);

        await using var saved = await game.SaveAsync();
        Assert.Equal(CrewStatus.Released, (await saved.Crew.SingleAsync(c => c.Id == pilot.Id)).Status);
        Assert.Null((await saved.Trips.SingleAsync(t => t.Id == trip.Id)).CopilotId);
    }
}
