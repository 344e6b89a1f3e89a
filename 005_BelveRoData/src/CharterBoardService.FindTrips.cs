/*
 * Returns ids of trips whose origin and destination match the requested places, earliest departure
 * first and capped at MostFound. Each place string is resolved by Places against the airports in
 * geo and the shared Regions() result. An empty string skips that side's filter. The origin filter
 * is added to the database query, while the destination check needs the itinerary, so it runs on a
 * slim projection loaded into memory.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService
{
    private async Task<List<Guid>> FindTripIdsAsync(
        string from, string to, WorldGeo geo, IQueryable<Trip> query, CancellationToken ct)
    {
        // Computed once and passed to both Places calls.
        var regions = Regions();

        HashSet<string>? fromSet, fromRegionSet, from500Set;
        // An empty origin leaves all three sets null, which the check before the origin filter
        // relies on.
        if (from.Length > 0)
        {
            (fromSet, fromRegionSet, from500Set) = Places(from, geo.Airports.Values, regions);
        }
        else
        {
            fromSet = fromRegionSet = from500Set = null;
        }

        // Only the first set of the destination tuple is used.
        var toSet = to.Length > 0
            ? Places(to, geo.Airports.Values, regions).Airports
            : null;

        if (fromSet is not null)
        {
            // Origin filter:
            //   Count <= 2000 → exact origin-airport list.
            //   Count > 2000  → the list derived from the 500 nm ring.
            var origins = fromSet.Count <= 2000

                ? fromSet.ToList()
                : from500Set!.ToList();

            // Lets a trip whose region matches pass even when its origin airport is not listed.
            var regionIds = fromRegionSet!.ToList();

            query = query.Where(t =>
                origins.Contains(t.OriginIcao) ||
                (t.RegionId != null && regionIds.Contains(t.RegionId)));
        }

        // No destination filter → rank in SQL, project just the ids.
        if (toSet is null)
        {
            // Ordering before Take makes the cap keep the earliest departures.
            return await query
                .OrderBy(t => t.DepartureWindowStartUtc)
                .Take(MostFound)
                .Select(t => t.Id)
                .ToListAsync(ct);
        }

        // Destination filter → the itinerary scan happens in-memory, so project the slim
        // (id, route) tuple instead of materialising the full Trip.
        var covers = await query
            .Select(t => new
            {
                t.Id,
                t.OriginIcao,
                t.DestinationIcao,
                t.ItineraryJson,
                t.RegionId,
                t.DepartureWindowStartUtc,
            })
            .ToListAsync(ct);

        // Itinerary runs only when both route ends are known. Ordering and the cap apply only
        // after every row is loaded.
        return covers
            .Where(r =>
                // Destination icao first.
                toSet.Contains(r.DestinationIcao) ||

                // Destination might just be a region.
                (r.RegionId is not null && toSet.Contains(r.RegionId))

                ||

                (r.OriginIcao is not null &&
                 r.DestinationIcao is not null &&
                 Itinerary.Of(new Trip { OriginIcao = r.OriginIcao, DestinationIcao = r.DestinationIcao, ItineraryJson = r.ItineraryJson })
                     .Any(l => toSet.Contains(l.ToIcao))))
            .OrderBy(r => r.DepartureWindowStartUtc)
            .Take(MostFound)
            .Select(r => r.Id)
            .ToList();
    }
}
