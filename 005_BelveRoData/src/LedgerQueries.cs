/*
 * Sums ledger amounts for the whole ledger or for one company. On PostgreSQL the sum runs in the
 * query; otherwise the amounts are fetched untracked and added in memory. The per-company sum
 * skips the "Company" query filter and picks rows by CompanyId.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Ledger reads. On SQLite decimal amounts are summed in memory rather than in the database.
/// </summary>
public static class LedgerQueries
{
    /// <summary>
    /// Whole-ledger sum of entry amounts.
    /// </summary>
    public static async Task<decimal> CashAsync(this SaveDbContext db, CancellationToken ct = default)
    {
        if (DatabaseProvider.IsPostgres(db.Database))
        {
            return await db.LedgerEntries.SumAsync(e => e.Amount, ct);
        }

        // An empty ledger gives 0 here, because Sum over an empty list returns zero.
        var amounts = await db.LedgerEntries.AsNoTracking().Select(e => e.Amount).ToListAsync(ct);
        return amounts.Sum();
    }

    /// <summary>
    /// One company's net balance: the sum of the amounts of the ledger entries whose
    /// <see cref="Entity.CompanyId"/> matches, ignoring the company query filter.
    /// </summary>
    public static async Task<decimal> CashOfAsync(this SaveDbContext db, Guid companyId, CancellationToken ct = default)
    {
        // Only the filter named "Company" is ignored, so other query filters still apply. The same
        // query is used by both branches.
        var entries = db.LedgerEntries.IgnoreQueryFilters(["Company"]).Where(e => e.CompanyId == companyId);
        if (DatabaseProvider.IsPostgres(db.Database))
        {
            return await entries.SumAsync(e => e.Amount, ct);
        }

        var amounts = await entries.AsNoTracking().Select(e => e.Amount).ToListAsync(ct);
        return amounts.Sum();
    }
}
