/*
 * LiveLegAsync passes the airborne flight's position, the destination's stored coordinates and the
 * block time into one LateForecast.LiveEta call, and returns that call's estimate and confidence
 * as a LiveLeg.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <inheritdoc />
    public async Task<LiveLeg> LiveLegAsync(Trip trip, TripLeg leg, TimeSpan block, CancellationToken ct)
    {
        // The trip's company's airborne flight is the match; a null LiveFlights or no match leaves
        // flight null.
        var flight = LiveFlights?.InTheAir().Where(f => f.CompanyId == trip.CompanyId).Select(f => f.Flight)
            .FirstOrDefault(f => f is not null);

        // Stays null when no flight matched or the destination ICAO has no airport row.
        double? remaining = null;
        if (flight is not null)
        {
            // Opened only for a matched flight and disposed when this block ends.
            await using WorldDbContext db = await _world.CreateDbContextAsync(ct);
            var dest = await db.Airports.AsNoTracking().Where(a => a.Icao == leg.ToIcao)
                .Select(a => new { a.Latitude, a.Longitude }).FirstOrDefaultAsync(ct);
            if (dest is not null) remaining = GeoMath.DistanceNm(flight.Lat, flight.Lon, dest.Latitude, dest.Longitude);
        }

        var eta = LateForecast.LiveEta(leg, block, remaining, flight?.GroundSpeedKt, Now, LateOptions);
        return new LiveLeg(leg.Id, eta.Item1, eta.Item2);
    }
}
