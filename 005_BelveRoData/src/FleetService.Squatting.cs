/*
 * Decides whether an aircraft's open flight session still holds its rental by checking, in order,
 * quiet time, total open time against a type-based limit, and lack of movement. It also looks up
 * airports by normalized code in batches.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<bool> IsSquattedAsync(Aircraft a, SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Only the first open session is checked; with none, the rental is free.
        var open = await db.FlightSessions.AsNoTracking()
            .Where(s => s.AircraftId == a.Id && s.Status == FlightSessionStatus.Open)
            .Select(s => new { s.Id, s.OpenedUtc, s.LastReportUtc, s.Latitude, s.Longitude })
            .FirstOrDefaultAsync(ct);
        if (open is null)
            return false;
        // Sessions that stopped reporting long ago count as holding the rental.
        if ((now - (open.LastReportUtc ?? open.OpenedUtc)).TotalHours >= _options.RentalAbandonedFlightHours)
            return true;
        // A session business logic never closed (disconnect, lost socket) times out by
        // type endurance — the longest any flight plan of this type can run, plus a
        // margin — rather than holding the rental forever.
        var maxHours = Endurance(a.Type) is { } hours
            ? hours + _options.RentalAbandonedFlightHours
            : _options.RentalOpenFlightMaxHours;
        // Example: an endurance of 6 hours and a 2-hour margin give 8, so a session opened 8 hours
        // ago is held. A type with no endurance uses the fixed maximum.
        if ((now - open.OpenedUtc).TotalHours >= maxHours)
            return true;
        var since = now.AddHours(-_options.RentalAbandonedFlightHours);
        // The newest track point at least one abandon window old is compared with the session's
        // current position. Being within the still distance means the aircraft has not moved.
        var recent = await db.FlightTrackPoints.AsNoTracking()
            .Where(p => p.SessionId == open.Id && p.ReceivedUtc <= since)
            .OrderByDescending(p => p.ReceivedUtc).Select(p => new { p.Latitude, p.Longitude })
            .FirstOrDefaultAsync(ct);
        // With no older point or no current position, the aircraft counts as moving.
        if (recent is null || open.Latitude is not { } lat || open.Longitude is not { } lon)
            return false;
        return GeoMath.DistanceNm(recent.Latitude, recent.Longitude, lat, lon) <= _options.RentalStillNm;
    }

    public async Task<Dictionary<string, Airport>> KnownAirportsAsync(
        IEnumerable<string?> icaos, CancellationToken ct)
    {
        // " egll" and "EGLL" become one key.
        var list = icaos.Where(c => c is not null).Select(c => c!.Trim().ToUpperInvariant())
            .Distinct().ToList();
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        var found = new Dictionary<string, Airport>();
        // Translated queries only — the ids are normalized before the query, so no
        // normalization is needed inside the expression.
        foreach (var batch in list.Chunk(400))
        {
            var rows = await world.Airports.Where(a => batch.Contains(a.Icao))
                .ToListAsync(ct);
            foreach (var a in rows)
                found[a.Icao] = a;
        }
        return found;
    }
}
