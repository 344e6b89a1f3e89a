/*
 * Answers airport queries and rebuilds the airport tables, opening a fresh context from the
 * factory on every call so no tracked state is shared between methods. Lookups run without change
 * tracking and key their results by ident. ResolveAsync tries the caller's expected airports first
 * and falls back to FindNearestAsync. GetInfoAsync and ReplaceAllAsync apply pending migrations
 * before touching tables. ReplaceAllAsync deletes child rows before airports and inserts in
 * batches inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Queries and maintains the airport database: nearest-airport lookup, ident
/// resolution for position pushes, and the OurAirports refresh.
/// </summary>
public sealed class AirportStore : IAirportStore
{
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly ILogger<AirportStore> _logger;

    /// <summary>
    /// Number of airports added per SaveChangesAsync in ReplaceAllAsync; the tracker is cleared
    /// after each batch, so it holds at most this many airports plus their related rows.
    /// </summary>
    private const int BatchSize = 1000;

    public AirportStore(IDbContextFactory<WorldDbContext> worldFactory, ILogger<AirportStore> logger)
    {
        _worldFactory = worldFactory;
        _logger = logger;
    }

    /// <summary>
    /// The airport database's counts, after applying pending migrations; the last
    /// import time is null when no airports are stored.
    /// </summary>
    public async Task<AirportDatabaseInfo?> GetInfoAsync(CancellationToken ct = default)
    {
        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        // Migrating first means a database whose tables were never created reports zero counts
        // instead of failing on a missing table.
        await db.Database.MigrateAsync(ct);
        var airports = await db.Airports.CountAsync(ct);
        var runways = await db.Runways.CountAsync(ct);
        // The count check keeps the max query from running on an empty table, where there is no
        // value to return; the tower count is a fourth query.
        return new AirportDatabaseInfo(
            airports,
            runways,
            airports == 0 ? null : (DateTime?)await db.Airports.MaxAsync(a => a.ImportedUtc, ct),
            await db.Airports.CountAsync(a => a.HasTower, ct));
    }

    /// <summary>Exact lookup by ICAO/FAA identifier, loading runways.</summary>
    public async Task<Airport?> FindAsync(string icao, CancellationToken ct = default)
    {
        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        // The ident is matched exactly as passed, with no upper-casing, unlike ResolveAsync;
        // SingleOrDefaultAsync throws if two rows share it.
        return await db.Airports.AsNoTracking().Include(a => a.Runways)
            .SingleOrDefaultAsync(a => a.Icao == icao, ct);
    }

    /// <summary>
    /// Batch ident lookup as airport cores without runways or frequencies — for
    /// tower-name resolution.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, Airport>> FindManyAsync(
        IEnumerable<string> icaos, CancellationToken ct = default)
    {
        // Empty input returns an empty dictionary without opening a context; idents with no stored
        // airport are simply absent from the result.
        var wanted = icaos.Distinct().ToList();
        if (wanted.Count == 0)
        {
            return new Dictionary<string, Airport>();
        }
        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        return await db.Airports.AsNoTracking()
            .Where(a => wanted.Contains(a.Icao))
            .ToDictionaryAsync(a => a.Icao, ct);
    }

    /// <summary>Batch ident lookup with runways — for flight-checker parking matching.</summary>
    public async Task<IReadOnlyDictionary<string, Airport>> FindManyWithRunwaysAsync(
        IEnumerable<string> icaos, CancellationToken ct = default)
    {
        // Same empty and duplicate handling as FindManyAsync; Include also loads each airport's
        // runways.
        var wanted = icaos.Distinct().ToList();
        if (wanted.Count == 0)
        {
            return new Dictionary<string, Airport>();
        }
        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        return await db.Airports.AsNoTracking().Include(a => a.Runways)
            .Where(a => wanted.Contains(a.Icao))
            .ToDictionaryAsync(a => a.Icao, ct);
    }

    /// <summary>
    /// The nearest database airport with runways within <paramref name="maxDistanceNm"/>,
    /// via a degree-box pre-filter and exact great-circle distance.
    /// </summary>
    public async Task<(Airport Airport, double DistanceNm)?> FindNearestAsync(
        double lat, double lon, double maxDistanceNm = 3.0, CancellationToken ct = default)
    {
        // One degree of latitude is 60 nm, and longitude degrees shrink by cos(lat), clamped at
        // 0.1 so the box stays finite near the poles. Example: 3 nm at 60° gives dLat 0.05 and
        // dLon 0.05 / 0.5 = 0.1.
        double dLat = maxDistanceNm / 60.0;
        double dLon = dLat / Math.Max(0.1, Math.Cos(lat * Math.PI / 180.0));

        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        // The degree box is a coarse filter run in SQL, and airports with no runways are excluded.
        var candidates = await db.Airports.AsNoTracking()
            .Where(a => a.Latitude >= lat - dLat && a.Latitude <= lat + dLat
                     && a.Longitude >= lon - dLon && a.Longitude <= lon + dLon
                     && a.Runways.Any())
            .ToListAsync(ct);

        // Exact great-circle distance drops box corners beyond the radius; casting to a nullable
        // tuple makes FirstOrDefault return null, not a default tuple, when nothing qualifies.
        return candidates
            .Select(a => (Airport: a, DistanceNm: GeoMath.DistanceNm(lat, lon, a.Latitude, a.Longitude)))
            .Where(x => x.DistanceNm <= maxDistanceNm)
            .OrderBy(x => x.DistanceNm)
            .Cast<(Airport, double)?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Resolve a pushed position to an airport ident: first try the expected
    /// airports (within <paramref name="expectedRadiusNm"/>), else the nearest
    /// database airport within 3 nm, else null.
    /// </summary>
    public async Task<string?> ResolveAsync(double lat, double lon,
        IEnumerable<string> expected, double expectedRadiusNm, CancellationToken ct = default)
    {
        // OfType drops null entries, empty strings are skipped, and the remaining idents are
        // upper-cased before matching.
        var wanted = expected.OfType<string>().Where(x => x.Length > 0).Select(x => x.ToUpperInvariant()).Distinct().ToList();
        if (wanted.Count > 0)
        {
            await using var db = await _worldFactory.CreateDbContextAsync(ct);
            var air = await db.Airports.AsNoTracking()
                .Where(a => wanted.Contains(a.Icao)).ToListAsync(ct);
            string? hit = null;
            var best = double.MaxValue;
            // Keeps the closest expected airport within expectedRadiusNm; on an exact tie the
            // strict comparison keeps the earlier one. Runways are not required here, unlike the
            // fallback.
            foreach (var a in air)
            {
                var d = GeoMath.DistanceNm(lat, lon, a.Latitude, a.Longitude);
                if (d <= expectedRadiusNm && d < best)
                {
                    best = d;
                    hit = a.Icao;
                }
            }
            if (hit is not null)
            {
                return hit;
            }
        }
        // Reached when nothing was expected or no expected airport was in range; the fallback uses
        // a fixed 3 nm radius and may itself return null.
        return (await FindNearestAsync(lat, lon, 3.0, ct))?.Airport.Icao;
    }

    /// <summary>
    /// Rebuild the airport table from an OurAirports parse result, atomically: the
    /// old data is deleted and the new rows inserted in one transaction.
    /// </summary>
    public async Task<int> ReplaceAllAsync(IReadOnlyCollection<Airport> airports, CancellationToken ct = default)
    {
        if (airports.Count == 0)
        {
            // Never wipe a good database on a bad download.
            throw new InvalidOperationException("The import returned no airports; the existing airport database was kept.");
        }

        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        await db.Database.MigrateAsync(ct);

        // AddRange still marks the new rows as Added; this only skips scanning the tracker on each
        // save.
        db.ChangeTracker.AutoDetectChangesEnabled = false;
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Runways and frequencies are removed before airports so no child row ever points at a
        // deleted airport; all deletes run inside the transaction, so a failure before commit
        // leaves the old tables in place.
        await db.Runways.ExecuteDeleteAsync(ct);
        await db.AirportFrequencies.ExecuteDeleteAsync(ct);
        await db.Airports.ExecuteDeleteAsync(ct);

        // Idents are compared case-insensitively and the first occurrence wins, so two entries
        // differing only in letter case collapse to one.
        var unique = airports.DistinctBy(a => a.Icao, StringComparer.OrdinalIgnoreCase).ToList();
        if (unique.Count != airports.Count)
        {
            _logger.LogWarning("Skipped {Count} airports with duplicate idents", airports.Count - unique.Count);
        }

        foreach (var batch in unique.Chunk(BatchSize))
        {
            db.Airports.AddRange(batch);
            await db.SaveChangesAsync(ct);
            db.ChangeTracker.Clear();
        }

        await tx.CommitAsync(ct);
        _logger.LogInformation(
            "Airport table rebuilt: {Airports} airports, {Runways} runways, {Frequencies} frequencies",
            unique.Count, unique.Sum(a => a.Runways.Count), unique.Sum(a => a.Frequencies.Count));
        return unique.Count;
    }
}
