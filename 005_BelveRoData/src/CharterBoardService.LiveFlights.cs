/*
 * Builds the live board list: it loads taken trips whose departure window has opened, relabels or
 * names their clients, places each aircraft along its current leg, then appends crew and
 * subcharter flights. All queries share one context made per call and read without tracking, so
 * name changes on the loaded trips are never saved. A trip is dropped when no current leg is found
 * at the given time or either leg airport is missing from the geography data.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The charter board, read fresh: which flights are airborne right now and where
/// each one is along its leg.
///
/// Live charter legs are computed from the itinerary against the clock, the way
/// the tracker does it, never persisted.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task<IReadOnlyList<AirborneFlight>> LiveFlightsAsync(DateTime now, CancellationToken ct = default)
    {
        WorldGeo geo = await GeoAsync(ct);

        await using SaveDbContext save = await _saveFactory.CreateDbContextAsync(ct);

        // Only the listed columns are projected into fresh Trip objects; any other field stays at
        // its default for code that reads these trips.
        List<Trip> airborne = await save.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Taken && t.DepartureWindowStartUtc <= now)
            .Select(t => new Trip
            {
                Id = t.Id, OriginIcao = t.OriginIcao, DestinationIcao = t.DestinationIcao,
                ItineraryJson = t.ItineraryJson, DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                DepartureWindowEndUtc = t.DepartureWindowEndUtc, DeadlineUtc = t.DeadlineUtc,
                DistanceNm = t.DistanceNm, EstimatedBlockHours = t.EstimatedBlockHours,
                Price = t.Price, StandbyAmount = t.StandbyAmount, TakenByOperatorName = t.TakenByOperatorName,
                Pax = t.Pax, ClientId = t.ClientId, ClientGroup = t.ClientGroup, Type = t.Type,
                DatedBy = t.DatedBy, ReturnOfTripId = t.ReturnOfTripId, WeatherCause = t.WeatherCause,
                TenderKind = t.TenderKind, EventName = t.EventName, LiftForCompanyId = t.LiftForCompanyId,
                ClientName = t.ClientName
            })
            .ToListAsync(ct);

        // Trips lifted for a company whose rankings are shown carry the company's
        // crew in place of the client's name.
        var liftIds = airborne.Where(t => t.LiftForCompanyId is not null).Select(t => t.LiftForCompanyId!.Value).Distinct().ToList();
        if (liftIds.Count > 0)
        {
            // Company ids are kept only where rankings are not hidden, with the named Company
            // query filter ignored; trips lifted for hidden-ranking companies keep their stored
            // client name.
            var named = (await save.Companies.AsNoTracking().IgnoreQueryFilters(["Company"]).Where(c => liftIds.Contains(c.Id) && !c.RankingsHidden).Select(c => c.Id).ToListAsync(ct)).ToHashSet();
            foreach (Trip t in airborne.Where(t => t.LiftForCompanyId is not null && named.Contains(t.LiftForCompanyId!.Value)))
            { t.ClientName = "A company's crew"; }
        }

        // Names of the clients on airborne medical trips, read in one query.
        var medicalIds = airborne.Where(t => t.Type == TripType.Medical && t.ClientId is not null && t.ClientGroup >= 0).Select(t => t.ClientId!.Value).Distinct().ToList();
        // An empty id list skips the query and yields an empty map, so no client name is passed
        // for any trip.
        Dictionary<Guid, string> mine = medicalIds.Count == 0 ? [] : await save.Clients.AsNoTracking()
            .Where(c => medicalIds.Contains(c.Id))
            .ToDictionaryAsync(
                c => c.Id, c => c.Name, ct);

        var rows = new List<AirborneFlight>();
        foreach (Trip trip in airborne)
        {
            LiveFlight? at = LiveFlights.Airborne(trip, now);
            if (at is null) { continue; }
            if (!geo.Airports.TryGetValue(at.Leg.FromIcao, out Airport? from)
                || !geo.Airports.TryGetValue(at.Leg.ToIcao, out Airport? to)) { continue; }

            // The aircraft is placed by travelling from the origin along its starting course for
            // the leg distance times progress, e.g. a 400 nm leg at progress 0.25 plots 100 nm
            // out; the shown course is then taken from that point to the destination.
            double course = GeoMath.CourseDeg(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            (double plotLat, double plotLon) = GeoMath.Offset(from.Latitude, from.Longitude, course,
                GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude) * at.Progress);
            double plotCourse = GeoMath.CourseDeg(plotLat, plotLon, to.Latitude, to.Longitude);

            // A trip with no client id, or whose id is not in the map, passes a null client name.
            rows.Add(new AirborneFlight(trip.Id, trip.TakenByOperatorName ?? "another operator",
                at.Leg.FromIcao, at.Leg.ToIcao, plotLat, plotLon, plotCourse,
                trip.Pax, at.LandsUtc, false, null, FlightStories.Of(trip, at.Leg, icao => CityOf(geo, icao) ?? icao, trip.ClientId is null ? null : mine.GetValueOrDefault(trip.ClientId.Value))));
        }

        // Crew rows, then subcharter rows, follow the charter rows and use the same context.
        rows.AddRange(await GetAirborneAsync(save, ct));
        rows.AddRange(await SubcharterFlightsAsync(save, geo, now, ct));
        return rows;
    }
}
