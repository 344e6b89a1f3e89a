/*
 * Stores public holidays and per-source fetch state, opening a fresh short-lived context from the
 * factory for every call. The first successful open runs migrations and then sets a flag, so later
 * opens skip them. ReplaceYearAsync deduplicates a download and swaps one country-year inside a
 * transaction, and fetch state is upserted by Source.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Persists public holidays and pull-state into <c>world.db</c> — the one database a backup
/// already protects, and the one every other catalogue lives in.
/// </summary>
public sealed class HolidayStore
{
    private readonly IDbContextFactory<WorldDbContext> db;

    public HolidayStore(IDbContextFactory<WorldDbContext> worldFactory)
    {
        db = worldFactory;
    }

    /// <summary>
    /// This flag is set only after MigrateAsync returns, so a migration that throws is attempted
    /// again on the next open.
    /// </summary>
    private volatile bool _migrated;

    private async Task<WorldDbContext> OpenAsync(CancellationToken ct)
    {
        var w = await db.CreateDbContextAsync(ct);
        if (!_migrated)
        {
            await w.Database.MigrateAsync(ct);
            _migrated = true;
        }
        return w;
    }

    public async Task<IReadOnlyList<PublicHoliday>> AllAsync(CancellationToken ct = default)
    {
        await using var w = await OpenAsync(ct);
        // Rows for all countries come back together, in date order and untracked.
        return await w.PublicHolidays.AsNoTracking().OrderBy(h => h.Date).ToListAsync(ct);
    }

    /// <summary>Replaces one country-year with a fresh download. Nothing outside that
    /// country-year is touched, so a failed pull leaves the last good set intact.</summary>
    /// <returns>The number of days now stored for that year.</returns>
    public async Task<int> ReplaceYearAsync(IReadOnlyList<PublicHoliday> days,
        string countryCode, int year, DateTime fetchedUtc,
        CancellationToken ct = default)
    {
        await using var w = await OpenAsync(ct);

        // The delete and the inserts are one replace. A host that went away mid-pull
        // would otherwise leave the year with two half-sets in it.
        await using var tx = await w.Database.BeginTransactionAsync(ct);
        // Upper-casing makes "de" and "DE" address the same rows, and the stored rows get this
        // same code below.
        var code = countryCode.ToUpperInvariant();
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);

        // The source lists a handful of days twice: once flagged national, once not.
        // Keeping the NATIONAL row on each name+date, instead of "the first
        // seen" in whatever order the source happens to send them, is what makes the
        // charge the same every pull.
        var fresh = days
            .Where(h => h.Date.Year == year)
            .GroupBy(h => (h.Date, h.Name))
            .Select(g => g.OrderByDescending(h => h.IsNational).First())
            .ToList();
        // Rows from other years are already filtered out, so a list made up only of other years
        // also ends here. The existing rows are neither deleted nor counted as zero, and the
        // transaction is disposed without a commit.
        if (fresh.Count == 0)
        {
            // A year with no holidays is a real download, not an error.
            return await w.PublicHolidays.CountAsync(h => h.CountryCode == code
                && h.Date >= from && h.Date <= to, ct);
        }

        // Delete the whole window before inserting.
        await w.PublicHolidays
            .Where(h => h.CountryCode == code && h.Date >= from && h.Date <= to)
            .ExecuteDeleteAsync(ct);
        // The caller's own instances are changed here and then tracked by this context.
        foreach (var h in fresh)
        {
            h.CountryCode = code;
            h.FetchedUtc = fetchedUtc;
        }
        w.PublicHolidays.AddRange(fresh);
        await w.SaveChangesAsync(ct);
        // If anything before this commit throws, disposing the transaction rolls back the delete,
        // leaving the earlier set in place.
        await tx.CommitAsync(ct);
        // This is the count after deduplication, so 12 input rows with one duplicated name and
        // date pair return 11.
        return fresh.Count;
    }

    /// <summary>The pull-state for one source, or <c>null</c> before the first pull.</summary>
    public async Task<MarketDataFetch?> GetFetchAsync(string source, CancellationToken ct = default)
    {
        await using var w = await OpenAsync(ct);
        return await w.MarketDataFetches.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Source == source, ct);
    }

    /// <summary>Records one pull's outcome, whether or not its data was accepted — a run that
    /// judged the feed unreliable is still a run.</summary>
    public async Task SaveFetchAsync(MarketDataFetch state, CancellationToken ct = default)
    {
        await using var w = await OpenAsync(ct);
        // Upsert on Source: Update marks the whole entity modified, so every column is overwritten
        // with the values in state.
        if (await w.MarketDataFetches.AnyAsync(f => f.Source == state.Source, ct))
        {
            w.MarketDataFetches.Update(state);
        }
        else
        {
            w.MarketDataFetches.Add(state);
        }
        await w.SaveChangesAsync(ct);
    }
}
