/*
 * Scores passengers' cabin wishes on a trip by turning its flown legs into per-leg facts and
 * handing them to CabinRequests. ScoreAsync and WishAsync both get those facts from
 * FlownFactsAsync, which joins completed legs with their planned stop, booked leg services and
 * airport places. ScoreAsync also writes the scored results onto the trip and returns their
 * effects. OperatedAsync instead scores subcharter requests against each offered operator cabin
 * over the planned itinerary, with no booked services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The cabin comes out of the flying: a skipped leg until the item is done, a tail
/// flown with its inventory in the rack, a diversion that loses the catering, a
/// missed crew that forces the stop the timetable would have carried.
/// </summary>
public sealed partial class CabinService : ICabinService
{
    static readonly IReadOnlyList<string> Off = new[] { "This isn't open yet." };

    /// <summary>
    /// The trip must have a CompanyId, because reading Value on a null nullable throws.
    /// </summary>
    static void Line(SaveDbContext db, Trip trip, FlightLog log, LedgerCategory category,
        decimal amount, string text, DateTime when)
    {
        // A zero charge adds no entry, so callers can pass computed amounts without checking them
        // first.
        if (amount == 0) return;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = trip.CompanyId!.Value, OccurredUtc = when, Category = category,
            Amount = amount, Description = text, TripId = trip.Id, FlightLogId = log.Id,
        });
    }

    // -------------------------------------------------------------------- yours

    internal async Task<RequestEffects?> ScoreAsync(SaveDbContext db, Trip trip,
        TripOutcome outcome, CancellationToken ct)
    {
        if (!options.Enabled || !CabinRequests.IsScored(trip)) return null;
        // Only these four outcomes are scored, and any other outcome returns null before the
        // database is queried.
        if (outcome is not (TripOutcome.Delivered or TripOutcome.Diverted or
                            TripOutcome.Goodwill or TripOutcome.AdminError)) return null;
        // A charter is the charterer's trip. The cabin isn't theirs to plan.
        if (trip.SubcharterId is not null) return null;
        if (CabinRequests.Of(trip) is not { Count: > 0 } requests) return null;
        var legs = await FlownFactsAsync(db, trip, ct);
        // With no flown facts the method returns null and leaves RequestResultsJson on the trip
        // unchanged.
        if (legs.Count == 0) return null;

        var scored = CabinRequests.Score(requests, legs, options);
        // The results are only set on the trip entity, and nothing is saved to the database here.
        trip.RequestResultsJson = CabinRequests.ToJson(scored);

        return CabinRequests.Effects(scored, options);
    }

    /// <summary>
    /// Where the in-flight service stood, as of a guest's wish: what has been
    /// delivered, what the tail aboard is carrying, whether a meal is fixed. Null
    /// when there is no service yet to muck up.
    /// </summary>
    internal async Task<RequestResult?> WishAsync(SaveDbContext db, Trip trip,
        CabinRequest wish, CancellationToken ct)
    {
        if (!options.Enabled || !CabinRequests.IsScored(trip)) return null;
        var legs = await FlownFactsAsync(db, trip, ct);
        // The single wish is scored as a one-item list, and only its result is kept.
        return legs.Count == 0 ? null : CabinRequests.Score([wish], legs, options)[0].Result;
    }

    async Task<List<LegFacts>> FlownFactsAsync(SaveDbContext db, Trip trip,
        CancellationToken ct)
    {
        // Each group holds the completed, occupied legs for one planned stop, in ascending stop
        // order.
        var flown = trip.Legs
            .Where(l => l.IsOccupied && l.Stop is not null && l.Status == LegStatus.Flown)
            .GroupBy(l => l.Stop!.Value)
            .OrderBy(g => g.Key)
            .ToList();

        // Stops are 1-based, so stop 3 reads plans[2], and every flown stop must fall within the
        // itinerary.
        var plans = Itinerary.Of(trip);

        if (flown.Count == 0) return [];

        // The trip's services are loaded once and split per stop below, which avoids one query per
        // stop.
        var services = await db.LegServices.AsNoTracking()
            .Where(s => s.TripId == trip.Id).ToListAsync(ct);
        var places = await PlacesAsync(db,
            flown.Select(g => plans[g.Key - 1]).SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);

        return flown.SelectMany(g =>
        {
            var plan = plans[g.Key - 1];
            var legIds = g.Select(l => l.Id).ToHashSet();
            var mine = services.Where(s => legIds.Contains(s.LegId)).ToList();
            // A stop counts as diverted only when none of its legs reached the planned
            // destination. For two legs where one arrived at ToIcao, this is false.
            var diverted = g.All(l => l.ArrivalIcao != plan.ToIcao);
            // Each leg yields one fact in Sequence order, and legs whose cabin JSON gives no
            // TailCabin are dropped.
            return g.OrderBy(l => l.Sequence)
                    .Select(l => CabinRequests.TailFromJson(l.TailCabinJson))
                    .OfType<TailCabin>()
                    .Select(tail => Facts(plan, tail, places, mine, diverted));
        }).ToList();
    }

    // ------------------------------------------------------------ the operators

    internal async Task<IReadOnlyList<(IReadOnlyList<ScoredRequest> Scored, RequestEffects? Effects)>>
        OperatedAsync(SaveDbContext db, Trip trip,
                      IReadOnlyList<(AircraftType Type, string Tail, StyleCabin Cabin)> cabins,
                      CancellationToken ct)
    {
        // The list holds one empty entry per cabin, so an early return still lines up by index
        // with the cabins passed in.
        var none = cabins.Select(_ => ((IReadOnlyList<ScoredRequest>)Array.Empty<ScoredRequest>(), (RequestEffects?)null)).ToList();
        if (!options.Enabled || cabins.Count == 0 || !CabinRequests.IsScored(trip)) return none;
        if (Subcharters.Requests(trip) is not { Count: > 0 } requests) return none;
        var legs = Itinerary.Of(trip);

        var places = await PlacesAsync(db, legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);

        return [.. cabins.Select(c =>
        {
            var tail = Subcharters.Cabin(c.Type, c.Tail, c.Cabin, options);
            // Operator cabins are scored over every planned leg with no booked services and no
            // diversion, and Aboard then adjusts each fact for that cabin.
            var facts = legs.Select(l => Subcharters.Aboard(Facts(l, tail, places, Array.Empty<LegService>(), false), tail, c.Cabin)).ToList();
            var scored = CabinRequests.Score(requests, facts, options);
            return (scored, CabinRequests.Effects(scored, options));
        })];
    }

    // ------------------------------------------------------------------ shared

    sealed record Parties(int? Scheduled, int? Bid);

    sealed record Place(string Icao, double Latitude, double Longitude, string? Country,
        AirportTier? Tier, IReadOnlyList<Fbo> Fbos)
    {
        /// <summary>
        /// A place with no tier offers no customs FBOs.
        /// </summary>
        public IEnumerable<Fbo> Customs(CabinOptions o) =>
            Tier is { } t ? Fbos.Where(f => CabinRules.OffersCustoms(f, t, o)) : [];
    }
}
