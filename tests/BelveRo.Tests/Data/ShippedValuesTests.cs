/*
 * Parts of the game that economy.json's shipped values switch on, through the container
 * AddLannetroGame builds and the stand-in server reached with 001's clients: the fuel match that
 * lets tracking start, a weather-job pass over a closed field, a cabin clean, an FBO pinned at a
 * major event, the turbulence call in the air, and a hard landing's cost to the company's name.
 */
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Online;
using BelveRo.Tests.Online;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

/// <summary>
/// GameServerHost is an xUnit class fixture shared by this class's tests; only the turbulence test
/// uses it.
/// </summary>
public sealed class ShippedValuesTests(GameServerHost server) : IClassFixture<GameServerHost>
{
    [Fact]
    public async Task TrackingStartsWithTheSimsFuelWithinTheToleranceAndIsRefusedBeyondIt()
    {
        await using var game = await TestGame.StartAsync(career: false);
        var fuel = game.Get<EconomyOptions>().Fuel;

        // The gate's test before tracking starts (FuelGate): the sim's gallons against the company's.
        Assert.True(FuelStart.Matches(304, 300, fuel));
        // Worked numbers: 304 against 300 is 4 gallons (about 1.3%) and is accepted; 310 against
        // 300 is 10 gallons (about 3.3%) and is refused; 1,018 against 1,000 is 18 gallons (1.8%)
        // and is accepted. Because 18 gallons passes while 10 fails, the tolerance cannot be a
        // fixed number of gallons.
        Assert.False(FuelStart.Matches(310, 300, fuel));
        Assert.True(FuelStart.Matches(1_018, 1_000, fuel));
    }

    [Fact]
    public async Task AWeatherJobPassOverAClosedFieldPostsADiversionJob()
    {
        await using var game = await TestGame.StartAsync(career: false);
        var now = DateTime.UtcNow;
        await using (var db = await game.SaveAsync())
        {
            // A closure at KBUR that began an hour ago, is expected to last three more hours and
            // was last seen now, so the pass treats it as current.
            db.AirportDisruptions.Add(new AirportDisruption { AirportIcao = "KBUR", Kind = DisruptionKind.Closed, Cause = "Thunderstorms",
                Headline = "Thunderstorms close KBUR", StartedUtc = now.AddHours(-1), ExpectedEndUtc = now.AddHours(3), LastSeenUtc = now });
            await db.SaveChangesAsync();
        }

        var news = await game.Get<WeatherJobService>().RefreshAsync(force: true);

        // RefreshAsync answers with news lines, and a line naming KBUR and KPSP marks the
        // diversion.
        Assert.Contains(news, n => n.StartsWith("KBUR: flights diverted to KPSP"));
        await using var saved = await game.SaveAsync();
        var jobs = await saved.Trips.Where(t => t.WeatherCause != null).ToListAsync();
        Assert.NotEmpty(jobs);
        // Every weather job is an open trip from KPSP into the closed KBUR, not one leaving KBUR.
        Assert.All(jobs, j => Assert.Equal(("KPSP", "KBUR", TripStatus.Open), (j.OriginIcao, j.DestinationIcao, j.Status)));
    }

    [Fact]
    public async Task ACabinCleanIsBooked()
    {
        await using var game = await TestGame.StartAsync();
        var jet = await game.RatedPhenomAsync(DateTime.UtcNow);
        await using (var db = await game.SaveAsync())
            await db.Aircraft.Where(a => a.Id == jet.Id).ExecuteUpdateAsync(u => u.SetProperty(a => a.FlightsSinceClean, 6));
        // An empty answer means the loan was granted, which puts 50,000 in cash on the books
        // before the clean is booked.
        Assert.Empty(await game.Get<IFinanceService>().TakeLoanAsync(50_000m, 1));

        // An empty answer from CleanNowAsync means the clean was accepted.
        Assert.Empty(await game.Get<ICabinService>().CleanNowAsync(jet.Id));

        await using var saved = await game.SaveAsync();
        // The booked clean resets the counter from 6 to 0.
        Assert.Equal(0, (await saved.Aircraft.SingleAsync(a => a.Id == jet.Id)).FlightsSinceClean);
    }

    [Fact]
    public async Task AnFboIsPinnedAtAMajorEvent()
    {
        var fly = new FlyingLoopTests();
        // A 400-day look-ahead makes the upcoming list cover more than a year, so a major event is
        // found whatever the date.
        var (game, _) = await fly.StartAsync(new Dictionary<string, string?> { ["Events:LookAheadDays"] = "400" });
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        // The event must be at a field other than the job's origin, so the retargeted leg has
        // somewhere new to land.
        var show = (await game.Get<IEventService>().UpcomingAsync()).First(e => e.IsMajor && e.AirportIcao != job.OriginIcao);
        await fly.TakeInHandAsync(game, job);
        // The trip in hand is moved to land at the event's field as it opens, and the clock to the day before.
        TripLeg leg;
        await using (var db = await game.SaveAsync())
        {
            var trip = await db.Trips.Include(t => t.Legs).SingleAsync(t => t.Id == job.Id);
            // The shift moves the window's start to six hours before the event. For example, an
            // event at 18:00 gives a start at 12:00 that day. The window's end moves by the same
            // amount, so its length is kept.
            var later = show.StartUtc.AddHours(-6) - trip.DepartureWindowStartUtc;
            (trip.DestinationIcao, trip.DepartureWindowStartUtc, trip.DepartureWindowEndUtc) =
                (show.AirportIcao, trip.DepartureWindowStartUtc + later, trip.DepartureWindowEndUtc + later);
            // The leg with Stop 1 is retargeted too. It is kept outside the using block so its Id
            // can be used after the context is disposed.
            leg = trip.Legs.Single(l => l.Stop == 1);
            leg.ToIcao = show.AirportIcao;
            await db.SaveChangesAsync();
        }
        // Sets the clock to one day before the event opens.
        fly._clock.Now = show.StartUtc.AddDays(-1);
        // Picks the first FBO listed at the event's airport.
        var fbo = (await game.Get<IFacilityService>().AirportAsync(show.AirportIcao)).Fbos[0];

        Assert.Empty(await game.Get<ICabinService>().SetArrivalFboAsync(leg.Id, fbo.FboId));

        await using var saved = await game.SaveAsync();
        // SingleAsync checks that the trip holds exactly one event slot.
        var slot = await saved.EventSlots.SingleAsync(s => s.TripId == job.Id);
        Assert.Equal((show.AirportIcao, fbo.FboId), (slot.AirportIcao, slot.FboId));
    }

    [Fact]
    public async Task TheTurbulenceCallIsAcceptedOnceInTheAir()
    {
        var (tokens, api, company) = await server.CompanyAsync();
        var phenom = await server.FlyingAsync(company);
        // Registers a desktop sim client with the hub; the turbulence calls are pressed through
        // this client.
        await using var desktop = SimHubClient.Create(server.Server.BaseAddress, async () => await tokens.AccessTokenAsync(),
            () => new SimRegister(SimClientKinds.Desktop, "1", true), server.Hub);
        Assert.True(await desktop.StartAsync());
        // Starts a company flight that streams samples and runs its cabin on the server.
        var session = await api.StartFlightAsync(new StartFlightRequest(phenom.Id, nameof(FlightPurpose.Company), "rough", Stream: true, ServerCabin: true));
        await using var tracker = TrackerConnection.Create(server.Server.BaseAddress, async () => await tokens.AccessTokenAsync(), configure: server.Hub);
        await tracker.StartAsync();
        var flown = await server.FlownAsync();
        // The index of the first airborne sample; every sample before it is on the ground.
        var takeoff = flown.FindIndex(s => !s.OnGround);

        // Only ground samples are sent before the first press, so that call is made before the
        // flight is in the air.
        await tracker.SamplesAsync(session.Id, new SampleBatch(SampleBatches.Encode(flown.Take(takeoff))));
        var taxiing = await desktop.PressAsync(MidFlightActions.Turbulence);
        // Then 30 samples from takeoff onward are sent, so the second press comes while climbing.
        await tracker.SamplesAsync(session.Id, new SampleBatch(SampleBatches.Encode(flown.Skip(takeoff).Take(30))));
        var climbing = await desktop.PressAsync(MidFlightActions.Turbulence);

        Assert.Equal((false, "The call is made in the air, on a flight under way."), (taxiing.Ok, taxiing.Text));
        Assert.True(climbing.Ok, climbing.Text);
    }

    [Fact]
    public async Task AHardLandingTakesFromTheCompanysName()
    {
        var fly = new FlyingLoopTests();
        var (game, jet) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        await fly.TakeInHandAsync(game, job);

        // Flies the trip with a client touchdown of -800 feet per minute.
        await fly.FlyTripAsync(game, jet.Id, clientTouchdownFpm: -800);

        // Delivered, yet the company's name comes out lower.
        await using var saved = await game.SaveAsync();
        // SingleAsync checks that the trip produced exactly one reputation line.
        var line = await saved.ReputationEvents.SingleAsync(e => e.TripId == job.Id);
        Assert.Contains("Delivered, landed at 800 fpm", line.Reason);
        Assert.True(line.Delta < 0, line.Reason);
    }
}
