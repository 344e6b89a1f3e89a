/*
 * The flying loop through the container AddLannetroGame builds, on a clock the test moves, with the
 * career's pilot owning a Phenom at KVNY and rated on it. Flights are flown as the server files
 * them: a synthetic flight through Core's tracker, FlightResult.Of, IFlightRecorder.SaveAsync, then
 * ITripService.CompleteLegAsync. A board job is booked, confirmed, taken in hand, dispatched, flown
 * and settled Delivered; a ferry is flown; a flight with no trip in hand files without leaving the
 * jet marked flying; the debrief names the crews' landings while it flew, not its own; a crew
 * member put on a leg again still rides it; a relieving captain is quick hired though a captain
 * unrated on the jet stands at the field; a captain off duty an hour ago ranks behind a rested one;
 * a relief pilot rostered on the trip in hand keeps the seat; a dispatch with no OFP is refused; a
 * trip whose rest is booked is offered no diversion; a first officer who flew a completed trip flies
 * the next; a trip handed to hired crew is flown by a world pass; a voided trip stays in the history.
 */
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BelveRo.Tests.Data;

/// <summary>
/// Drives the charter trip services end to end through a TestGame container on a hand-moved Clock,
/// plus some tests that seed rows directly and call a single service. StartAsync builds the game on
/// that clock with a Phenom at full condition. BoardJobAsync picks a board job, and TakeInHandAsync
/// books, confirms and accepts it at fixed offsets before its window. FlyTripAsync dispatches each
/// next leg and hands it to FlyAsync, which feeds synthetic samples to a tracker, files the result
/// and completes the leg. FlyAsync leaves the clock at block-in, so every later step runs after the
/// flight. Tests then read fresh state through new save contexts.
/// </summary>
public sealed class FlyingLoopTests
{
    /// <summary>A clock the test moves by hand.</summary>
    internal sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A public field so tests can set it anywhere, including back. It starts at real UTC now,
        /// and GetUtcNow reports whatever it holds.
        /// </summary>
        public DateTime Now = DateTime.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// One clock per test instance, handed into the container, so the services and these helpers
    /// read the same time.
    /// </summary>
    internal readonly Clock _clock = new();

    internal async Task<(TestGame Game, Aircraft Jet)> StartAsync(IDictionary<string, string?>? options = null)
    {
        var game = await TestGame.StartAsync(options, time: _clock);
        // The jet is made at 100 percent condition on the clock's current time. Tests mostly need
        // only its Id.
        return (game, await game.RatedPhenomAsync(_clock.Now, conditionPercent: 100));
    }

    /// <summary>Flies the jet from one airport to another, by way of any points given, as the server files a tracked flight,
    /// touching down at the given rate; each sample goes to the tracker through take where a test puts something between them.</summary>
    private async Task<LegCompletion?> FlyAsync(TestGame game, Guid jetId, string from, string to, bool slew = false,
        (double, double)[]? via = null, Action<FlightTracker, SimSample>? take = null, double touchdownFpm = -180)
    {
        var airports = game.Get<IAirportStore>();
        // Both ICAO codes must be in the airport store. A missing one comes back null, and reading
        // its latitude below throws.
        var (a, b) = ((await airports.FindAsync(from))!, (await airports.FindAsync(to))!);
        // The route starts at the origin, runs through the via points in the order given, and ends
        // at the destination.
        var plan = new SyntheticFlightPlan([(a.Latitude, a.Longitude), .. via ?? [], (b.Latitude, b.Longitude)], a.ElevationFt, b.ElevationFt,
            20000, 380, 3000, 12000, 1200, "Phenom 300", "E55P", touchdownFpm);
        // The tracker is built from the same tracking options and economy validation the container
        // holds, so it judges the flight as the game would.
        var tracker = new FlightTracker(game.Get<IOptions<TrackingOptions>>().Value, game.Get<EconomyOptions>().Validation);
        // Samples are timed from the clock's current moment, so block-out falls after anything the
        // test has already done.
        var samples = SyntheticFlight.Generate(plan, _clock.Now);
        // By default every sample goes straight to Process. A test's take can alter, drop or add
        // samples before they reach the tracker.
        take ??= (t, s) => t.Process(s);
        // With slew set, only the middle sample is marked as slewing. For example, 101 samples
        // mark index 50, and every other sample passes unchanged.
        foreach (var sample in samples) take(tracker, slew && sample == samples[samples.Count / 2] ? sample with { SlewActive = true } : sample);
        // A fresh name for each flight keeps recordings from colliding across legs.
        var recording = Guid.NewGuid() + ".rec";
        var result = FlightResult.Of(tracker.Result, jetId, recording);
        var trips = game.Get<ITripService>();
        // Block-out is reported at the origin's coordinates and the tracked time before the flight
        // is saved. A tracked result with no block-out throws on Value here.
        await trips.BlockedOutAsync(jetId, a.Latitude, a.Longitude, result.Log.BlockOutUtc!.Value);
        // The clock jumps to block-in before saving and completing, so both see the time the
        // flight ended, and the next leg starts from there.
        _clock.Now = result.Log.BlockInUtc!.Value;
        var log = await game.Get<IFlightRecorder>().SaveAsync(result, new TrackedFlight(jetId, FlightPurpose.Company, recording));
        // The completion may be null. Callers that fly with no trip in hand ignore it.
        return await trips.CompleteLegAsync(log.Id);
    }

    /// <summary>Dispatches and flies the trip in hand's legs until it settles (each by way of via, through take, as FlyAsync),
    /// the client's legs touching down at the given rate.</summary>
    internal async Task<LegCompletion> FlyTripAsync(TestGame game, Guid jetId, bool slew = false,
        (double, double)[]? via = null, Action<FlightTracker, SimSample>? take = null, double clientTouchdownFpm = -180)
    {
        var trips = game.Get<ITripService>();
        // There is no cap on passes: the loop flies leg after leg until one completion carries a
        // settlement.
        while (true)
        {
            // There must be an active trip with a next leg on every pass, otherwise the
            // null-forgiving reads throw.
            var trip = (await trips.GetActiveTripAsync())!;
            var leg = TripRules.NextLeg(trip)!;
            // A leg whose window opens later than now moves the clock forward to it. A leg with no
            // window, or one already open, leaves the clock alone.
            if (leg.WindowStartUtc is { } ready && ready > _clock.Now) _clock.Now = ready;
            // Passengers are declared only on occupied legs. For a 4-passenger trip, client legs
            // send 4 and positioning legs send 0.
            var check = await trips.DispatchAsync(new OfpSummary(_clock.Now, leg.FromIcao, leg.ToIcao, null, "E55P", "N300PC",
                null, null, "DCT", leg.IsOccupied ? trip.Pax : 0));
            // A refused dispatch fails the test, with the service's errors as the message.
            Assert.True(check.Ok, string.Join(" ", check.Errors));
            // The chosen touchdown rate applies only to legs carrying the client. Empty legs
            // always touch down at -180 fpm.
            var done = await FlyAsync(game, jetId, leg.FromIcao, leg.ToIcao, slew, via, take, leg.IsOccupied ? clientTouchdownFpm : -180);
            // A leg that completes without a settlement loops round to dispatch the next leg.
            if (done!.Settlement is not null) return done;
        }
    }

    /// <summary>Books the job, sends its confirmation ten hours before its window and takes it in hand an hour before.</summary>
    internal async Task TakeInHandAsync(TestGame game, Trip job)
    {
        var trips = game.Get<ITripService>();
        // Booking must raise no blockers, or the rest of the sequence would run on an unbooked
        // job.
        Assert.Empty((await trips.BookAsync(job.Id)).Blockers);
        // BoardJobAsync only picks jobs more than 12 hours out, so this always moves the clock
        // forward, by at least 2 hours.
        _clock.Now = job.DepartureWindowStartUtc.AddHours(-10);
        var confirmed = await trips.SendConfirmationAsync(job.Id);
        Assert.True(confirmed.Ok, confirmed.Message);
        // Nine hours after the confirmation, the job is accepted an hour before its window opens.
        _clock.Now = job.DepartureWindowStartUtc.AddHours(-1);
        Assert.Empty((await trips.AcceptAsync(job.Id)).Blockers);
    }

    internal async Task<Trip> BoardJobAsync(TestGame game)
    {
        // Catching up first posts the board's jobs up to the clock's current time.
        await game.Get<ICatchUpService>().RunAsync();
        // This keeps SOCAL company jobs that open more than 12 hours out and need no more than a
        // light jet. The one with the fewest itinerary stops wins, and First throws if none
        // qualify.
        return (await game.Get<ICharterBoardService>().ListAsync("SOCAL")).Jobs.Select(j => j.Job)
            .Where(j => !j.IsFreelance && j.DepartureWindowStartUtc > _clock.Now.AddHours(12) && j.MinClass <= AircraftClass.LightJet)
            .OrderBy(j => Itinerary.Of(j).Count).First();
    }

    private static async Task<Aircraft> JetAsync(TestGame game, Guid id)
    {
        // A new save context with an untracked read sees what the services committed, not a cached
        // entity.
        await using var save = await game.SaveAsync();
        return await save.Aircraft.AsNoTracking().SingleAsync(a => a.Id == id);
    }

    [Fact]
    public async Task AJobIsBookedConfirmedTakenInHandDispatchedFlownAndSettledDelivered()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        var job = await BoardJobAsync(game);
        // A job with no client record yet, as a market without client data posts: booking makes one.
        await using (var save = await game.SaveAsync())
            await save.Trips.Where(t => t.Id == job.Id).ExecuteUpdateAsync(u => u.SetProperty(t => t.ClientId, (Guid?)null));

        await TakeInHandAsync(game, job);
        var done = await FlyTripAsync(game, jet.Id);

        // The final leg's settlement must record the trip as delivered.
        Assert.Equal(TripOutcome.Delivered, done.Settlement.Outcome);
        var flown = await JetAsync(game, jet.Id);
        // The jet must be parked at the job's destination with no in-flight time left set.
        Assert.Equal((job.DestinationIcao, null), (flown.LocationIcao, flown.InFlightSinceUtc));
    }

    [Fact]
    public async Task AFerryAndAFlightWithNoTripInHandMoveTheJetAndParkIt()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;

        // A ferry to KBUR becomes the trip in hand, and FlyTripAsync dispatches and flies it.
        Assert.Empty((await game.Get<ITripService>().CreateFerryAsync("KBUR")).Blockers);
        await FlyTripAsync(game, jet.Id);
        Assert.Equal("KBUR", (await JetAsync(game, jet.Id)).LocationIcao);

        // This leg is flown with no dispatch and no trip in hand, so only the recorder and
        // CompleteLegAsync handle it.
        await FlyAsync(game, jet.Id, "KBUR", "KSNA");
        var parked = await JetAsync(game, jet.Id);
        // A null InFlightSinceUtc shows the untripped flight did not leave the jet marked as
        // flying.
        Assert.Equal(("KSNA", null), (parked.LocationIcao, parked.InFlightSinceUtc));
    }

    [Fact]
    public async Task TheDebriefNamesTheCrewsLandingsWhileItFlewButNotItsOwn()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        Assert.Empty((await game.Get<ITripService>().CreateFerryAsync("KBUR")).Blockers);
        await FlyTripAsync(game, jet.Id);
        FlightLog own;
        await using (var save = await game.SaveAsync())
        {
            // The latest block-in is the ferry just flown, the player's own flight.
            own = await save.FlightLogs.AsNoTracking().OrderByDescending(f => f.BlockInUtc).FirstAsync();
            // A hired crew blocks in halfway through this flight.
            var landed = own.TakeoffUtc!.Value + (own.BlockInUtc!.Value - own.TakeoffUtc.Value) / 2;
            // The crew flight blocks out at 09:30, lands at 10:25 and blocks in at 10:30. Only its
            // block-in falls inside the player's flight.
            save.FlightLogs.Add(new FlightLog { CompanyId = game.Company.Id, AircraftId = jet.Id, Purpose = FlightPurpose.Crew,
                DepartureIcao = "KSNA", ArrivalIcao = "KLAS", BlockOutUtc = landed.AddHours(-1), TakeoffUtc = landed.AddMinutes(-50),
                LandingUtc = landed.AddMinutes(-5), BlockInUtc = landed });
            await save.SaveChangesAsync();
        }

        var debrief = await game.Get<IFlightLogStore>().DebriefAsync(own.Id);
        // Exactly one crews line is expected, naming the crew route. The player's company flight
        // is not listed as a landing.
        Assert.Equal(["Your crew flew KSNA → KLAS."], debrief!.WhileYouFlew.Lines.Where(l => l.Kind == "crews").Select(l => l.Text));
    }

    [Fact]
    public async Task ACrewMemberPutOnALegAgainStillRidesIt()
    {
        // Riders are switched on by option only for this test.
        var game = (await StartAsync(new Dictionary<string, string?> { ["Crew:Riders:Enabled"] = "true" })).Game;
        await using var _ = game;
        var trips = game.Get<ITripService>();
        Assert.Empty((await trips.CreateFerryAsync("KBUR")).Blockers);
        var rider = new CrewMember { CompanyId = game.Company.Id, Name = "Ann Hale", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
            Role = CrewRole.Captain, RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now };
        await using (var save = await game.SaveAsync())
        {
            save.Crew.Add(rider);
            await save.SaveChangesAsync();
        }

        // The first rider entry is the ferry leg just created.
        var leg = (await trips.RidersAsync()).First().LegId;
        Assert.Empty(await trips.SetRidersAsync(leg, [rider.Id]));
        // Setting the same rider a second time must also report no problems.
        Assert.Empty(await trips.SetRidersAsync(leg, [rider.Id]));

        // After the repeat, the leg still holds exactly that one pilot, with no duplicate and no
        // removal.
        Assert.Equal(rider.Id, Assert.Single((await trips.RidersAsync()).First().Pilots).CrewId);
    }

    [Fact]
    public async Task ARelievingCaptainIsQuickHiredThoughACaptainUnratedOnTheJetStandsAtTheField()
    {
        var game = (await StartAsync(new Dictionary<string, string?> { ["Crew:Ai:Duty:Augmented:Enabled"] = "true",
            ["Charters:LongHaul:AugmentedCrew:Enabled"] = "true", ["Charters:LongHaul:AugmentedCrew:MaxBlockHours"] = "15" })).Game;
        await using var _ = game;
        // The 50,000 loan gives the company cash for the hire.
        Assert.Empty(await game.Get<IFinanceService>().TakeLoanAsync(50_000m, 1));
        await using (var save = await game.SaveAsync())
        {
            var jet = new Aircraft { CompanyId = game.Company.Id, AircraftTypeId = (await save.AircraftTypes.SingleAsync(t => t.Icao == "C700")).Id,
                Registration = "N700PC", LocationIcao = "KVNY", YearBuilt = 2024 };
            save.Aircraft.Add(jet);
            // This captain's ratings do not include the C700's type, so she stands at the field
            // but cannot take the seat.
            save.Crew.Add(new CrewMember { CompanyId = game.Company.Id, Name = "Ann Hale", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
                Role = CrewRole.Captain, Ratings = "ME;EMB-505", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now });
            // A KVNY to PHNL trip opens within the hour.
            var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "PHNL", CompanyId = game.Company.Id, Status = TripStatus.Accepted,
                DepartureWindowStartUtc = _clock.Now.AddHours(1), DepartureWindowEndUtc = _clock.Now.AddHours(2) };
            // The leg's 660 planned minutes (11 hours) stay under the 15 block hours allowed for
            // augmented crew.
            trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "PHNL", AircraftId = jet.Id, OfpPlannedBlockMinutes = 660 });
            save.Trips.Add(trip);
            await save.SaveChangesAsync();
        }

        // The quick hire must succeed even though an unrated captain is available at KVNY.
        var (ok, message) = await game.Get<ICrewService>().QuickHireReliefAsync();

        Assert.True(ok, message);
    }

    [Fact]
    public async Task ACaptainOffDutyAnHourAgoRanksBehindARestedOne()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        await using var save = await game.SaveAsync();
        // Both captains are identical apart from their names, so only duty history can separate
        // them.
        CrewMember Captain(string name) => new() { CompanyId = game.Company.Id, Name = name, Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
            Role = CrewRole.Captain, Ratings = "ME;EMB-505", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now };
        var (tired, rested) = (Captain("Ann Hale"), Captain("Bea Moss"));
        save.Crew.AddRange(tired, rested);
        // An 8-hour duty that ended one hour before now.
        save.CrewDuties.Add(new CrewDutyPeriod { CompanyId = game.Company.Id, CrewMemberId = tired.Id, StartUtc = _clock.Now.AddHours(-9),
            EndUtc = _clock.Now.AddHours(-1), Kind = CrewDutyKind.CrewTrip, Pilots = 2 });
        await save.SaveChangesAsync();
        var phenom = await save.AircraftTypes.SingleAsync(t => t.Icao == "E55P");

        // The candidates are for a KVNY to KLAS trip whose duty runs 2 to 5 hours from now.
        var picked = await game.Get<CrewFlightService>().CaptainsForAsync(new Trip { OriginIcao = "KVNY", DestinationIcao = "KLAS" },
            new HashSet<Guid>(), phenom, [phenom], _clock.Now, (_clock.Now.AddHours(2), _clock.Now.AddHours(5)), [], "KVNY", null, save, jet.Id, 10);

        // Only the two seeded captains are compared. Other candidates in the list are filtered
        // out, and the rested one must come first.
        Assert.Equal([rested.Id, tired.Id], picked.Select(c => c.Id).Where(id => id == tired.Id || id == rested.Id));
    }

    [Fact]
    public async Task AReliefPilotRosteredOnTheTripInHandKeepsTheSeat()
    {
        var game = (await StartAsync(new Dictionary<string, string?> { ["Crew:Ai:Duty:Augmented:Enabled"] = "true",
            ["Charters:LongHaul:AugmentedCrew:Enabled"] = "true", ["Charters:LongHaul:AugmentedCrew:MaxBlockHours"] = "15" })).Game;
        await using var _ = game;
        await using (var save = await game.SaveAsync())
        {
            var jet = new Aircraft { CompanyId = game.Company.Id, AircraftTypeId = (await save.AircraftTypes.SingleAsync(t => t.Icao == "C700")).Id,
                Registration = "N700PC", LocationIcao = "KVNY", YearBuilt = 2024 };
            save.Aircraft.Add(jet);
            // The relief captain holds only a multi-engine rating, with no C700 type rating.
            var relief = new CrewMember { CompanyId = game.Company.Id, Name = "Ann Hale", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
                Role = CrewRole.Captain, Ratings = "ME", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now };
            var firstOfficer = new CrewMember { CompanyId = game.Company.Id, Name = "Bo Lind", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
                Role = CrewRole.FirstOfficer, Ratings = "ME", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now };
            save.Crew.AddRange(relief, firstOfficer);
            var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "PHNL", CompanyId = game.Company.Id, Status = TripStatus.Accepted,
                DepartureWindowStartUtc = _clock.Now.AddHours(1), DepartureWindowEndUtc = _clock.Now.AddHours(2), CopilotId = firstOfficer.Id };
            trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "PHNL", AircraftId = jet.Id, OfpPlannedBlockMinutes = 660 });
            save.Trips.Add(trip);
            // The relief pilot is rostered in seat 1 of the trip in hand.
            save.TripReliefPilots.Add(new TripReliefPilot { CompanyId = game.Company.Id, TripId = trip.Id, CrewMemberId = relief.Id, Seat = 1 });
            await save.SaveChangesAsync();
        }

        // The readiness check reports the rostered relief pilot by name and location.
        var seat = (await game.Get<ITripService>().ReadinessAsync())!.Checks.First(c => c.Label == "Relief pilot");
        var seated = await game.Get<TripService>().SeatReliefPilotsAsync();

        Assert.Equal((true, "Ann Hale, at KVNY."), (seat.Ok, seat.Text));
        // Seating reports success, so the rostered pilot is not replaced by someone hired.
        Assert.Equal((true, "The relief pilots are aboard."), seated);
    }

    [Fact]
    public async Task ADispatchWithNoOfpIsRefused()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        await using (var save = await game.SaveAsync())
        {
            var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KBUR", CompanyId = game.Company.Id, Status = TripStatus.Accepted,
                DepartureWindowStartUtc = _clock.Now, DepartureWindowEndUtc = _clock.Now.AddHours(1) };
            // The leg has no planned block minutes.
            trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "KBUR", AircraftId = jet.Id });
            save.Trips.Add(trip);
            await save.SaveChangesAsync();
        }

        // Dispatch is asked with null arguments, and it must refuse.
        var check = await game.Get<TripService>().DispatchTripAsync(null, null);

        Assert.False(check.Ok);
    }

    [Fact]
    public async Task ATripWhoseRestIsBookedIsOfferedNoDiversion()
    {
        // Every leg draws a story before it leaves, and only a diversion or an extra stop can be drawn.
        var (game, jet) = await StartAsync(new Dictionary<string, string?> { ["Happenings:PreDepartureChancePercent"] = "100",
            ["Happenings:ClientLate:Weight"] = "0", ["Happenings:CateringLate:Weight"] = "0", ["Happenings:ExtraPassenger:Weight"] = "0" });
        await using var _ = game;
        var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KPSP", CompanyId = game.Company.Id, Status = TripStatus.Accepted, Pax = 2,
            MinClass = AircraftClass.LightJet, DepartureWindowStartUtc = _clock.Now, DepartureWindowEndUtc = _clock.Now.AddHours(1) };
        // The single leg is occupied and is stop 1 of the trip.
        trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "KPSP", AircraftId = jet.Id, IsOccupied = true, Stop = 1 });
        await using (var save = await game.SaveAsync())
        {
            save.Trips.Add(trip);
            // The rest of the trip, split off as its own booking, leaves from the destination.
            save.Trips.Add(new Trip { OriginIcao = "KPSP", DestinationIcao = "KVNY", CompanyId = game.Company.Id, Status = TripStatus.Booked, Pax = 2,
                MinClass = AircraftClass.LightJet, ReturnOfTripId = trip.Id, DepartureWindowStartUtc = _clock.Now.AddDays(1),
                DepartureWindowEndUtc = _clock.Now.AddDays(1).AddHours(1) });
            await save.SaveChangesAsync();
        }

        var check = await game.Get<ITripService>().DispatchAsync(new OfpSummary(_clock.Now, "KVNY", "KPSP", null, "E55P", "N300PC",
            null, null, "DCT", 2));

        // Dispatch still succeeds, so no drawn story blocks it.
        Assert.True(check.Ok, string.Join(" ", check.Errors));
        await using var read = await game.SaveAsync();
        // No happening is stored for the trip, even at a 100 percent chance.
        Assert.False(await read.TripHappenings.AnyAsync(h => h.TripId == trip.Id));
    }

    [Fact]
    public async Task AFirstOfficerWhoFlewACompletedTripFliesTheNext()
    {
        var game = (await StartAsync()).Game;
        await using var _ = game;
        await using (var save = await game.SaveAsync())
        {
            var jet = new Aircraft { CompanyId = game.Company.Id, AircraftTypeId = (await save.AircraftTypes.SingleAsync(t => t.Icao == "C700")).Id,
                Registration = "N700PC", LocationIcao = "KVNY", YearBuilt = 2024 };
            save.Aircraft.Add(jet);
            // The first officer is rated on the C700 and was hired 30 days ago.
            var firstOfficer = new CrewMember { CompanyId = game.Company.Id, Name = "Bo Lind", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
                Role = CrewRole.FirstOfficer, Ratings = "ME;CE-700", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", HiredUtc = _clock.Now.AddDays(-30) };
            save.Crew.Add(firstOfficer);
            // The trip they flew last week, done and settled.
            save.Trips.Add(new Trip { OriginIcao = "KLAS", DestinationIcao = "KVNY", CompanyId = game.Company.Id, Status = TripStatus.Completed,
                DepartureWindowStartUtc = _clock.Now.AddDays(-7), DepartureWindowEndUtc = _clock.Now.AddDays(-7).AddHours(1), CopilotId = firstOfficer.Id });
            // The new trip names no copilot, so dispatch must find one.
            var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KBUR", CompanyId = game.Company.Id, Status = TripStatus.Accepted,
                DepartureWindowStartUtc = _clock.Now, DepartureWindowEndUtc = _clock.Now.AddHours(1) };
            trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "KBUR", AircraftId = jet.Id });
            save.Trips.Add(trip);
            await save.SaveChangesAsync();
        }

        var check = await game.Get<ITripService>().DispatchAsync(new OfpSummary(_clock.Now, "KVNY", "KBUR", null, "C700", "N700PC",
            null, null, "DCT", 0));

        // The earlier completed trip must not hold the first officer back from this dispatch.
        Assert.True(check.Ok, string.Join(" ", check.Errors));
    }

    [Fact]
    public async Task ATripHandedToHiredCrewIsFlownByAWorldPass()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        var job = await BoardJobAsync(game);
        var captain = new CrewMember { CompanyId = game.Company.Id, Name = "Ann Hale", Status = CrewStatus.Hired, Contract = CrewContract.Monthly,
            Role = CrewRole.Captain, Ratings = "ME;EMB-505", RegionId = "SOCAL", LocationIcao = "KVNY", HomeIcao = "KVNY", TotalHours = 4000,
            MonthlySalary = 9000, HiredUtc = _clock.Now };
        await using (var save = await game.SaveAsync())
        {
            save.Crew.Add(captain);
            await save.SaveChangesAsync();
        }

        // The job must offer the hired captain and the jet with no problems before the handover.
        Assert.Empty((await game.Get<ICrewFlightService>().ChoicesAsync(job.Id, jet.Id)).Problems);
        var handed = await game.Get<ICrewFlightService>().HandOverAsync(job.Id, jet.Id, captain.Id);
        Assert.True(handed.Ok, string.Join(" ", handed.Problems));
        // Two days past the window's start gives the world pass enough time to fly the whole trip.
        _clock.Now = job.DepartureWindowStartUtc.AddDays(2);
        // The catch-up pass flies the handed-over trip without any player flight.
        await game.Get<ICatchUpService>().RunAsync();

        var flown = Assert.Single(await game.Get<ITripService>().RecentTripsAsync(10), t => t.Id == job.Id);
        // The trip settles as completed and delivered, and the jet ends up at the destination.
        Assert.Equal((TripStatus.Completed, TripOutcome.Delivered), (flown.Status, flown.Outcome));
        Assert.Equal(job.DestinationIcao, (await JetAsync(game, jet.Id)).LocationIcao);
    }

    [Fact]
    public async Task AVoidedTripStaysInTheHistory()
    {
        var (game, jet) = await StartAsync();
        await using var _ = game;
        var job = await BoardJobAsync(game);
        // The job is booked without a confirmation, unlike TakeInHandAsync, and the booking result
        // is not checked.
        await game.Get<ITripService>().BookAsync(job.Id);
        _clock.Now = job.DepartureWindowStartUtc.AddHours(-1);
        Assert.Empty((await game.Get<ITripService>().AcceptAsync(job.Id)).Blockers);

        // The slew flag marks the middle sample, and the settlement must come out voided.
        Assert.Equal(TripOutcome.Voided, (await FlyTripAsync(game, jet.Id, slew: true)).Settlement.Outcome);

        // The voided trip must still be the only one in the recent history, with Voided as its
        // status.
        var voided = Assert.Single(await game.Get<ITripService>().RecentTripsAsync(10));
        Assert.Equal((job.Id, TripStatus.Voided), (voided.Id, voided.Status));
    }
}
