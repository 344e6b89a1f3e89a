/*
 * Turns an operator's commitments into capacity holds, each with a start and end time, read from
 * three sources in the save store: trips under way, trips offered, reserved or scheduled on an
 * aircraft, and confirmed or in-flight subcharter legs. Every read switches off the Company query
 * filter and tracks nothing. The fleet overloads reduce a fleet to operator and aircraft ids and
 * then run the raw read. FleetNearAsync finds aircraft near a point in three steps: a latitude
 * window query on the world airports, a longitude and great-circle trim in memory, then a join of
 * aircraft, operators and types in the save store.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Reads the commitments that tie up an operator's committable capacity: trips still under way
/// (held from <c>TakenUtc</c> until their last landing), trips held for an operator aircraft, and
/// legs an operator flies for another card (<see cref="Subcharter"/> rows). One query per source
/// over just the committed rows.
/// </summary>
public static class OperatorHolds
{
    /// <summary>
    /// The capacity holds over the given fleet (its operators and aircraft).
    /// </summary>
    public static Task<List<CapacityHold>> ReadAsync(
        SaveDbContext db, DateTime now, IReadOnlyCollection<FleetAircraftAt> fleet, CancellationToken ct = default) =>
        ReadAsync(db, now, fleet, subcharters: null, ct);

    /// <summary>
    /// Operator ids are deduplicated here, but aircraft ids are not, so an aircraft listed twice is
    /// only repeated in the Contains list.
    /// </summary>
    public static Task<List<CapacityHold>> ReadAsync(
        SaveDbContext db, DateTime now, IReadOnlyCollection<FleetAircraftAt> fleet,
        SubcharterOptions? subcharters, CancellationToken ct = default) =>
        ReadAsync(db, now, fleet.Select(f => f.Operator.Id).Distinct().ToList(),
            fleet.Select(f => f.Aircraft.Id).ToList(), subcharters, ct);

    /// <summary>The raw read: hulls committed to charter trips, and legs flown for other cards.</summary>
    public static Task<List<CapacityHold>> ReadAsync(
        SaveDbContext db, DateTime now,
        IReadOnlyCollection<Guid> operatorIds, IReadOnlyCollection<Guid> aircraftIds,
        CancellationToken ct = default) =>
        ReadAsync(db, now, operatorIds, aircraftIds, subcharters: null, ct);

    /// <summary>
    /// Operator ids reach only the under-way trips query. With no aircraft ids, held trips and
    /// subcharter legs are never read.
    /// </summary>
    public static async Task<List<CapacityHold>> ReadAsync(
        SaveDbContext db, DateTime now,
        IReadOnlyCollection<Guid> operatorIds, IReadOnlyCollection<Guid> aircraftIds,
        SubcharterOptions? subcharters, CancellationToken ct = default)
    {
        var holds = new List<CapacityHold>();
        // Returns early with no query when both id lists are empty.
        if (operatorIds.Count == 0 && aircraftIds.Count == 0) return holds;

        // Trips under way. Projected to the columns needed for the last landing time.
        var trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.Status == TripStatus.Taken)
            .Where(t => (t.OperatorId != null && operatorIds.Contains(t.OperatorId.Value))
                     || (t.OperatorAircraftId != null && aircraftIds.Contains(t.OperatorAircraftId.Value)))
            .Select(t => new Trip
            {
                Id = t.Id, Status = t.Status, OperatorId = t.OperatorId,
                OperatorAircraftId = t.OperatorAircraftId, MinClass = t.MinClass,
                OriginIcao = t.OriginIcao, DestinationIcao = t.DestinationIcao,
                DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                DepartureWindowEndUtc = t.DepartureWindowEndUtc, DeadlineUtc = t.DeadlineUtc,
                DistanceNm = t.DistanceNm, EstimatedBlockHours = t.EstimatedBlockHours,
                ItineraryJson = t.ItineraryJson, TakenUtc = t.TakenUtc,
            })
            .ToListAsync(ct);
        foreach (var t in trips)
        {
            // The end of the hold comes from the projected trip, so the projection above must keep
            // every column this call reads.
            var lastLands = LiveFlights.LastLandsUtc(t);
            // A trip still marked Flying or Landed adds no hold once its last landing is at or
            // before now.
            if (lastLands <= now) continue; // already landed
            // A trip with no operator is held under Guid.Empty. A trip with no TakenUtc is held
            // from now.
            holds.Add(new CapacityHold(t.OperatorId ?? Guid.Empty, t.OperatorAircraftId, t.TakenUtc ?? now, lastLands, t.MinClass));
        }

        // Trips held for an operator aircraft, and legs an operator flies for another card's
        // charter. Without a plan, a leg holds the aircraft two hours past its last landing.
        if (aircraftIds.Count > 0)
        {
            var held = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.OperatorAircraftId != null && aircraftIds.Contains(t.OperatorAircraftId.Value)
                         && (t.Status == TripStatus.Open || t.Status == TripStatus.Accepted || t.Status == TripStatus.Booked))
                .Select(t => new { t.OperatorId, t.OperatorAircraftId, t.Status, t.DepartureWindowStartUtc, t.ExpiresUtc })
                .ToListAsync(ct);
            // A Scheduled trip is held from the start of its departure window, while Offered and
            // Reserved trips are held from now. The hold ends at ExpiresUtc if that is still in
            // the future. A null or past ExpiresUtc gives DateTime.MaxValue, an open-ended hold.
            holds.AddRange(held.Select(t => new CapacityHold(t.OperatorId ?? Guid.Empty, t.OperatorAircraftId,
                t.Status == TripStatus.Booked ? t.DepartureWindowStartUtc : now,
                t.ExpiresUtc is { } expires && expires > now ? expires : DateTime.MaxValue)));

            var runs = await db.Subcharters.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(s => s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Flying)
                .Where(s => aircraftIds.Contains(s.OperatorAircraftId))
                .Select(s => new { s.OperatorId, s.OperatorAircraftId, s.ConfirmedUtc, s.LastLandsUtc, s.PlanJson })
                .ToListAsync(ct);
            holds.AddRange(runs.Select(s =>
            {
                // When PlanJson yields a plan, the plan sets the end through HoldsUntilUtc and the
                // subcharter options, which may be null. Only a missing plan uses the two-hour
                // fallback.
                var plan = SubcharterService.PlanOf(s.PlanJson);
                return new CapacityHold(s.OperatorId, s.OperatorAircraftId, s.ConfirmedUtc,
                    plan is not null ? Subcharters.HoldsUntilUtc(plan, subcharters ?? new()) : s.LastLandsUtc.AddHours(2d));
            }));
        }

        return holds;
    }

    /// <summary>
    /// Aircraft of active operators parked at airports within a radius of a point.
    /// </summary>
    public static async Task<List<FleetAircraftAt>> FleetNearAsync(
        SaveDbContext save, WorldDbContext world,
        double latitude, double longitude, double searchNm, CancellationToken ct = default)
    {
        // A latitude minute is 1 nm: the lat window is exact; the lon window takes the widest
        // circle longitude extent (a whole circle near a pole).
        var dLat = searchNm / 60.0;
        // Uses the cosine at the edge of the window nearest the pole, where longitude degrees are
        // shortest. For example, latitude 50 with 120 nm gives dLat = 2 and cos(52°) ≈ 0.616, so
        // dLon ≈ 120 / 36.9 ≈ 3.25°. The clamp to 89.9 keeps the cosine above zero. Once it
        // reaches 0.01 or less, about 89.4°, the window covers every longitude.
        var cosLat = Math.Cos(Math.Clamp(Math.Abs(latitude) + dLat, 0, 89.9) * Math.PI / 180);
        var dLon = cosLat <= 0.01 ? 360.0 : searchNm / (60.0 * cosLat);
        // A window query in each store, then the join and the circle trim in memory.
        var parked = await save.Set<OperatorAircraft>().AsNoTracking()
            .Select(a => a.LocationIcao).Distinct().ToListAsync(ct);
        // Only airports with at least one parked aircraft are read, and only within the latitude
        // band. Longitude is left to the in-memory step so the antimeridian wrap can be handled
        // there.
        var airports = await world.Airports.AsNoTracking()
            .Where(a => parked.Contains(a.Icao)
                     && a.Latitude >= latitude - dLat && a.Latitude <= latitude + dLat)
            .Select(a => new { a.Icao, a.Latitude, a.Longitude })
            .ToListAsync(ct);
        // Folds the longitude gap into [-180, 180). For example, a point at 179 and an airport at
        // -179 give ((−358 + 540) % 360) − 180 = 2°. A dLon of 180 or more skips this test. The
        // distance check then trims the square window to the circle.
        var nearAirport = airports
            .Where(a => dLon >= 180 || Math.Abs(((a.Longitude - longitude + 540) % 360) - 180) <= dLon)
            .Where(a => GeoMath.DistanceNm(latitude, longitude, a.Latitude, a.Longitude) <= searchNm)
            .ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude), StringComparer.OrdinalIgnoreCase);
        if (nearAirport.Count == 0) return [];

        var icaos = nearAirport.Keys.ToList();
        // Aircraft at the near airports are matched by the store's own comparison of LocationIcao.
        // The later lookup in nearAirport ignores case.
        var candidates = await save.Set<OperatorAircraft>().AsNoTracking()
            .Where(a => icaos.Contains(a.LocationIcao))
            .ToListAsync(ct);
        if (candidates.Count == 0) return [];
        var ids = candidates.Select(a => a.OperatorId).Distinct().ToList();
        // Operators with a FoldedUtc are left out, so their aircraft are dropped in the loop
        // below.
        var operators = await save.Operators.AsNoTracking()
            .Where(o => ids.Contains(o.Id) && o.FoldedUtc == null)
            .ToListAsync(ct);
        var opById = operators.ToDictionary(o => o.Id);
        var typeNames = candidates.Select(a => a.TypeName).Distinct().ToList();
        // Aircraft types are keyed by JetCardName, which is matched against each aircraft's
        // TypeName.
        var types = await save.AircraftTypes.AsNoTracking()
            .Where(t => typeNames.Contains(t.JetCardName)).ToDictionaryAsync(t => t.JetCardName, ct);

        var result = new List<FleetAircraftAt>();
        // An aircraft is kept only if its operator is active, its type name is known and its
        // airport passed the circle trim. The result carries that airport's coordinates.
        foreach (var a in candidates)
        {
            if (!opById.TryGetValue(a.OperatorId, out var op)) continue;
            if (!types.TryGetValue(a.TypeName, out var type)) continue;
            if (!nearAirport.TryGetValue(a.LocationIcao, out var pos)) continue;
            result.Add(new FleetAircraftAt(op, a, type, pos.Latitude, pos.Longitude));
        }
        return result;
    }
}
