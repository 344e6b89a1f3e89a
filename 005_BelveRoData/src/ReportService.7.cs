/*
 * Answers ledger report queries: which year/month pairs hold entries, newest first, and the total
 * amount dated before a cutoff, optionally for one category. PeriodsAsync opens and disposes its
 * own context from the factory, while the summing helper runs on a context the caller supplies.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ReportService
{
    public async Task<IReadOnlyList<(int Year, int Month)>> PeriodsAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // Distinct runs in the database, so only one row per month comes back and ordering happens
        // in memory.
        var months = await db.LedgerEntries.AsNoTracking()
            .Select(e => new { e.OccurredUtc.Year, e.OccurredUtc.Month })
            .Distinct()
            .ToListAsync(ct);

        // Year sorts before month, so January of a later year precedes December of an earlier one.
        return months
            .Select(m => (m.Year, m.Month))
            .OrderByDescending(m => m.Year)
            .ThenByDescending(m => m.Month)
            .ToList();
    }

    /// <summary>
    /// Everything entered before <paramref name="beforeUtc"/>, optionally for one category.
    /// Postgres sums in the database; SQLite cannot sum decimals, so the amounts are
    /// pulled over and summed in memory.
    /// </summary>
    private static async Task<decimal> SumBeforeAsync(
        DateTime beforeUtc,
        LedgerCategory? category,
        SaveDbContext db,
        CancellationToken ct)
    {
        var query = db.LedgerEntries.AsNoTracking()
            .Where(e => e.OccurredUtc < beforeUtc && (category == null || e.Category == category));

        if (DatabaseProvider.IsPostgres(db.Database))
            return await query.SumAsync(e => e.Amount, ct);

        var amounts = await query.Select(e => e.Amount).ToListAsync(ct);
        // No matching entries gives an empty list, which sums to zero.
        return amounts.Sum();
    }
}
