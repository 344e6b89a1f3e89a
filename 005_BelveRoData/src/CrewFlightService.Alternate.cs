/*
 * Picks an alternate airport near a destination for an aircraft type. One database query gathers
 * airports in a coarse latitude/longitude box that have a hard-surface runway long enough.
 * Great-circle distance then keeps those within 200 and ranks the closest six. The first of these
 * not below minimums on current weather wins, and the closest is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<(string To, double Distance)> DestinationAsync(AircraftType type, string destination, CancellationToken ct)
    {
        await using var db = await worldFactory.CreateDbContextAsync(ct);
        var to = await db.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == destination, ct);
        if (to is null) return (null, 0);
        // LandingFt is preferred, then JetCardMinRunwayFt. If both are null, need is 0, so any
        // length qualifies.
        double need = type.LandingFt ?? type.JetCardMinRunwayFt ?? 0;
        var hard = charters.HardSurfaceCodes;

        // The projection holds only airport fields, so Distinct collapses an airport with several
        // qualifying runways into one row.
        var near = await (
            from r in db.Runways.AsNoTracking()
            join a in db.Airports.AsNoTracking() on r.AirportIcao equals a.Icao
            where r.AirportIcao != destination
                && r.LengthFt >= need
                && hard.Contains(r.Surface)
                && a.Latitude > to.Latitude - 2.5 && a.Latitude < to.Latitude + 2.5
                && a.Longitude > to.Longitude - 5 && a.Longitude < to.Longitude + 5
            select new { Icao = a.Icao, Latitude = a.Latitude, Longitude = a.Longitude }
        ).Distinct().ToListAsync(ct);

        var ranked = near
            .Select(a => (a.Icao, Distance: GeoMath.DistanceNm(to.Latitude, to.Longitude, a.Latitude, a.Longitude)))
            .Where(a => a.Distance <= 200)
            .OrderBy(a => a.Distance).Take(6).ToList();
        // This gives the same result as an unknown destination.
        if (ranked.Count == 0) return (null, 0);

        if (metars is not null)
        {
            // Coordinates are looked up again in near because ranked kept only Icao and distance.
            var points = ranked
                .Select(x => near.First(n => n.Icao == x.Icao))
                .Select(a => new AirportPoint(a.Icao, a.Latitude, a.Longitude))
                .ToList();
            var read = await metars.MetarsAtAsync(points, ct);
            foreach (var x in ranked)
                if (!CrewLegRules.BelowMinimums(read.GetValueOrDefault(x.Icao), Ai))
                    return (x.Icao, Math.Round(x.Distance));
        }
        // This is reached when there is no weather source or every candidate is below minimums.
        return (ranked[0].Icao, Math.Round(ranked[0].Distance));
    }
}
