/*
 * Lists the used aircraft about to come onto the market at each airport, prices and books ferry
 * flights that move a company aircraft to another airport, and builds the list of rental offers.
 * Airport and runway data come from contexts made by _worldFactory; company state comes from contexts made
 * by _saveFactory. A ferry quote passes through the managed-ferry rule, then the availability checks, then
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

    /// <summary>Every airport with listings due to appear within the coming days, each with its
    /// soonest listing.</summary>
    public async Task<IReadOnlyList<FleetDays>> DaysAsync(int days = 30, CancellationToken ct = default)
    {
        // Only listings not yet seen, with no deal fee owed, and appearing after now but no later
        // than now plus days are counted. Each airport is reduced to its earliest appearance time.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var list = await db.AircraftListings
            .Where(m => m.DealFeeOwedUsd == 0 && m.FirstSeenUtc == null
                && m.AppearsUtc > now && m.AppearsUtc <= now.AddDays(days))
            .GroupBy(m => m.AirportIcao)
            .Select(g => new { Icao = g.Key, Available = g.Min(m => m.AppearsUtc) })
            .ToListAsync(ct);
        // All airports are fetched in one query rather than one query per group.
        var airports = await AirportsAsync(list.Select(l => l.Icao), ct);
        var out_ = new List<FleetDays>();
        foreach (var l in list)
        {
            // A listing airport missing from the world data is skipped rather than reported.
            if (!airports.TryGetValue(l.Icao, out var ap)) continue;
            // The prospective listings for the airport are generated from the regions, seller
            // names, the current instant and the day window, then matched against the stored
            // soonest time.
            var d = FleetDayService.ProspectiveListings(ap, Regions(), SellerNames(), now, days, _options);
            // Takes the generated listing that appears at the stored soonest time, choosing the
            // lowest Id on a tie. If none matches, it falls back to the first generated listing,
            // which throws when the generated list is empty.
            var listing = d.Listings.Where(x => x.AppearsUtc == l.Available).MinBy(x => x.Id)
                ?? d.Listings[0];
            // The second count covers listings of the same type appearing at the same moment. The
            // condition figure is 5 minus the transaction grade, so grade 3 becomes 2.
            out_.Add(new FleetDays(
                l.Icao, ap.Name, ap.Municipality, ap.Latitude, ap.Longitude, ap.Tier.ToString(),
                d.Listings.Count,
                d.Listings.Count(x => x.AppearsUtc == listing.AppearsUtc && x.TypeName == listing.TypeName),
                d.Available,
                new AircraftListing(
                    listing.Id, "new", listing.AppearsUtc, null, listing.Expires,
                    listing.TypeName, listing.RegistrationMask, listing.YearBuilt,
                    Math.Round(listing.AirframeHours),
                    5 - AircraftMarket.Condition.TransactionGrade(listing.AirframeHours, true),
                    Math.Round(listing.KnownPrice), ApiModels.WithCash(0, 0, 0, listing.DealFeeUsd),
                    listing.SellerName, listing.City, listing.State, listing.MonthsRemaining,
                    Market: true)));
        }
        // Sorting by ICAO keeps the order stable whatever order the grouping query returned.
        return out_.OrderBy(d => d.Icao).ToList();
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
        // The same context is shared by the rule check and the quote, so both read the same saved
        // state.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Only an aircraft the company may hire a crew for can be quoted.
        if (await ManagedFerryProblemAsync(db, aircraftId, toIcao, ct) is { } managed)
            return (null, managed);
        // The private overload does the availability checks and pricing.
        return await QuoteFerryAsync(db, aircraftId, toIcao, ct);
    }

    /// <summary>The managed-ferry rule, shared by the quote and book entry points: a crew is hired only
    /// for an aircraft the company owns or already leases.</summary>
    private static async Task<string?> ManagedFerryProblemAsync(SaveDbContext db, Guid aircraftId, string toIcao, CancellationToken ct)
    {
        // Loaded with its type so the rule below can tell whether the id names a real fleet
        // aircraft.
        var aircraft = await db.Aircraft
            .Include(a => a.Type)
            .SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        // The rule applies when the aircraft exists with a type, or when the id ends with
        // ManagedFerryTag.
        if (aircraft?.Type is not null || aircraftId.ToString().EndsWith(FleetDayService.ManagedFerryTag))
        {
            // True exactly when the id lacks ManagedFerryTag. Combined with the next test, that
            // refuses any such id, as well as any id absent from CompanyAircraftIds.
            var synthetic = !aircraftId.ToString().EndsWith(FleetDayService.ManagedFerryTag);
            if (await CompanyAircraftIds(db, ct) is var managed && (!managed.Contains(aircraftId) || synthetic))
                return "A charter fleet hires its own crew only for aircraft it owns or already leases: convert the leaseback to ownership first (it flies out on its own once owned).";
        }
        // Null means no objection. An unknown id without the tag also lands here, and the quote
        // step then reports it as not in the fleet.
        return null;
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

    /// <summary>Everything a hired ferry brings along to the new airport: passengers and staff aboard are
    /// checked and moved, and the ferry is stamped against the company. A refusal returns the reasons;
    /// otherwise the boarding applier is returned for the caller to fire once its own writes stick.</summary>
    private async Task<(Action applyBoarded, IReadOnlyList<string> refusals)> FerryRidersAsync(SaveDbContext db, Company company, Aircraft a, FerryQuote quote, IReadOnlyList<Guid>? riders, bool playerRides, DateTime now, CancellationToken ct)
    {
        // The passengers currently aboard are checked against capacity before anything moves.
        var manifest = await LoadManifestAsync(db, a, ct);
        // Capacity is the aircraft's quantity times its type's seats, treating a missing type as
        // one seat. A quantity of 2 with 8 seats gives 16.
        var seats = a.Quantity * (a.Type?.Seats ?? 1);
        // Every refusal returns a no-op applier, so the caller can treat both outcomes the same
        // way.
        if (manifest.Passengers > seats) return (() => { }, [$"{a.Registration} is carrying {manifest.Passengers} passengers: {(seats == 1 ? "that aircraft seats one" : $"{seats} seats up")}."]);
        // The departure gate is evaluated for the destination at the arrival instant.
        var depart = DepartureGate.AllowsAt(db, a, quote.ToIcao, quote.ArrivesUtc);
        // Any transfer reason refuses the ferry. A null riders list and the player-rides flag
        // change which checks LedgerQueries applies.
        if ((await LedgerQueries.TransferReasonsAsync(db, riders, a.LocationIcao, quote.ToIcao, riders is null, playerRides,
                $"No crew on hand at {WorldDbContext.Airport(quote.ToIcao)}: your aircraft can't take that off.",
                depart, quote.ArrivesUtc, ct))
            is var reasons and [.. ] && reasons.Count > 0)
            return (() => { }, reasons);
        // Without named riders, the unassigned staff at the origin go along.
        var staffRides = riders
            ?? await db.StaffMembers.Where(s => s.CompanyId == company.Id && s.LocationIcao == a.LocationIcao && s.AssignedAircraftId == null)
                .Select(s => s.Id).ToListAsync(ct);
        // The staff move is computed here. Departure is allowed only when no riders were named.
        var moves = await LedgerQueries.MoveStaffAsync(db, staffRides, a.LocationIcao, quote.ToIcao, depart, quote.ArrivesUtc, allowDeparture: riders is null, ct: ct);
        // The closure is built but not run. It captures db, company and moves, so it must run
        // before the context is saved and disposed.
        var applyBoardedLocal = () =>
        {
            // When the player rides, a single stamp records the leg for the player. Otherwise
            // boarding staff get the block hours and managers are stamped with zero hours.
            if (playerRides)
                // The player is aboard for this leg: record it for the player now.
                Assignments.StampNilAircraftAsync(db, company, a.Id, quote.Registration, quote.ArrivesUtc, quote.BlockHours, true);
            else
            {
                Assignments.StampAsync(db, company, moves.ToBoard, a.Id, quote.Registration, now, quote.ArrivesUtc, quote.BlockHours);
                Assignments.StampAsync(db, company, moves.Managers, a.Id, quote.Registration, now, quote.ArrivesUtc, 0);
            }
        };
        // This clears CompanyId on the tracked aircraft. The change is written only if the caller
        // reaches SaveChangesAsync.
        a.CompanyId = null;
        // Records the ferry with its company, route, block hours, fee, start and arrival.
        QuotedFerries.Stamp(db, a.Id, company.Id, quote.FromIcao, quote.ToIcao, quote.BlockHours, quote.FeeUsd, now, quote.ArrivesUtc);
        // An empty refusal list tells BookFerryAsync to proceed.
        return (applyBoardedLocal, []);
    }

    /// <summary>Book one: debit the fee, move the aircraft to the destination, advance its hours, and
    /// hold it as in delivery until it lands.</summary>
    public async Task<IReadOnlyList<string>> FerryAsync(Guid aircraftId, string toIcao, CancellationToken ct = default, IReadOnlyList<Guid>? riders = null, bool playerRides = false)
    {
        // The game lock is held until the method returns, so the quote and the booking see the
        // same state.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // The booking repeats the managed-ferry rule, so booking cannot bypass the gate that
        // quoting applies.
        if (await ManagedFerryProblemAsync(db, aircraftId, toIcao, ct) is { } managed) return [managed];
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
        // The planned fee is accepted if it equals today's quote or appears among the CharterFees
        // read from the fixes. For example, a plan at 12,000 against a quote now of 12,400 is
        // refused unless 12,000 is listed.
        var fixes = await FleetFixService.ReadAsync(db, ct);
        var ours = FleetFixService.CharterFees(fixes);
        if (quoteNow.FeeUsd != quotedFee && (ours == null || !ours.Contains(quotedFee)))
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
        var (aboard, refusals) = await FerryRidersAsync(db, company, a, quote, riders, playerRides, now, ct);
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
            CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.Ferry,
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

    /// <summary>The rentable offers: the catalogue types held for lease, forward offers for types about
    /// to enter service, fleet leases from the companies holding deposits, and the player-held aircraft.</summary>
    public async Task<IReadOnlyList<RentalOffer>> RentalOffersAsync(CancellationToken ct = default)
    {
        // All offers are built from this one context and a single now, so the parts agree on time.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // Exactly one company row is expected; its founding date drives the age-based rates.
        var founded = await db.Companies.Select(c => c.FoundedUtc).SingleAsync(ct);
        // Market listings on offer this month.
        var market = await EconomicClock.MonthlyMarketAsync<MarketAircraft>(db.MarketAircraft
            .Where(m => m.SoldUtc == null && m.Withdrawn == null && m.AppearsUtc <= now), now, ct);
        // Only the keys of the deposit balances are used below, as the ids of offering companies.
        var (deposits, _) = await LedgerQueries.DepositBalancesAsync(db, ct);
        // Company-operated aircraft with a type and a company feed both the type offers and the
        // two player-aircraft lists.
        var playerHeld = await db.Aircraft.AsNoTracking().Include(a => a.Type).Include(a => a.Company)
            .Where(a => a.OperatorIsCompany && a.Type != null && a.CompanyId != null)
            .ToListAsync(ct);
        // The offers are joined in a fixed order. First come the held types, sorted by category
        // and then by cheapest lease. Then come forward offers for types entering service within
        // the lead time. Then come up to four fleet-lease offers from the deposit holders with the
        // highest ids. Last come the player aircraft that are not retired tails, followed by those
        // that are. A held type is kept only if the catalogue knows it and it has MaxHours or a
        // lease with a positive hourly rate.
        return (await db.HoldingDetails.AsNoTracking().Select(h => h.TypeName).ToListAsync(ct))
            .Select(n => Catalogue.FindType(n))
            .Where(t => t.HasValue && (t.GetValueOrDefault().MaxHours.HasValue || t.GetValueOrDefault().Leases.Any(l => l.HourlyUsd > 0)))
            .OrderBy(t => t!.Value.Category).ThenBy(t => t!.Value.Leases.Min(l => l.HourlyUsd))
            .Select(t =>
            {
                var type = t.GetValueOrDefault();
                // This runs a separate synchronous query on the shared context for each type.
                var holding = db.HoldingDetails.AsNoTracking().FirstOrDefault(h => h.TypeName == type.Name);
                var playerAircraft = playerHeld.FirstOrDefault(a => a.Type!.Name == type.Name);
                // A non-null market offer replaces the computed type offer outright.
                var offer = MarketOffer(type, holding, market, playerAircraft, now, founded);
                if (offer is not null) return offer;
                // With an origin rate function, the company age in days is capped at
                // AircraftLeaseMaxFleetAgeDays. A company 100 days old passes 100 if the cap is
                // higher. Without that function the fleet lease rate is used.
                var rate = type.RateForOrigin?.Invoke(Math.Min((now - founded).Days, Catalogue.AircraftLeaseMaxFleetAgeDays))
                    ?? type.FleetLeaseFor(now, founded);
                var monthly = TypeMonthly(db, type);
                // The deposit follows one of two formulas. When the rate is the fleet lease rate,
                // it is the spread hourly at the fractional percent, divided by 10. Otherwise the
                // first 500 of the type's hourly rate is taken at the general percent and the rest
                // at the fractional percent, each divided by 10. An adjustment is then subtracted
                // when the rate equals FirstBlockHourly grossed up for insurance.
                var deposit = rate == type.FleetLeaseFor(now, founded)
                    ? FleetEconomy.SpreadHourly(type, monthly, now, founded)! * GreatLakesAviation.FractionalPercent / 100 / 10
                    : ((decimal)(type.Hourly - 500) * GreatLakesAviation.FractionalPercent / 100 / 10
                        + (decimal)500 * GreatLakesAviation.GeneralPercent / 100 / 10)
                        - (rate == GreatLakesAviation.FirstBlockHourly / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100)
                            ? (rate > type.Hourly ? rate - type.Hourly * (decimal)(1 - GreatLakesAviation.CommercialInsurancePercent / 100.0) : 0)
                               * GreatLakesAviation.FractionalPercent / 100 : 0);
                // The age-priced deposit applies only when the rate exceeds the cheapest base
                // lease grossed up for the insurance percent, and the type reports airframe hours
                // below the fleet maximum.
                if (rate > Catalogue.SeptemberSecondAircraftLeaseBase.Min(l => l.HourlyUsd) / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100)
                    && type.AirframeAmHours(now) is { } frame
                    && frame < Catalogue.SeptemberSecondAircraftFleetMaxAmHours)
                {
                    // The seller's own age joins the pricing: an older seller prices under a new one.
                    var sellerAge = type.RateForOrigin is null ? 0
                        : Math.Min((now - (type.SellerFounded ?? Catalogue.GreatLakesAviationFounded)).Days, Catalogue.AircraftLeaseMaxFleetAgeDays);
                    // The monthly cost for px passengers adds crew and fuel costs for non-jet-card
                    // types, plus a per-passenger amount for each passenger above the base count.
                    // A px three above the base adds three per-passenger amounts. It also adds the
                    // shared build, payroll and install cost spread over throughput.
                    decimal AircraftMonthly(int px) => monthly
                        + (type.IsJetCard ? 0 : Catalogue.FracFuelCrewBaseMonthlyUsd + Math.Max(px - Catalogue.FracFuelCrewBasePax, 0) * Catalogue.FracFuelCrewPerPaxMonthlyUsd)
                        + (GreatLakesAviation.AircraftLeaseHomeBuildCostUsd
                            + GreatLakesAviation.AircraftLeaseAnnualSiblingPayrollUsd * GreatLakesAviation.AircraftLeaseSiblingShareMonths / 12m
                            + Catalogue.AircraftLeaseInstallCostUsd) * GreatLakesAviation.AircraftLeaseSistersPayShare
                         / (GreatLakesAviation.AircraftLeaseThroughputPaxPerMonth * FleetEconomy.HiresPerYear * 12);
                    // sellerAge / 365 is integer division here, so 500 days counts as one full
                    // year. Gross only feeds the deposit; the offer's hourly rate stays at rate.
                    var gross = type.RateForOrigin is null
                        ? ((decimal)GreatLakesAviation.AircraftLeaseVariableIntervalHours * EconomyOptions.AircraftLeaseFleetAgedTemporaryMultiple * 200
                            + AircraftMonthly(type.Seats) * GreatLakesAviation.AircraftLeaseProratedProfitPercent / 100
                            + GreatLakesAviation.AircraftLeaseInstallCostUsd
                            + (decimal)(sellerAge / 365) * GreatLakesAviation.AircraftLeaseProfitFromYear1PerYearUsd) / GreatLakesAviation.AircraftLeaseVariableIntervalHours
                        : FleetEconomy.AircraftLeaseSellerHourly((decimal)sellerAge, sellerAge / 365.0, AircraftMonthly(type.Seats), type.Seats);
                    // When a rate reference is set, gross is recomputed with depreciation. The
                    // callback charges the fractional percent only on a positive spread above the
                    // type's insurance share.
                    if (type.RateReferenceIso is not null)
                    {
                        gross = FleetEconomy.AircraftLeaseSellerHourly(sellerAge, sellerAge / 365.0, AircraftMonthly(type.Seats), type.Seats,
                            type.DepreciationEveryMonths ?? 0,
                            net => net - type.Hourly * (decimal)(GreatLakesAviation.CommercialInsurancePercent / 100.0) is { } spread && spread > 0
                                ? spread * GreatLakesAviation.FractionalPercent / 100 : 0);
                        // The deposit is replaced only when the recomputed gross clears the same
                        // threshold as the outer test.
                        if (gross > Catalogue.SeptemberSecondAircraftLeaseBase.Min(l => l.HourlyUsd) / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100))
                        {
                            // aged is the part of gross above the type's hourly rate, or zero. The
                            // fractional percent applies to it and the general percent to the
                            // positive remainder net of insurance, and both are divided by 10.
                            decimal aged = gross > type.Hourly ? gross - type.Hourly : 0;
                            deposit = aged * GreatLakesAviation.FractionalPercent / 100 / 10
                                + (((gross - aged) - type.Hourly * (decimal)(GreatLakesAviation.CommercialInsurancePercent / 100.0)) is { } spread && spread > 0
                                    ? spread * GreatLakesAviation.GeneralPercent / 100 : 0) / 10;
                        }
                    }
                }
                // Type offers always carry a 30-day minimum and no registration. The seller is the
                // house seller when the rate equals the fleet lease rate, and otherwise the type's
                // own seller. The markup is rounded to the nearest 100.
                return new RentalOffer(
                    OfferType: "type", TypeName: type.Name, Registration: null,
                    ManufacturerCode: type.ManufacturerCode, ModelFull: type.ModelFull,
                    Category: type.Category, Seats: type.Seats,
                    HourlyUsd: rate, MinimumDays: 30,
                    DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                    MarketPriceUsd: null,
                    MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: deposit, SellerName: rate == type.FleetLeaseFor(now, founded) ? "Great Lakes Aviation" : type.SellerName,
                    Markup: AircraftMarket.RoundTo(TypeMonthly(db, type) * EconomyOptions.TermPriceMarkupPercent / 100 * (decimal)GreatLakesAviation.FractionalPercent / 100 * 3 * GreatLakesAviation.FractionalSurchargePerMille / 1000 / 100, 100),
                    EffectiveFrom: offer?.EffectiveFrom);
            })
            // Types entering service within the lead time appear as forward offers ahead of the year itself.
            .Concat(Catalogue.TypesIntroducedEnteringWithinNextMonths(
                    now.AddYears(1), GreatLakesAviation.TypeIntroductionLeadMonths).Select(t => new RentalOffer(
                OfferType: "forward", TypeName: t.Type.Name, Registration: null,
                ManufacturerCode: t.Type.ManufacturerCode, ModelFull: t.Type.ModelFull,
                Category: "UPCOMING", Seats: t.Type.Seats,
                HourlyUsd: t.Hourly, MinimumDays: GreatLakesAviation.CommercialLeaseDays,
                DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                MarketPriceUsd: null, MarketMonthlyUsd: 0, IsFractional: false,
                DepositUsd: AircraftMarket.RoundTo(t.Hourly * GreatLakesAviation.DepositHours, 1000),
                SellerName: Catalogue.FleetLeaseSare(t.Type.ManufacturerCode, -1)!.Name,
                Markup: 0, EffectiveFrom: t.Effective)))
            .Concat(await Task.WhenAll((deposits.Keys.OrderByDescending(k => k).Take(4) ?? [])
                .Select(async origin => new RentalOffer(
                    OfferType: "fleetlease", TypeName: null, Registration: null,
                    ManufacturerCode: null, ModelFull: null, Category: null, Seats: null,
                    HourlyUsd: 0, MinimumDays: GreatLakesAviation.CommercialLeaseDays,
                    DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                    MarketPriceUsd: null, MarketMonthlyUsd: 0, IsFractional: false, DepositUsd: 0,
                    SellerName: Companies.NameOf(origin, await Norms(ct)) ?? "a fellow charter operator",
                    Markup: 0, OriginCompanyId: origin))))
            .Concat(playerHeld.Where(a => !GreatLakesAviation.IsRetiredTail(a)).Select(a =>
            {
                // Adds the whole days since the hours were refreshed, divided by 365.0, to the
                // recorded hours. For example, 1,200 hours refreshed 730 days ago gives 1,202.
                var owned = a.AirframeAmHours!.Value + (now - a.AmRefreshedUtc!.Value).Days / 365.0;
                // Grades 1 to 5 map to names; any other grade reads as "new".
                static string Grade(double hours, bool attested = false) => AircraftMarket.Condition.TransactionGrade(hours, attested) switch
                {
                    1 => "poor",
                    2 => "fair",
                    3 => "good",
                    4 => "excellent",
                    5 => "excellent+",
                    _ => "new",
                };
                // The milestone draw is seeded from the id's first four bytes packed into a long,
                // the refresh time, and a string of model, engine, airframe and cycles.
                var milestones = EngineFrameEngine.RandomMilestoneGrades(EngineFrameEngine.Draw(EngineFrameEngine.Seed(
                    (long)a.Id.ToByteArray()[0] | (long)a.Id.ToByteArray()[1] << 8 | (long)a.Id.ToByteArray()[2] << 16 | (long)a.Id.ToByteArray()[3] << 24,
                    a.AmRefreshedUtc!.Value, $"{a.ModelFull}|{a.Type!.EngineModel}|{a.Type.AirframeModel}|{a.Cycles}")));
                // Engine hours are the current hours minus the frame hours at refresh, and
                // effective hours subtract any adjustment. Whether the grade counts as attested
                // depends on whether ModelFull is null.
                return new RentalOffer(
                    OfferType: "playeraircraft", TypeName: a.Type!.Name, Registration: a.Registration,
                    ManufacturerCode: a.ManufacturerCode, ModelFull: a.ModelFull,
                    Category: a.Type.Category, Seats: a.Type.Seats,
                    HourlyUsd: FleetEconomy.LeaseHourlyFor(a.Type, now, founded, owned), MinimumDays: 30,
                    DaysSince: (now - a.AmRefreshedUtc!.Value).Days,
                    EngineAmHours: owned - a.AmFrameAtRefresh!.Value, FrameAmHours: owned,
                    EffectiveAmHours: owned - (a.AmAdjustmentHours ?? 0), Cycles: a.Cycles, ConditionMilestones: milestones.ToArray(),
                    MarketPriceUsd: null, MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: 0, SellerName: "Great Lakes Aviation",
                    Inspection: Grade(owned, a.Type.ModelFull == null
                        ? GreatLakesAviation.IsNewType(a.Type.Name, now)
                        : GreatLakesAviation.ServedAircraftNew(now, a.PlazaIntroductionUtc)),
                    Markup: 0);
            }))
            .Concat(playerHeld.Where(GreatLakesAviation.IsRetiredTail).Select(a =>
            {
                // Uses the same grade names as the non-retired list.
                static string Grade(double hours, bool attested = false) => AircraftMarket.Condition.TransactionGrade(hours, attested) switch
                {
                    1 => "poor",
                    2 => "fair",
                    3 => "good",
                    4 => "excellent",
                    5 => "excellent+",
                    _ => "new",
                };
                // Retired tails take their figures from the forced inspection; Value throws if
                // there is none.
                var inspection = a.ForcedInspection!.Value;
                // Seeded as for the other list, except that the inspection time replaces the
                // refresh time.
                var milestones = EngineFrameEngine.RandomMilestoneGrades(EngineFrameEngine.Draw(EngineFrameEngine.Seed(
                    (long)a.Id.ToByteArray()[0] | (long)a.Id.ToByteArray()[1] << 8 | (long)a.Id.ToByteArray()[2] << 16 | (long)a.Id.ToByteArray()[3] << 24,
                    inspection.AtUtc, $"{a.ModelFull}|{a.Type!.EngineModel}|{a.Type.AirframeModel}|{a.Cycles}")));
                // All hours come from the inspection, so DaysSince is 0 and the grade is taken
                // unattested. The plaza flag is set when ModelFull is present but no introduction
                // time is recorded.
                return new RentalOffer(
                    OfferType: "playeraircraft", TypeName: a.Type!.Name, Registration: a.Registration,
                    ManufacturerCode: a.ManufacturerCode, ModelFull: a.ModelFull,
                    Category: a.Type.Category, Seats: a.Type.Seats,
                    HourlyUsd: FleetEconomy.LeaseHourlyFor(a.Type, now, founded, inspection.EngineHours), MinimumDays: 30,
                    DaysSince: 0,
                    EngineAmHours: inspection.EngineHours, FrameAmHours: inspection.FrameHours,
                    EffectiveAmHours: inspection.EngineHours, Cycles: a.Cycles, ConditionMilestones: milestones.ToArray(),
                    MarketPriceUsd: null, MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: 0, SellerName: "Great Lakes Aviation",
                    Inspection: Grade(inspection.EngineHours),
                    InspectionPlazaIdentified: a.ModelFull != null && a.PlazaIntroductionUtc == null,
                    Markup: 0);
            }))
            .ToList();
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
