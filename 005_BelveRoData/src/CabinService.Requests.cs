/*
 * Scores a charter client's cabin requests against each leg, books the chargeable extras and
 * prices them, and reports a leg's inflight cabin state. JobRequestsAsync reads the trip and
 * aircraft without tracking, builds per-leg facts as if every request were booked, and passes them
 * to CabinRequests.Score. Booking runs through BookAllRequestsAsync, which owns its context and
 * saves, or BookAllForAsync, which works on the caller's context and does not save. Both get the
 * Booking, call Set for each bookable request on each first leg to fly, then RepriceAsync. Every
 * entry point returns empty or stops when the cabin options are disabled.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Inflight;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <summary>The trip's requests, each scored against the legs of its itinerary and the aircraft that would fly them.</summary>
    public async Task<IReadOnlyList<ScoredRequest>> JobRequestsAsync(Guid tripId, Guid? aircraftId = null, CancellationToken ct = default)
    {
        if (!options.Enabled) return [];
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        Trip? job = await db.Trips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (job is null || !CabinRequests.IsScored(job)) return [];
        IReadOnlyList<CabinRequest> requests = CabinRequests.Of(job);
        if (requests.Count == 0) return [];
        // With no aircraftId this falls back to the fleet's active aircraft; either branch can
        // yield null, and TailAsync is then handed null.
        Aircraft? aircraft = aircraftId is { } id
            ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct)
            : await FleetQueries.ActiveAircraftAsync(db, ct);
        TailCabin tail = await TailAsync(db, aircraft, ct);
        IReadOnlyList<ItineraryLeg> legs = Itinerary.Of(job);
        Dictionary<string, Place> places = await PlacesAsync(db, legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);
        // Each leg starts from Facts with no service rows, and every request is then folded in
        // through AllBooked, so scoring sees each leg as if everything were booked: 3 legs and 2
        // requests give 3 LegFacts, each with both applied.
        IReadOnlyList<LegFacts> placed = legs
            .Select(l => requests.Aggregate(Facts(l, tail, places, [], false), (f, r) => f.AllBooked(r)))
            .ToList();
        return CabinRequests.Score(requests, placed, options);
    }

    async Task<CabinLeg?> InflightLegAsync(SaveDbContext db, Trip? trip, TripLeg leg, Aircraft jet, CancellationToken ct)
    {
        // Passengers count only when there is a trip, it is not a ferry, pax is above zero and the
        // leg is occupied.
        bool passengers = trip is not null && !trip.IsFerry && trip.Pax > 0 && leg.IsOccupied;
        // The ramp-service row may sit on any leg sharing this leg's Stop, so all of them are
        // collected; a null Stop matches the other legs with a null Stop.
        List<Guid> stopLegs = trip is null ? [] : trip.Legs.Where(l => l.Stop == leg.Stop).Select(l => l.Id).ToList();
        // Null when no matching ramp-service row exists.
        CateringLevel? catering = options.Enabled && passengers
            ? await db.LegServices.AsNoTracking()
                .Where(s => s.TripId == trip!.Id && s.Kind == LegServiceKind.Catering && stopLegs.Contains(s.LegId))
                .Select(s => s.Catering).FirstOrDefaultAsync(ct)
            : null;
        bool galley = (await TailAsync(db, jet, ct)).Galley;
        return new CabinLeg(passengers, passengers ? trip!.Pax : 0, catering, galley, InflightRules.HasAttendant(jet.Type, inflight));
    }

    /// <summary>The first leg at each stop, in stop order, that has an aircraft on it.</summary>
    static IEnumerable<TripLeg> FirstLegsToFly(Trip trip)
    {
        // Legs without a Stop are dropped, and First takes the earliest leg at each stop in
        // trip.Legs order. The aircraft filter runs after that choice, so if a stop's first leg
        // has no aircraft the whole stop is skipped and a later leg with one is not used.
        return trip.Legs.Where(l => l.Stop is not null)
            .GroupBy(l => l.Stop!.Value)
            .OrderBy(g => g.Key)
            .Select(g => g.First())
            .Where(l => l.AircraftId is not null);
    }

    /// <summary>The aircraft on the trip's first leg that has one, or <see langword="null"/>.</summary>
    static async Task<Aircraft?> AircraftOfAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // The first non-null AircraftId in trip.Legs order.
        Guid? id = trip.Legs.Select(l => l.AircraftId).FirstOrDefault(b => b is not null);
        return id is null ? null : await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    static bool IsCatering(CabinRequest r) => r is CabinRequest.LightCatering or CabinRequest.HotMeal or CabinRequest.FullCatering;

    static bool IsBookable(CabinRequest r) => IsCatering(r) || r is CabinRequest.Champagne or CabinRequest.GroundTransport or CabinRequest.CarToClinic or CabinRequest.CustomsAtFbo;

    /// <summary>Whether <paramref name="mine"/> already holds a row for the request.</summary>
    static bool IsBooked(CabinRequest r, IReadOnlyList<LegService> mine) => r switch
    {
        CabinRequest.LightCatering => mine.Any(s => s.Kind == LegServiceKind.Catering && s.Catering is CateringLevel.Light),
        CabinRequest.HotMeal => mine.Any(s => s.Kind == LegServiceKind.Catering && s.Catering is CateringLevel.Hot),
        CabinRequest.FullCatering => mine.Any(s => s.Kind == LegServiceKind.Catering && s.Catering is CateringLevel.Full),
        CabinRequest.Champagne => mine.Any(s => s.Kind == LegServiceKind.Catering && s.Champagne),
        CabinRequest.GroundTransport or CabinRequest.CarToClinic => mine.Any(s => s.Kind == LegServiceKind.Car),
        CabinRequest.CustomsAtFbo => mine.Any(s => s.Kind == LegServiceKind.Customs),
        _ => false,
    };

    /// <summary>
    /// Everything other than light catering and a hot meal maps to full catering.
    /// </summary>
    static CateringLevel LevelOf(CabinRequest r) => r switch
    { CabinRequest.LightCatering => CateringLevel.Light, CabinRequest.HotMeal => CateringLevel.Hot, _ => CateringLevel.Full };

    /// <summary>
    /// A missing departure place is priced at the Regional tier.
    /// </summary>
    decimal CateringList(CateringLevel level, bool champagne, Trip trip, Place? from) => CabinRules.CateringUsd(level, trip.Pax, from?.Tier ?? AirportTier.Regional, champagne, options);

    /// <summary>
    /// Zero when the destination or its tier is missing, or when CarUsd returns null.
    /// </summary>
    decimal CarList(Trip trip, Place? to) => to is { Tier: { } tier } ? CabinRules.CarUsd(trip.Pax, tier, options) ?? 0m : 0m;

    decimal CustomsList(Aircraft? aircraft) => CabinRules.CustomsUsd(aircraft?.Type?.MtowLb, options);

    /// <summary>
    /// False once any provisioning row is already at Champagne level. Otherwise it takes the stops
    /// of provisioning rows on other legs, using 0 when a leg's Stop is null. It is true when there
    /// are none, or when a row sits on this leg and this leg's stop comes before all of the others.
    /// Example: rows on this leg (stop 1) and at stop 3 give goingTo [3]; 1 &lt; 2 rows and 1 &lt;
    /// 3, so true. A null leg.Stop gives false.
    /// </summary>
    static bool ChampagnePaysAt(TripLeg leg, Trip trip, IReadOnlyList<LegService> rows)
    {
        List<LegService> catering = [.. rows.Where(s => s.Kind == LegServiceKind.Catering)];
        if (catering.Any(s => s.Catering is CateringLevel.Full)) return false;
        List<int> goingTo = [.. catering.Where(s => s.LegId != leg.Id).Select(s => trip.Legs.Where(l => l.Id == s.LegId).Select(l => l.Stop ?? 0).FirstOrDefault())];
        return goingTo.Count == 0 || (goingTo.Count < catering.Count && leg.Stop < goingTo.Min());
    }

    decimal ListPrice(CabinRequest r, TripLeg leg, Trip trip, Aircraft? aircraft, Place? from, Place? to,
        IReadOnlyList<CabinRequest> requests, IReadOnlyList<LegService> rows) => r switch
        {
            CabinRequest.LightCatering or CabinRequest.HotMeal or CabinRequest.FullCatering => CateringList(LevelOf(r), false, trip, from),
            CabinRequest.Champagne => requests.Any(IsCatering) ? ChampagnePaysAt(leg, trip, rows) ? options.Services.Catering.ChampagnePerTripUsd : 0m
                : CateringList(CateringLevel.Light, ChampagnePaysAt(leg, trip, rows), trip, from),
            CabinRequest.GroundTransport or CabinRequest.CarToClinic => CarList(trip, to),
            CabinRequest.CustomsAtFbo => CustomsList(aircraft),
            _ => 0m,
        };

    /// <summary>Books every bookable request of the trip in hand on each of its first legs to fly.</summary>
    public async Task<IReadOnlyList<string>> BookAllRequestsAsync(CancellationToken ct = default)
    {
        if (!options.Enabled) return Off;
        using IDisposable _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        // Tracked and with Legs loaded, because Set and FirstLegsToFly read the legs and the
        // changes are saved below. The first in-hand trip with no captain is the one booked.
        Trip? trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct);
        if (trip is null || !CabinRequests.IsScored(trip)) return ["There's no trip in hand to book for."];

        Booking booking = await LoadAsync(trip, db, ct);
        foreach (TripLeg leg in FirstLegsToFly(trip).ToList())
            foreach (CabinRequest r in CabinRequests.Of(trip).Where(IsBookable))
                Set(db, booking, leg, r, true);
        // Repricing comes after every Set, so prices that depend on other rows, such as champagne,
        // see the whole booking.
        await RebuildAsync(booking, db, ct);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Booked what {Client} asked for on {Route}", trip.ClientName, Itinerary.Route(trip, " → "));
        // An empty list means success; messages come back only when nothing was booked.
        return [];
    }

    /// <summary>The same booking as <see cref="BookAllRequestsAsync"/>, on a context the caller owns and saves.</summary>
    internal async Task BookAllForAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // This path takes no _game scope and saves nothing; the caller must save the context.
        if (!options.Enabled || !CabinRequests.IsScored(trip)) return;
        Booking booking = await LoadAsync(trip, db, ct);
        foreach (TripLeg leg in FirstLegsToFly(trip).ToList())
            foreach (CabinRequest r in CabinRequests.Of(trip).Where(IsBookable))
                Set(db, booking, leg, r, true);
        await RebuildAsync(booking, db, ct);
    }
}
