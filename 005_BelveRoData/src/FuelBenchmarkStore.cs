/*
 * Reads and appends a per-series history of daily fuel benchmark prices, and keeps one fetch
 * record per market data source. Every public method opens its own short-lived context through
 * OpenAsync, which migrates the database on the first open. The caller of OpenAsync disposes that
 * context. Appends skip dates already stored and increment Version, so readers can compare Version
 * values to notice new data.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// The fuel benchmark series: reads stored points and appends new days.
/// </summary>
public sealed class FuelBenchmarkStore
{
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;

    // Migrations are applied lazily, on the first open.
    private volatile bool _migrated;
    /// <summary>
    /// Backing counter for Version, changed only by Interlocked.Increment in AddNewAsync.
    /// </summary>
    private int _version;

    public FuelBenchmarkStore(IDbContextFactory<WorldDbContext> worldFactory)
        => _worldFactory = worldFactory;

    /// <summary>Incremented when new benchmark days are stored.</summary>
    public int Version => Volatile.Read(ref _version);

    private async Task<WorldDbContext> OpenAsync(CancellationToken ct)
    {
        var db = await _worldFactory.CreateDbContextAsync(ct);
        if (!_migrated)
        {
            await db.Database.MigrateAsync(ct);
            // The flag is set only after MigrateAsync returns, so a migration that throws is tried
            // again on the next open.
            _migrated = true;
        }
        return db;
    }

    /// <summary>The most recent <paramref name="count"/> points, newest first.</summary>
    public async Task<IReadOnlyList<BenchmarkPoint>> LatestAsync(
        string series, int count, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Sorting descending before Take keeps the newest days, and a count of zero yields an
        // empty list.
        var rows = await db.FuelBenchmarkPrices.AsNoTracking()
            .Where(p => p.Series == series)
            .OrderByDescending(p => p.Date)
            .Take(count)
            .Select(p => new BenchmarkPoint(p.Date, p.PricePerUsGallon))
            .ToListAsync(ct);
        return rows;
    }

    /// <summary>Points from a date inclusive, oldest first.</summary>
    public async Task<IReadOnlyList<BenchmarkPoint>> SinceAsync(
        string series, DateOnly from, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        var rows = await db.FuelBenchmarkPrices.AsNoTracking()
            .Where(p => p.Series == series && p.Date >= from)
            .OrderBy(p => p.Date)
            .Select(p => new BenchmarkPoint(p.Date, p.PricePerUsGallon))
            .ToListAsync(ct);
        return rows;
    }

    /// <summary>How many days of the series are held at all.</summary>
    public async Task<int> CountAsync(string series, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        return await db.FuelBenchmarkPrices.CountAsync(p => p.Series == series, ct);
    }

    /// <summary>
    /// Store days not already held, leaving existing rows untouched.
    /// Returns how many days were added.
    /// </summary>
    public async Task<int> AddNewAsync(
        string series, IReadOnlyCollection<BenchmarkPoint> points,
        DateTime fetchedUtc, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Every stored date of the series is loaded once, so incoming points are checked in
        // memory.
        var known = (await db.FuelBenchmarkPrices
            .Where(p => p.Series == series).Select(p => p.Date).ToListAsync(ct)).ToHashSet();

        // HashSet.Add returns false both for stored dates and for repeats within points, so the
        // first occurrence wins. For example, stored {1 May, 2 May} and points {2 May, 3 May, 3
        // May} add one row, for 3 May. ToList runs this filter once, and a second enumeration
        // would find every date already in the set.
        var added = points.Where(p => known.Add(p.Date)).Select(p =>
            new FuelBenchmarkPrice
            {
                Series = series,
                Date = p.Date,
                PricePerUsGallon = p.PricePerUsGallon,
                FetchedUtc = fetchedUtc
            }).ToList();

        db.FuelBenchmarkPrices.AddRange(added);
        await db.SaveChangesAsync(ct);
        // Version changes only when rows were added, so a call with only known days leaves it
        // unchanged.
        if (added.Count > 0)
        {
            Interlocked.Increment(ref _version);
        }
        return added.Count;
    }

    /// <summary>
    /// When a source was last downloaded and what came back.
    /// </summary>
    public async Task<MarketDataFetch?> GetFetchAsync(string source, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Null when no fetch has been saved for the source.
        return await db.MarketDataFetches.AsNoTracking().FirstOrDefaultAsync(f => f.Source == source, ct);
    }

    /// <summary>Records an attempt, updating the source's own entry.</summary>
    public async Task SaveFetchAsync(MarketDataFetch fetch, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Each source has one entry: a match is overwritten value by value on the tracked row,
        // otherwise the passed object is inserted.
        var existing = await db.MarketDataFetches.FirstOrDefaultAsync(f => f.Source == fetch.Source, ct);
        if (existing is null)
        {
            db.MarketDataFetches.Add(fetch);
        }
        else
        {
            db.Entry(existing).CurrentValues.SetValues(fetch);
        }
        await db.SaveChangesAsync(ct);
    }
}
