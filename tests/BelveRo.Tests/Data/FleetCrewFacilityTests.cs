/*
 * The services the fleet, crew and facilities screens call, through the container AddLannetroGame
 * builds over fresh SQLite files and a new career at a shipped airport: the starter lease shows on
 * the fleet screen and, handed back, leaves it; a buy quote names what stands in its way; a pilot
 * hired from the search shows on the roster; an FBO bought at the airport shows under yours; Wi-Fi
 * fitted on an owned jet is paid for and shows fitted, its plan paused and resumed; listings sold to
 * operators are restocked; a plane that once finished a trip still goes to NPC renters; nights in a
 * rented hangar leave no frost to clear.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Finance;
using BelveRo.Core.Weather;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BelveRo.Tests.Data;

/// <summary>
/// Each test gets its own TestGame, started in InitializeAsync and disposed in DisposeAsync, so no
/// test sees another's leases, hires, purchases or rows. Screen services are resolved by interface
/// through Services, while concrete services such as FleetService, CrewService and FuelService are
/// reached directly to run their passes. Rows the screens cannot create, such as completed trips,
/// flight logs and hangar rentals, are written straight into the save through SaveAsync before the
/// service under test is called. FrostMetars supplies the weather history for a FuelService built
/// with chosen options.
/// </summary>
public sealed class FleetCrewFacilityTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before any test body runs; the null-forgiving initializer only quiets
    /// the nullable check.
    /// </summary>
    private TestGame _game = null!;
    private IServiceProvider Services => _game.Services;

    public async Task InitializeAsync()
    {
        _game = await TestGame.StartAsync();
    }

    public async Task DisposeAsync() => await _game.DisposeAsync();

    [Fact]
    public async Task TheStarterLeaseShowsOnTheFleetScreenAndHandedBackLeavesIt()
    {
        var starter = Services.GetRequiredService<IStarterService>();
        var fleet = Services.GetRequiredService<IFleetService>();

        // An empty result means the lease was taken; the first offered type is used, so the test
        // follows whatever StarterAsync returns.
        Assert.Empty(await starter.TakeStarterLeaseAsync((await starter.StarterAsync()).Offers[0].TypeName));

        var jet = Assert.Single(await fleet.FleetAsync());
        Assert.True(jet.IsActive);
        // The starter jet sits at the career's airport, KVNY, and is financed as a lease, which is
        // why the sale below is refused.
        Assert.Equal(("KVNY", LoanKind.Lease), (jet.Aircraft.LocationIcao, jet.Financing.Kind));
        // One entry comes back for the single aircraft, holding one day for each of the 30
        // requested.
        Assert.Equal(30, Assert.Single(await fleet.DaysAsync(30)).Days.Count);
        Assert.Equal(["A leased aircraft is returned, not sold."], await fleet.SellAsync(jet.Aircraft.Id));
        // Returning the lease, unlike selling, succeeds and empties the fleet.
        Assert.Empty(await fleet.ReturnLeaseAsync(jet.Aircraft.Id));
        Assert.Empty(await fleet.FleetAsync());
    }

    [Fact]
    public async Task ABuyQuoteNamesWhatStandsInTheWay()
    {
        var fleet = Services.GetRequiredService<IFleetService>();
        var type = (await fleet.NewTypesAsync())[0].JetCardName;

        // The airport is passed in lower case with spaces to check that the quote comes back with
        // it as KVNY.
        var (quote, problem) = await fleet.QuoteAsync(null, type, " kvny ");

        Assert.Null(problem);
        Assert.Equal((true, "KVNY"), (quote!.IsNew, quote.ToIcao));
        // A new career holds no cash, so a cash purchase is blocked by the full price, formatted
        // through Usd.Text.
        Assert.Equal([$"You need {Usd.Text(quote.Price)} in cash up front; you have $0."],
            await fleet.BuyBlockersAsync(null, type, "KVNY", PaymentMethod.Cash));
        // Four years is not among the lease terms, so the blocker lists the allowed ones.
        Assert.Contains("Lease terms are 3, 5, 7 years.", await fleet.BuyBlockersAsync(null, type, "KVNY", PaymentMethod.Lease, 4));
    }

    [Fact]
    public async Task APilotHiredFromTheSearchShowsOnTheRoster()
    {
        var crew = Services.GetRequiredService<ICrewService>();
        // The candidate pool is refilled first so the search has pilots; one with a monthly salary
        // above zero is picked for the monthly attempt.
        await Services.GetRequiredService<CrewService>().RefillCrewAsync();
        var pilot = (await crew.SearchCandidatesAsync(new CrewSearch())).Rows.First(r => r.View.Pilot.MonthlySalary > 0).View.Pilot;

        // The monthly hire answers with one message about the first month's salary; the per-flight
        // hire of the same pilot then returns no problems.
        Assert.StartsWith("The first month's salary is", Assert.Single(await crew.HireAsync(pilot.Id, CrewContract.Monthly)));
        Assert.Empty(await crew.HireAsync(pilot.Id, CrewContract.PerFlight));

        // The pilot is on the roster once and has left the search results.
        Assert.Equal(pilot.Id, Assert.Single(await crew.HiredAsync()).Pilot.Id);
        Assert.DoesNotContain((await crew.SearchCandidatesAsync(new CrewSearch())).Rows, r => r.View.Pilot.Id == pilot.Id);
    }

    [Fact]
    public async Task AnFboBoughtAtTheAirportShowsUnderYours()
    {
        var facilities = Services.GetRequiredService<IFacilityService>();
        var fbo = (await facilities.AirportAsync(" kvny ")).Fbos[0];
        // With no money the purchase is blocked with a "You need" problem; borrowing the full
        // starting credit clears it.
        Assert.StartsWith("You need ", await facilities.ProblemAsync("KVNY", fbo.FboId, null));

        var finance = Services.GetRequiredService<IFinanceService>();
        Assert.Empty(await finance.TakeLoanAsync(Services.GetRequiredService<FinanceOptions>().StartingCreditUsd, 1));
        Assert.Null(await facilities.ProblemAsync("KVNY", fbo.FboId, null));
        Assert.Empty(await facilities.BuyAsync("KVNY", fbo.FboId));

        Assert.Equal(fbo.Name, Assert.Single(await facilities.OwnedAsync()).Fbo.Name);
        Assert.True((await facilities.AirportAsync("KVNY")).Fbos[0].Owned);
        // A second purchase of the same FBO is refused.
        Assert.Equal(["It's already yours."], await facilities.BuyAsync("KVNY", fbo.FboId));
    }

    [Fact]
    public async Task WifiFittedOnAnOwnedJetIsPaidForAndItsPlanPausesAndResumes()
    {
        var cabin = Services.GetRequiredService<ICabinService>();
        var finance = Services.GetRequiredService<IFinanceService>();
        // RatedPhenomAsync gives an owned Phenom, and the 50,000 loan pays for the fit.
        var jet = await _game.RatedPhenomAsync(DateTime.UtcNow);
        Assert.Empty(await finance.TakeLoanAsync(50_000m, 1));
        // Reads the Wi-Fi row afresh on each call, so every assert sees the state after the
        // preceding step.
        async Task<CabinRow> Wifi() => (await cabin.FleetAsync()).Single(c => c.AircraftId == jet.Id).Rows.Single(r => r.Item == CabinItem.WifiMessaging);
        var offer = await Wifi();
        var cash = (await finance.StateAsync()).Cash;

        Assert.Empty(await cabin.InstallAsync(jet.Id, CabinItem.WifiMessaging));

        // The first month of its plan is paid with the fit.
        Assert.Equal(cash - offer.Price - offer.MonthlyFee, (await finance.StateAsync()).Cash);
        // The offer captured before the fit still shows unfitted, while fresh reads show it fitted
        // with its plan running.
        Assert.Equal((false, true, true), (offer.Fitted, (await Wifi()).Fitted, (await Wifi()).PlanRunning));
        Assert.Empty(await cabin.SetPlanRunningAsync(jet.Id, false));
        Assert.False((await Wifi()).PlanRunning);
        Assert.Empty(await cabin.SetPlanRunningAsync(jet.Id, true));
        Assert.True((await Wifi()).PlanRunning);
    }

    [Fact]
    public async Task ListingsSoldToOperatorsAreRestocked()
    {
        var fleet = Services.GetRequiredService<FleetService>();
        // Every listing is marked sold to an operator, so anything listed after the catch-up pass
        // was put back by it.
        await using (var db = await _game.SaveAsync())
            await db.AircraftListings.ExecuteUpdateAsync(u => u.SetProperty(l => l.SoldToOperatorUtc, DateTime.UtcNow));

        await fleet.CatchUpAsync(false, true);

        Assert.NotEmpty(await fleet.ListingsAsync());
    }

    [Fact]
    public async Task APlaneThatOnceFinishedATripIsStillOfferedToNpcRenters()
    {
        // Local noon at KVNY, inside the renters' day.
        var clock = new FlyingLoopTests.Clock { Now = DateTime.UtcNow.Date.AddHours(20) };
        // This game runs on the fixed clock and is disposed by the test itself, beside the one
        // InitializeAsync started.
        await using var game = await TestGame.StartAsync(time: clock);
        var jet = await game.RatedPhenomAsync(clock.Now, 100);
        await using (var db = await game.SaveAsync())
        {
            // A completed trip with a leg flown by this jet gives it a finished trip; the rate set
            // below offers it for rent by the hour.
            var trip = new Trip { OriginIcao = "KVNY", DestinationIcao = "KLAS", CompanyId = game.Company.Id, Status = TripStatus.Completed };
            trip.Legs.Add(new TripLeg { CompanyId = game.Company.Id, FromIcao = "KVNY", ToIcao = "KLAS", AircraftId = jet.Id });
            db.Trips.Add(trip);
            (await db.Aircraft.SingleAsync(a => a.Id == jet.Id)).RentOutHourlyRate = 2_000m;
            await db.SaveChangesAsync();
        }

        await game.Get<FleetService>().CatchUpAsync(true, false);

        await using var save = await game.SaveAsync();
        // RentOutCheckedUtc being set shows the catch-up pass looked at the jet for renters.
        Assert.NotNull((await save.Aircraft.SingleAsync(a => a.Id == jet.Id)).RentOutCheckedUtc);
    }

    /// <summary>
    /// For any airport, reports one METAR ten minutes before the asked time, with temperature 0°C
    /// and dew point −1°C.
    /// </summary>
    private sealed class FrostMetars : IMetarHistory
    {
        public Task<IReadOnlyList<Metar>> MetarsBeforeAsync(AirportPoint airport, DateTime atUtc, double hoursBefore, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<Metar>>([new Metar(airport.Icao, atUtc.AddMinutes(-10), $"{airport.Icao} 00/M01",
                FlightCategory.Vfr, null, 10, null, null, null, null, 0, false)]);
    }

    [Fact]
    public async Task NightsInARentedHangarLeaveNoFrost()
    {
        var now = DateTime.UtcNow;
        var jet = await _game.RatedPhenomAsync(now);
        await using var db = await _game.SaveAsync();
        // Reloaded with its type, because the de-icing price is looked up by the type's class.
        jet = await db.Aircraft.Include(a => a.Type).SingleAsync(a => a.Id == jet.Id);
        // A landing at KVNY three days ago, followed by a hangar rental starting at that moment,
        // keeps every night since then under cover.
        db.FlightLogs.Add(new FlightLog { CompanyId = _game.Company.Id, AircraftId = jet.Id, DepartureIcao = "KLAS", ArrivalIcao = "KVNY",
            BlockOutUtc = now.AddDays(-3).AddHours(-1), BlockInUtc = now.AddDays(-3) });
        db.HangarRentals.Add(new HangarRental { CompanyId = _game.Company.Id, AircraftId = jet.Id, AirportIcao = "KVNY",
            StartedUtc = now.AddDays(-3), NextPayUtc = now.AddDays(27) });
        await db.SaveChangesAsync();
        // De-icing is enabled and priced for this class, so a missing charge can only come from
        // the hangar.
        var options = new FacilityOptions();
        (options.DeIcing.Enabled, options.DeIcing.FullUsdByClass[ClassProfiles.RateKey(jet.Type.Class)]) = (true, 1_000m);
        // ActivatorUtilities uses the given options and weather stub for those parameters and
        // builds the rest from Services.
        var fuel = ActivatorUtilities.CreateInstance<FuelService>(Services, options, new FrostMetars());

        await fuel.ChargeDeIcingAsync(jet, now, db, null, default);

        // The local set is checked because a charge would be added to the passed context without
        // being saved.
        Assert.Empty(db.FboUses.Local);
    }
}
