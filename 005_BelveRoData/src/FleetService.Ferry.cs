/*
 * Prices and books ferry flights that move a company aircraft to another airport.
 * Airport and runway data come from contexts made by _worldFactory; company state comes from contexts made
 * by _saveFactory. A ferry quote passes through the availability checks, then
 * PriceFerryAsync. Both booking entry points re-quote while holding _game.EnterAsync and then hand
 * the quote to BookFerryAsync, which changes the aircraft, ledger and riders and commits them with
 * one SaveChangesAsync. The region and seller-name catalogues are read on first use and cached in
 * fields for the life of the instance.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>The used-aircraft market, ferries and rentals: list what is coming to market, price and book
/// a ferry to another airport, and offer aircraft for rent.</summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>The airports the flow needs, detached.</summary>
    private async Task<Dictionary<string, Airport>> AirportsAsync(IEnumerable<string> icaos, CancellationToken ct)
    {
        // The context is disposed when the method returns, so the airports are read with
        // AsNoTracking and the dictionary holds detached entities that callers can keep using.
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        // ICAOs with no airport simply have no key, so callers must use TryGetValue. Repeated
        // ICAOs in the input are harmless because they only feed a Contains filter.
        return await world.Airports.AsNoTracking()
            .Where(a => icaos.Contains(a.Icao))
            .ToDictionaryAsync(a => a.Icao, ct);
    }

    /// <summary>Weighted pick: each item wins in proportion to its weight.</summary>
    private static T PickWeighted<T>(IReadOnlyList<T> items, Func<T, double> weight, Random random)
    {
        // pick is uniform in [0, total weight). For example, with weights 1 and 3 and pick 2.5:
        // the first item leaves 1.5, the second leaves -1.5, so the second item wins. That matches
        // its 3-in-4 share.
        var pick = random.NextDouble() * items.Sum(weight);
        foreach (var item in items)
        {
            pick -= weight(item);
            if (pick < 0) return item;
        }
        // Reached only when floating-point rounding leaves pick at or above zero after every
        // subtraction, so the last item absorbs that remainder. An empty list reaches this index
        // and throws.
        return items[^1];
    }

    /// <summary>The region catalogue, parsed once from its CSV and cached; empty when the file is missing.</summary>
    internal IReadOnlyList<Region> RegionList => Regions();
    /// <summary>
    /// The result is cached in _regions after the first call, so later edits to the CSV are not
    /// picked up.
    /// </summary>
    private IReadOnlyList<Region> Regions()
    {
        if (_regions is not null) return _regions;
        // A missing or unset file caches an empty list, so the file is not checked again on later
        // calls.
        if (_files.RegionsCsv is null || !File.Exists(_files.RegionsCsv)) return _regions = [];
        using var reader = new StreamReader(_files.RegionsCsv);
        return _regions = AirportTierRules.ParseRegions(reader);
    }

    /// <summary>The company-name prefixes sellers draw from, read once from the client-names file and cached.</summary>
    private List<string> SellerNames()
    {
        // Unlike Regions, there is no existence check here. A missing file makes ReadAllText
        // throw, and nothing is cached in that case.
        if (_sellerNames is not null) return _sellerNames;
        using var doc = JsonDocument.Parse(File.ReadAllText(_files.ClientNamesJson));
        // Requires a top-level "companyPrefixes" array; GetProperty throws if it is absent. Each
        // element is taken as a string.
        return _sellerNames = doc.RootElement.GetProperty("companyPrefixes")
            .EnumerateArray().Select(e => e.GetString()!).ToList();
    }

    /// <summary>Quote moving an aircraft to an airport with a hired delivery crew: the price follows the
    /// deadhead's distance, the aircraft's cruise speed, and the type's running costs.</summary>
    public async Task<(FerryQuote? Quote, string? Problem)> QuoteFerryAsync(Guid aircraftId, string toIcao, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // The private overload does the availability checks and pricing.
        return await QuoteFerryAsync(db, aircraftId, toIcao, ct);
    }

    /// <summary>The availability checks and pricing behind both quote and book.</summary>
    private async Task<(FerryQuote? quote, string? problem)> QuoteFerryAsync(SaveDbContext db, Guid aircraftId, string toIcao, CancellationToken ct)
    {
        // Normalised here so that the comparisons and messages below use upper-case, trimmed
        // codes.
        toIcao = toIcao.Trim().ToUpperInvariant();
        var aircraft = await db.Aircraft.AsNoTracking().Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (aircraft?.Type is null) return (null, "That aircraft isn't in the fleet.");
        // The checks run in this order and the first failure wins: already delivering, flying,
        // rented out, in maintenance, on a trip. A maintenance time already in the past does not
        // block.
        if (aircraft.DeliveryDueUtc is { } due) return (null, $"{aircraft.Registration} is already on its way to {aircraft.LocationIcao}, landing {due:MMM d, HH:mm}Z.");
        if (aircraft.InFlightSinceUtc is not null) return (null, $"{aircraft.Registration} is flying: land and park first.");
        if (RentedOutProblem(aircraft) is { } out_) return (null, out_);
        if (aircraft.InMaintenanceUntilUtc is { } until && until > Now)
            return (null, $"{aircraft.Registration} is in maintenance until {until:MMM d, HH:mm}Z.");
        // Builds the full set of aircraft on trips and tests membership.
        if ((await AircraftOnTripsAsync(db, ct)).Contains(aircraft.Id))
            return (null, $"{aircraft.Registration} is on a trip: finish or cancel it first.");
        // An immediate ferry always departs from the aircraft's current location at the current
        // instant.
        return await PriceFerryAsync(aircraft, aircraft.LocationIcao, toIcao, Now, ct);
    }

    /// <summary>Quote a ferry from a flight plan: any origin and departure time, with no managed-fleet
    /// gate and no availability checks.</summary>
    internal async Task<(FerryQuote? quote, string? problem)> QuotePlannedFerryAsync(Guid aircraftId, string fromIcao, string toIcao, DateTime departsUtc, CancellationToken ct = default)
    {
        // Skips the managed-ferry rule and every availability check; only existence and a type are
        // required.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft.AsNoTracking().Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (aircraft?.Type is null) return (null, "That aircraft isn't in the fleet.");
        // Both codes are normalised here because PriceFerryAsync normalises only the destination.
        return await PriceFerryAsync(aircraft, fromIcao.Trim().ToUpperInvariant(), toIcao.Trim().ToUpperInvariant(), departsUtc, ct);
    }

    /// <summary>Build a quote from an aircraft, its origin, the destination, and the departure instant:
    /// the destination must exist and have a runway long enough for the type to land.</summary>
    private async Task<(FerryQuote? quote, string? problem)> PriceFerryAsync(Aircraft a, string fromIcao, string toIcao, DateTime departsUtc, CancellationToken ct)
    {
        // Callers have already rejected an aircraft without a type, so the null-forgiving access
        // holds.
        var type = a.Type!;
        toIcao = toIcao.Trim().ToUpperInvariant();
        // An all-blank destination becomes empty after trimming.
        if (toIcao.Length == 0) return (null, "Which airport?");
        if (toIcao == fromIcao) return (null, $"{a.Registration} is already at {toIcao}.");
        // Origin and destination are loaded in one query. Only the destination is required to
        // exist.
        var airports = await AirportsAsync([fromIcao, toIcao], ct);
        if (!airports.TryGetValue(toIcao, out var to)) return (null, $"{toIcao} isn't in the airport database.");

        // The aircraft has to fit the destination's longest runway.
        await using (var world = await _worldFactory.CreateDbContextAsync(ct))
        {
            // With no runway rows the nullable maximum is null and becomes 0, so a type with a
            // LandingFt value is refused there. A type with no LandingFt skips the runway test
            // entirely.
            var longest = await world.Runways.AsNoTracking().Where(r => r.AirportIcao == toIcao).MaxAsync(r => (double?)r.LengthFt, ct) ?? 0;
            if (type.LandingFt is { } needs && longest < needs)
                return (null, $"{toIcao}'s longest runway is {longest:N0} ft; the {type.DisplayName} needs {needs:N0} ft to land.");
        }
        // An origin missing from the airport data gives a distance of 0 rather than an error.
        var distance = airports.TryGetValue(fromIcao, out var from) ? GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude) : 0;
        // With no cost entry for the type, the variable cost and fuel burn both fall back to zero.
        var costs = _economy.CostsFor(type.JetCardName);
        // The cruise speed prefers MaxCruiseKtas, then JetCardCruiseKtas, then 0. The fuel price
        // comes from _economy.Fuel.
        var (fee, days, burnGalPerHour, blockHours) = AircraftMarket.Ferry(
            distance, type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0,
            costs?.NonFuelVariableCostPerBlockHour ?? 0m, costs?.FuelBurnGalPerBlockHour ?? 0d,
            _economy.Fuel.PricePerUsGallon, _options);
        // The arrival is the departure plus the block hours. The next step drops sub-second ticks
        // (10,000,000 per second), so an arrival of 12:00:05.7 becomes 12:00:05.
        var arrives = departsUtc.AddHours(blockHours);
        // Whole seconds only, so the arrival round-trips through text unchanged.
        arrives = arrives.AddTicks(-arrives.Ticks % 10_000_000);

        // The distance is rounded to whole nautical miles for the quote, while the fee and times
        // were computed from the unrounded value.
        return (new FerryQuote(a.Id, a.Registration, type.DisplayName, fromIcao, toIcao,
            Math.Round(distance), fee, days, burnGalPerHour, arrives, blockHours), null);
    }

    /// <summary>Book one: debit the fee, move the aircraft to the destination, advance its hours, and
    /// hold it as in delivery until it lands.</summary>
    public async Task<IReadOnlyList<string>> FerryAsync(Guid aircraftId, string toIcao, CancellationToken ct = default, IReadOnlyList<Guid>? riders = null, bool playerRides = false)
    {
        // The game lock is held until the method returns, so the quote and the booking see the
        // same state.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // The aircraft is re-quoted under the lock rather than trusting an earlier quote, so the
        // fee and checks reflect the state now.
        var (quote, problem) = await QuoteFerryAsync(db, aircraftId, toIcao, ct);
        if (quote is null) return [problem!];
        // A missing riders list becomes an empty list before booking.
        return await BookFerryAsync(db, quote, riders ?? [], playerRides, ct);
    }

    /// <summary>Book a ferry a flight plan already priced, refusing it when the fee quoted now no longer
    /// matches the planned one.</summary>
    internal async Task<IReadOnlyList<string>> FerryPlannedAsync(Guid aircraftId, string fromIcao, string toIcao, decimal quotedFee, CancellationToken ct = default)
    {
        // The game lock is held until the method returns.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // QuotePlannedFerryAsync opens its own context; the planned origin is priced at the
        // current instant.
        var (quoteNow, problem) = await QuotePlannedFerryAsync(aircraftId, fromIcao, toIcao, Now, ct);
        if (quoteNow is null) return [problem!];
        // The planned fee is accepted only if it equals today's quote.
        if (quoteNow.FeeUsd != quotedFee)
            return ["Market moved: the quote changed since the flight plan priced this ferry, refile."];
        // The booking charges the fee the plan was made at, not the fee quoted now.
        var booked = quoteNow with { FeeUsd = quotedFee };
        return await BookFerryAsync(db, booked, [], false, ct);
    }

    /// <summary>
    /// Charges and applies a quote that has already been checked. Every change stays in the tracked
    /// context until the single save at the end, so an early return writes nothing.
    /// </summary>
    private async Task<IReadOnlyList<string>> BookFerryAsync(SaveDbContext db, FerryQuote quote, IReadOnlyList<Guid> riders, bool playerRides, CancellationToken ct)
    {
        var aircraftId = quote.AircraftId;
        // A cash balance exactly equal to the fee is enough.
        var cash = await LedgerQueries.CashAsync(db, ct);
        if (cash < quote.FeeUsd) return [$"The ferry costs {Usd.Text(quote.FeeUsd)}; the company has {Usd.Text(cash)}."];

        // Loaded with tracking so that the changes below are saved. SingleAsync throws if the
        // aircraft is gone.
        var a = await db.Aircraft.Include(x => x.Type).SingleAsync(x => x.Id == aircraftId, ct);
        // Exactly one company row is expected; SingleAsync throws otherwise.
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        // On refusal the method returns before saving, so the context's pending changes are
        // dropped with it.
        var (aboard, refusals) = await RidersAllowedAsync(db, quote, company, a, now, riders, playerRides, ct);
        if (refusals.Count > 0) return refusals;
        // Any FBO nights booked for the aircraft end now.
        await FboDeals.EndNightsAsync(db, a.Id, now, ct);
        // The location switches to the destination at booking. DeliveryDueUtc then marks the
        // aircraft as still underway, which the quote check reports until that time.
        a.LocationIcao = quote.ToIcao;
        // Hours are rounded to one decimal, so 1234.5 plus 2.37 becomes 1236.9.
        a.AirframeHours = Math.Round(a.AirframeHours + quote.BlockHours, 1);
        // A flown ferry counts as one cycle.
        if (quote.BlockHours > 0) a.Cycles++;
        // Later quotes refuse the aircraft while this value is set.
        a.DeliveryDueUtc = quote.ArrivesUtc;
        a.WearCheckedUtc = quote.ArrivesUtc;       // the ferry leg's wear starts with the delivery
        // Clearing the fuel figure and the pending fuel order below means no earlier order carries
        // over to the new airport.
        a.FuelOnBoardGal = null;                   // a delivery tops off
        a.FuelOrderFboId = null; a.FuelOrderGal = 0; a.FuelOrderAirportIcao = null;
        // The fee is recorded as a negative Ferry entry tied to the aircraft.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.AircraftFerry,
            Amount = -quote.FeeUsd, AircraftId = a.Id,
            Description = $"Ferry {quote.TypeName} {quote.Registration} {quote.FromIcao}→{quote.ToIcao} ({quote.DistanceNm:N0} nm), hired crew",
        });
        aboard(); // the riders board only once the booking is certain
        // One save commits the aircraft, ledger entry, ferry stamp and rider changes together.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Ferry of {Registration} {From}->{To} booked: {Fee:N0} USD, lands {Arrives:yyyy-MM-dd HH:mm}Z", quote.Registration, quote.FromIcao, quote.ToIcao, quote.FeeUsd, quote.ArrivesUtc);
        return []; // success
    }

    /// <summary>The aircraft's open rental, if any.</summary>
    public async Task<AircraftRental?> RentalOfAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // An open rental is one whose EndedUtc is null; if several are open, the first returned is
        // used.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        return await db.AircraftRentals.AsNoTracking()
            .FirstOrDefaultAsync(r => r.AircraftId == aircraftId && r.EndedUtc == null, ct);
    }

    /// <summary>Hourly rate, daily minimum charge, and deposit for renting an aircraft of the given value;
    /// null when there is nothing to rent against.</summary>
    private (decimal hourly, decimal dailyMinimum, decimal deposit)? RentalRates(AircraftType type, decimal value)
    {
        // A value of zero or less has nothing to rent against.
        if (value <= 0) return null;
        var maintenance = _economy.CostsFor(type.JetCardName)?.NonFuelVariableCostPerBlockHour ?? 0m;
        // The hourly rate is a percent of the value plus the per-hour maintenance times a
        // multiple, rounded to 10. With a value of 1,000,000 at 0.1 percent and maintenance of 300
        // times 2, it comes to 1,600.
        var hourly = AircraftMarket.RoundTo(value * _options.RentalHourlyPercentOfValue / 100 + maintenance * _options.RentalHourlyMaintenanceMultiple, 10);
        // The daily minimum is the hourly rate times the minimum hours, rounded to 10.
        var dailyMinimum = AircraftMarket.RoundTo(hourly * (decimal)_options.RentalDailyMinimumHours, 10);
        // Rounding can bring a small rate to zero, which is treated like having no value.
        if (hourly <= 0) return null;
        // The deposit is the daily minimum times the deposit days.
        return (hourly, dailyMinimum, dailyMinimum * (decimal)_options.RentalDepositDays);
    }
}
