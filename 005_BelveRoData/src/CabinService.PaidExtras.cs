/*
 * Runs the cabin's paid extras against the save database: monthly plan fees for fitted options,
 * cabin-clean charges, quotes for a leg's raised catering and ground car, and the cabin facts a
 * leg is rated on. CatchUpAsync walks every option through PayDue, which writes fee lines via Fee
 * and FeePrefix and advances each option's NextFeeUtc. RemedyQuotesAsync and Facts both read
 * airport data through PlacesAsync. TailAsync builds the tail from fitted options and applies open
 * squawks. Most paths first check options.Enabled.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The paid extras of the cabin. Every book, cost decision, and leg rating goes through
/// here — which option, which catering, who paid what, and what that was worth — so the plan
/// fee clock and the credits stay in one place.
/// </summary>
public sealed partial class CabinService : ICabinService
{
    public async System.Threading.Tasks.Task CatchUpAsync(System.Threading.CancellationToken ct = default)
    {
        // The gate stays held until the method returns, covering the read, every fee and the
        // single save.
        using var gate = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var options = await db.AircraftOptions.ToListAsync(ct);
        // With no options there is nothing to charge, so the pass ends without opening the
        // aircraft query.
        if (options.Count == 0) return;
        var aircraftId = options.Select(o => o.AircraftId).Distinct().ToList();
        // Deleted aircraft are still loaded so fees owed up to a sale get charged and the option
        // can be marked gone.
        var aircraft = await db.Aircraft.IgnoreQueryFilters(["Deleted"])
            .Where(a => aircraftId.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        var now = Now;

        foreach (var option in options)
        {
            // An option whose aircraft row is missing is skipped and keeps its fee clock.
            if (!aircraft.TryGetValue(option.AircraftId, out var a)) continue;
            var gone = a.DeletedUtc;
            PayDue(db, option, a, now, gone);
            if (gone is { } sold) // fees stop at the sale, and the option leaves with the jet
            {
                option.DeletedUtc = sold;
                logger.LogInformation("{Item} left with {Registration}", option.Item, a.Registration);
            }
        }

        // Nothing is written until this one save, so a failure earlier leaves every option and
        // ledger line unchanged.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>A cabin clean at this airport — tier and class gate the offer,
    /// then the owned-FBO rate or the house deal. `null` when refused.</summary>
    private async Task<decimal?> ListCleanCostAsync(SaveDbContext db, Aircraft a,
        string icao, CancellationToken ct)
    {
        // Returns null when the tier is unknown, no clean is offered at that tier, or the aircraft
        // class has no list price.
        var tier = await TierOrNullAsync(icao, ct);
        if (tier is not { } t || !CabinRules.CleanOffered(t, options)
                              || CabinRules.CleanUsd(a.Type.Class, options) is not { } list)
            return null;
        var own = await db.OwnedFbos.AsNoTracking().AnyAsync(f => f.CompanyId == a.CompanyId && f.AirportIcao == icao
                                                               && f.SoldUtc == null, ct);
        var cost = CabinRules.CompanyCost(list, own, options);
        // An owned FBO skips the deal lookup; the parked FBO is passed only when the jet is parked
        // at this same airport.
        var level = own ? null : await FboDeals.ServicesLevelAsync(
            db, fuel, a.CompanyId, icao, a.ParkedAtIcao == icao ? a.ParkedFboId : null, ct);
        return level is null ? cost : FboContracts.Services(cost, level);
    }

    /// <summary>
    /// A clean: a free use at an FBO or a ledger charge. Either one resets the jet's
    /// `FlightsSinceClean` streak.
    /// </summary>
    private static void Clean(SaveDbContext db, Aircraft a, string icao, decimal usd, DateTime when,
        Guid? tripId = null, Guid? flightLogId = null, (string Fbo, decimal Saved)? free = null)
    {
        // The streak resets on both paths, before the branch.
        a.FlightsSinceClean = 0;
        if (free is { } f)
        {
            db.FboUses.Add(new FboUse { CompanyId = a.CompanyId, AircraftId = a.Id,
                AirportIcao = icao, FboId = f.Fbo, Kind = FboUseKind.Service, AtUtc = when, Saved = f.Saved });
            // A free clean records the saving as an FboUse and writes no ledger line, so usd is
            // ignored here.
            return;
        }
        db.LedgerEntries.Add(new LedgerEntry { CompanyId = a.CompanyId, OccurredUtc = when,
            Category = LedgerCategory.TripServiceCost, Amount = -usd, AircraftId = a.Id,
            Description = $"Cabin clean: {a.Registration} at {icao}", TripId = tripId, FlightLogId = flightLogId });
    }

    /// <summary>The airport's tier, or none when there is no data or it can't be read.</summary>
    private async Task<AirportTier?> TierOrNullAsync(string icao, CancellationToken ct)
    {
        // Any exception counts as missing data: it is logged at debug level and the tier comes
        // back null.
        try { return await fuel.TierAsync(icao, ct); }
        catch (Exception ex) { logger.LogDebug(ex, "No airport data for {Icao}", icao); return null; }
    }

    private static void Fee(SaveDbContext db, Aircraft a, decimal usd, CabinItem item, DateTime from)
    {
        // The description joins FeePrefix with the due date, giving "{name} plan, {registration},
        // month from Jan 15".
        db.LedgerEntries.Add(new LedgerEntry { CompanyId = a.CompanyId, OccurredUtc = from,
            Category = LedgerCategory.CabinPlanFee, Amount = -usd, AircraftId = a.Id,
            Description = $"{FeePrefix(item, a.Registration)}month from {from:MMM d}" });
    }

    /// <summary>The start of a plan fee's ledger line.</summary>
    private static string FeePrefix(CabinItem item, string registration) =>
        $"{CabinRules.Name(item)} plan, {registration}, ";

    /// <summary>Each month the kit was on the aircraft, up to `now` and before any sale.</summary>
    private void PayDue(SaveDbContext db, AircraftOption o, Aircraft a, DateTime now, DateTime? gone = null)
    {
        // Charges one fee per month due, up to 120 per call. For example, NextFeeUtc Jan 15 and
        // now Mar 20 charges Jan 15, Feb 15 and Mar 15, leaving Apr 15. A sale on Feb 20 stops
        // after Feb 15, since Mar 15 is not before it.
        for (int paid = 0; paid < 120 && o.NextFeeUtc is { } due && due <= now
                                      && (gone is not { } sold || due < sold); paid++)
        {
            // When options is not enabled the clock still advances but no fee is written, so those
            // months are never charged later.
            if (options.Enabled)
                Fee(db, a, CabinRules.Level(o.Item, options).MonthlyUsd, o.Item, due);
            // AddMonths clamps to the month's end, so a Jan 31 due date becomes Feb 28 (or 29) and
            // keeps that day afterwards.
            o.NextFeeUtc = due.AddMonths(1);
        }
    }

    /// <summary>
    /// What a leg's catering and that leg's ground car would cost the Company: the catering
    /// raised one step at the departure airport, less what the booked catering cost and plus
    /// what the client paid for it; the car at what the client paid, or the destination's list
    /// price. `null` where nothing can be priced.
    /// </summary>
    internal async Task<RemedyQuotes> RemedyQuotesAsync(SaveDbContext db, Trip trip, TripLeg leg,
        CancellationToken ct)
    {
        // Both amounts come back null when options is off or the leg has no stop number.
        if (!options.Enabled || leg.Stop is not { } stop) return new RemedyQuotes(null, false, null, false);
        var b = await LoadAsync(trip, db, ct); // `Stop` counts from 1, booked-legs order
        if (b.Plans.ElementAtOrDefault(stop - 1) is not { } through)
            return new RemedyQuotes(null, false, null, false);
        var to = b.Places.GetValueOrDefault(through.ToIcao);
        var from = b.Places.GetValueOrDefault(through.FromIcao);
        // Only services not yet charged count toward the quote.
        var services = b.Rows.Where(s => s.LegId == leg.Id && s.ChargedUtc == null).ToList();
        var booked = services.FirstOrDefault(s => s.Kind == LegServiceKind.Catering);
        var champagne = booked is { Catering: CateringLevel.Full, Champagne: true };
        var (level, champ) = Raise(booked);
        // No catering quote when the departure is unknown or the booking is already at the top
        // (cold platter with champagne). For example, a raised company cost of 300, a booked cost
        // of 120 and a client payment of 80 give 300 − 120 + 80 = 260.
        var catering = from is null || champagne ? null
            : (decimal?)(CabinRules.CompanyCost(CateringList(level, champ, trip, from), atOwnFbo: false, options)
                - (booked?.Cost ?? 0) + (booked?.ClientPays ?? 0));
        var ground = services.FirstOrDefault(s => s.Kind == LegServiceKind.Car);
        // A booked car is quoted at what the client paid. Otherwise the destination's list price
        // by passenger count and tier is used, and it is null without a tier or price.
        decimal? car = ground is not null ? ground.ClientPays
            : to?.Tier is { } land ? (CabinRules.CarUsd(trip.Pax, land, options) is { } usd
                ? CabinRules.CompanyCost(usd, atOwnFbo: false, options) : null)
            : null;
        return new RemedyQuotes(catering, champagne, car, ground is not null);
    }

    /// <summary>
    /// The first arm must come first: the null arm below also matches a booked service whose
    /// Catering is null, and raises it to a cold luncheon.
    /// </summary>
    private static (CateringLevel Level, bool Champagne) Raise(LegService? catering) => catering?.Catering switch
    {
        // One step up from what was booked; nothing booked stays at a snack.
        _ when catering is null => (CateringLevel.Light, false),
        null or CateringLevel.Light => (CateringLevel.Hot, catering!.Champagne),
        CateringLevel.Hot => (CateringLevel.Full, catering!.Champagne),
        _ => (CateringLevel.Full, true),
    };

    private async Task<Dictionary<string, Place>> PlacesAsync(SaveDbContext db, IEnumerable<string> icaos, CancellationToken ct)
    {
        // Duplicate codes are removed so each airport is queried and keyed once.
        var wanted = icaos.Distinct().ToList();
        await using var world = await worldFactory.CreateDbContextAsync(ct);
        var airports = await world.Airports.AsNoTracking().Include(a => a.Runways)
            .Where(a => wanted.Contains(a.Icao)).ToListAsync(ct);
        // Only unsold owned FBOs are grouped by airport; an airport with none gets an empty group.
        var owned = (await db.OwnedFbos.AsNoTracking()
            .Where(f => wanted.Contains(f.AirportIcao) && f.SoldUtc == null).ToListAsync(ct)).ToLookup(f => f.AirportIcao);
        var places = new Dictionary<string, Place>();
        foreach (var a in airports)
        {
            AirportFuelSetup? setup = null;
            // A setup that can't be read leaves the tier null and the FBO list empty. Cancellation
            // is not caught, so it still propagates.
            try { setup = fuel.SetupOf(a); } catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogDebug(ex, "No FBO data for {Icao}", a.Icao); }
            // Airports missing from the world database get no entry, which callers read back as
            // null through GetValueOrDefault.
            places[a.Icao] = new Place(a.Icao, a.Latitude, a.Longitude, a.Region, setup?.Tier,
                setup is null ? [] : FuelService.WithOwned(a.Icao, setup.Fbos, owned[a.Icao]));
        }

        return places;
    }

    /// <summary>
    /// The facts the rules rate a leg on: the booked pair's positions, what the tail
    /// offers, what was laid on for the leg, and whether it was diverted.
    /// </summary>
    private LegFacts Facts(ItineraryLeg booked, TailCabin tail,
        IReadOnlyDictionary<string, Place> places, IReadOnlyList<LegService> services, bool diverted = false)
    {
        // Either end may be missing from places. Then coverage is 0, the car and customs flags are
        // false, and CrossesBorder receives a null country.
        var from = places.GetValueOrDefault(booked.FromIcao);
        var to = places.GetValueOrDefault(booked.ToIcao);
        var catering = services.FirstOrDefault(s => s.Kind == LegServiceKind.Catering);
        return new LegFacts(
            tail.Wifi,
            from is not null && to is not null ? CabinRules.CoveredPercent(from.Latitude, from.Longitude, to.Latitude, to.Longitude, options.Wifi) : 0,
            tail.Galley,
            tail.ExecutiveCabin,
            tail.StandUpCabin,
            catering?.Catering,
            catering?.Champagne == true,
            services.Any(s => s.Kind == LegServiceKind.Car),
            services.Any(s => s.Kind == LegServiceKind.Customs),
            to?.Tier is { } t && CabinRules.CarOffered(t, options),
            to is not null && to.Customs(options).Any(),
            CabinRules.CrossesBorder(from?.Country, to?.Country, options),
            diverted);
    }

    /// <summary>
    /// The jet as the cabin sees it: the tail with its fitted options, and any open
    /// squawks applied when squawks are switched on.
    /// </summary>
    private async Task<TailCabin> TailAsync(SaveDbContext db, Aircraft? aircraft, CancellationToken ct)
    {
        // An aircraft or type that is missing yields an empty tail with no equipment.
        if (aircraft?.Type is null) return new TailCabin("", null, null, false, false, null);
        var installed = await CabinFitted.FittedToAsync(db, aircraft, ct);
        var tail = CabinRules.Tail(aircraft, installed, options);
        if (!maintenance.Squawks.Enabled) return tail;
        // Only squawks that are not yet fixed are applied.
        var open = await db.Squawks.AsNoTracking()
            .Where(s => s.AircraftId == aircraft.Id && s.FixedUtc == null).ToListAsync(ct);
        return SquawkRules.Apply(tail, open);
    }

    public async System.Threading.Tasks.Task<TailCabin?> TailAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // Returns null when options is off, or when the aircraft or its type is not found. The private
        // overload instead returns an empty tail for those cases.
        if (!options.Enabled) return null;
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        return aircraft?.Type is null ? null : await TailAsync(db, aircraft, ct);
    }
}
