/*
 * Reads and rewrites the world database's school-break table and its per-source fetch records.
 * Each public method opens a fresh context from the factory through OpenAsync, which applies
 * pending migrations on the first open for this store instance and skips that step afterwards.
 * ReplaceCountryAsync runs its delete and insert inside one transaction, so a failure partway
 * leaves the country's old rows in place.
 */
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>Persistence for the per-country school-break table. World-scoped
/// reference data; the schema is migration-managed.</summary>
public sealed class SchoolBreakStore
{
    private readonly IDbContextFactory<WorldDbContext> _factory;
    /// <summary>
    /// Set after the first successful migration; volatile so other threads read the latest value.
    /// </summary>
    private volatile bool _migrated;

    public SchoolBreakStore(IDbContextFactory<WorldDbContext> worldFactory) => _factory = worldFactory;

    private async Task<WorldDbContext> OpenAsync(CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        if (!_migrated)
        {
            // If migration throws, the flag stays false and the next open tries again.
            await db.Database.MigrateAsync(ct);
            _migrated = true;
        }
        return db;
    }

    public async Task<IReadOnlyList<SchoolBreak>> AllAsync(CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        return await db.SchoolBreaks.AsNoTracking().OrderBy(b => b.Start).ToListAsync(ct);
    }

    /// <summary>Replaces one country's materialized table with the <paramref name="breaks"/>
    /// that end on/after <paramref name="from"/> (ids deduped — nager.date's feed can
    /// repeat a range across a tail/head boundary). When none are left, the current
    /// rows stay and only those ended before <paramref name="from"/> are dropped.</summary>
    public async Task<int> ReplaceCountryAsync(IReadOnlyList<SchoolBreak> breaks, string countryCode, DateOnly from,
        DateTime fetchedUtc, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Country codes are stored upper-case, so "de" and "DE" address the same rows.
        var code = countryCode.ToUpperInvariant();
        // A break whose End equals from is kept and one ending the day before is dropped; for a
        // repeated Id the first occurrence wins.
        var fresh = breaks.Where(b => b.End >= from).DistinctBy(b => b.Id).ToList();
        if (fresh.Count == 0)
        {
            await db.SchoolBreaks.Where(b => b.CountryCode == code && b.End < from).ExecuteDeleteAsync(ct);
            await tx.CommitAsync(ct);
            // Returns the number of rows left for the country, not a number written.
            return await db.SchoolBreaks.CountAsync(b => b.CountryCode == code, ct);
        }
        // ExecuteDeleteAsync runs directly against the database inside the open transaction, and
        // the inserts below join the same transaction at SaveChangesAsync.
        await db.SchoolBreaks.Where(b => b.CountryCode == code).ExecuteDeleteAsync(ct);
        foreach (var b in fresh)
        {
            // Mutates the caller's objects: every added row gets the normalized code and the same
            // fetch time.
            b.CountryCode = code;
            b.FetchedUtc = fetchedUtc;
        }
        db.SchoolBreaks.AddRange(fresh);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return fresh.Count;
    }

    public async Task<MarketDataFetch?> GetFetchAsync(string source, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        return await db.MarketDataFetches.AsNoTracking().FirstOrDefaultAsync(f => f.Source == source, ct);
    }

    public async Task SaveFetchAsync(MarketDataFetch state, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Update or Add is chosen by whether a row with this Source already exists.
        if (await db.MarketDataFetches.AnyAsync(f => f.Source == state.Source, ct))
            db.MarketDataFetches.Update(state);
        else
            db.MarketDataFetches.Add(state);
        await db.SaveChangesAsync(ct);
    }
}
