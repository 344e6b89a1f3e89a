/*
 * Resolves latitude and longitude for a batch of airport codes. Codes not yet in the instance's
 * `_places` cache are fetched together in a single query, and each requested code is recorded
 * either with its position or with null. Later calls answer from the cache alone.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    // Resolve positions for a batch of ICAOs against the world database in one round-trip.
    // Results are cached inside the service instance; misses are also cached so
    // a single bad ICAO in a payload of 50 doesn't issue 50 individual queries.
    //
    // New DbContext per call rather than holding one for the life of the host.
    // A long-lived context for a reference lookup would grow its change tracker
    // unboundedly as new ICAOs get materialised this session.
    public async Task<IReadOnlyDictionary<string, (double Lat, double Lon)>> GetPositionsAsync(
        IEnumerable<string> icaos, CancellationToken ct)
    {
        // Empty codes are dropped, and duplicates collapse under Distinct's default case-sensitive
        // string comparison.
        var distinct = icaos.Where(i => i.Length > 0).Distinct().ToList();
        var missing  = distinct.Where(i => !_places.ContainsKey(i)).ToList();

        // If every code is already cached, as a hit or a miss, no context is created.
        if (missing.Count > 0)
        {
            await using var db = await _world.CreateDbContextAsync(ct);
            var read = await db.Airports
                .AsNoTracking()
                .Where(a => missing.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                .ToListAsync(ct);

            foreach (var row in read)
                _places[row.Icao] = (row.Latitude, row.Longitude);
            // If EGLL and XXXX are requested and only EGLL comes back, XXXX is stored as null.
            foreach (var icao in missing.Where(i => !_places.ContainsKey(i)))
                _places.TryAdd(icao, null);
        }

        // Null entries are filtered out, so codes with no known position are absent from the
        // result.
        return distinct
            .Where(w => _places.TryGetValue(w, out var p) && p is not null)
            .ToDictionary(w => w, w => _places[w]!.Value);
    }
}
