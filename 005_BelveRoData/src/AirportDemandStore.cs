/*
 * Stores airport demand weights and market-fetch records, opening a short-lived WorldDbContext
 * from the factory for every call so that no context is shared between callers. Weight reads go
 * through an in-memory list that MeasuredAsync fills on first use and ReplaceSourceAsync clears
 * after it commits, while AllAsync always queries the database. The replace path deletes one
 * source's rows and inserts the new ones inside a single transaction, skipping any ICAO that is
 * already taken. Fetch records are read and upserted one source at a time.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Where AIRPORT_DEMAND_WEIGHT rows live: in the shared WorldDbContext's own database. The catalogue is rewritten
/// only by <see cref="ReplaceSourceAsync"/>, so <see cref="MeasuredAsync"/> caches it until then.
/// </summary>
public sealed class AirportDemandStore
{
    private readonly IDbContextFactory<WorldDbContext> factory;
    /// <summary>
    /// Volatile so that a list published by one thread is seen whole by others; null means the next
    /// MeasuredAsync call reloads from the database.
    /// </summary>
    private volatile IReadOnlyList<AirportDemandWeight>? _rows;

    public AirportDemandStore(IDbContextFactory<WorldDbContext> worldFactory) => factory = worldFactory;

    /// <summary>Every persisted weight, cached until the next rewrite.</summary>
    public async Task<IReadOnlyList<AirportDemandWeight>> MeasuredAsync(CancellationToken ct = default)
    {
        var cached = _rows;
        // Two callers that both find no cache each run the query, and the later assignment wins;
        // both results come from the same table.
        if (cached is not null) return cached;
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.AirportDemandWeights.AsNoTracking().ToListAsync(ct);
        _rows = rows;
        return rows;
    }

    /// <summary>Every stored airport whose ICAO code starts with "P" or "T".
    /// Projected to plain tuples so the caller never needs the Core Airport type.</summary>
    public async Task<IReadOnlyList<(string Icao, double Latitude, double Longitude)>> NotKAirportsAsync(
        CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.Airports.AsNoTracking()
            .Where(a => a.Icao.StartsWith("P") || a.Icao.StartsWith("T"))
            .Select(a => new { a.Icao, a.Latitude, a.Longitude })
            .ToListAsync(ct);
        // The anonymous type is projected in SQL, and tuples are built in memory because tuple
        // literals cannot appear in an expression tree.
        return rows.Select(a => (a.Icao, a.Latitude, a.Longitude)).ToList();
    }

    /// <summary>Every stored weight, read fresh.</summary>
    public async Task<IReadOnlyList<AirportDemandWeight>> AllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.AirportDemandWeights.AsNoTracking().ToListAsync(ct);
    }

    /// <summary>
    /// Deletes every row whose source starts with the prefix and writes the new ones, in one transaction.
    /// </summary>
    public async Task<int> ReplaceSourceAsync(
        string sourcePrefix, IReadOnlyList<AirportDemandWeight> rows, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // ExecuteDeleteAsync runs straight against the database inside the open transaction, so
        // the following read already sees the remaining rows.
        await db.AirportDemandWeights.Where(w => w.Source.StartsWith(sourcePrefix)).ExecuteDeleteAsync(ct);

        // An ICAO the table still holds (or that repeats within the new rows) keeps its existing weight rather
        // than breaking the unique index and with it the whole rewrite; every other row is still written.
        var taken = (await db.AirportDemandWeights.Select(w => w.Icao).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for an ICAO already present, ignoring case, so the first
        // occurrence wins; new rows KJFK, kjfk, EGLL with EGLL kept by another source write only
        // KJFK and return 1.
        var fresh = rows.Where(r => taken.Add(r.Icao)).ToList();
        db.AirportDemandWeights.AddRange(fresh);
        await db.SaveChangesAsync(ct);
        // If saving throws, the transaction is disposed without a commit, the delete is rolled
        // back and the cache keeps its old list.
        await tx.CommitAsync(ct);
        _rows = null;                              // next read sees the new set
        return fresh.Count;
    }

    /// <summary>
    /// Returns null when no fetch record exists for the exact source string.
    /// </summary>
    public async Task<MarketDataFetch?> GetFetchAsync(string source, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.MarketDataFetches.AsNoTracking().FirstOrDefaultAsync(f => f.Source == source, ct);
    }

    public async Task SaveFetchAsync(MarketDataFetch state, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // An existing record is overwritten in full through Update, otherwise the state is
        // inserted as a new row.
        if (await db.MarketDataFetches.AnyAsync(f => f.Source == state.Source, ct)) db.MarketDataFetches.Update(state);
        else db.MarketDataFetches.Add(state);
        await db.SaveChangesAsync(ct);
    }
}
