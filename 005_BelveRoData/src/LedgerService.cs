/*
 * Answers read-only ledger queries against a save database, opening a fresh context from the
 * factory for each call and disposing it in a finally block. The cash balance is cached per
 * connection string and company scope. A cached balance is reused only while the entry count and
 * newest UpdatedUtc stay the same; otherwise it is recomputed through LedgerQueries. Listings sort
 * by OccurredUtc then CreatedUtc, and trip results group entries by TripId.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed class LedgerService : ILedgerService
{
    private IDbContextFactory<SaveDbContext> _factory;

    /// <summary>
    /// Keying by connection string and company scope keeps separate saves and companies from
    /// sharing a balance.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Save, Guid? Company), Balance> _balances = new();

    const int MaxBalances = 10_000;

    public LedgerService(IDbContextFactory<SaveDbContext> saveFactory)
    {
        _factory = saveFactory;
    }

    public async Task<decimal> BalanceAsync(CancellationToken ct = default)
    {
        SaveDbContext db = await _factory.CreateDbContextAsync(ct);

        try
        {
            string save = db.Database.GetConnectionString()!;
            Guid? company = db.ScopeCompanyId;
            int count = await db.LedgerEntries.CountAsync(ct);
            // MaxAsync would throw on an empty set, so an empty ledger uses default as its newest
            // stamp.
            DateTime newest = count == 0 ? default : await db.LedgerEntries.MaxAsync(e => e.UpdatedUtc, ct);

            // A new entry changes the count and an edited one moves the newest stamp, so either
            // forces a recompute.
            if (_balances.TryGetValue((save, company), out Balance cached) && cached.Count == count && cached.Newest == newest)
            {
                return cached.Cash;
            }

            decimal cash = await LedgerQueries.CashAsync(db, ct);

            // At 10,000 keys the whole cache is dropped instead of evicting single keys, and then
            // the fresh balance is stored.
            if (_balances.Count >= MaxBalances)
            {
                _balances.Clear();
            }

            _balances[(save, company)] = new Balance(count, newest, cash);

            return cash;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private sealed record Balance(int Count, DateTime Newest, decimal Cash);

    public async Task<IReadOnlyList<LedgerLine>> LinesAsync(CancellationToken ct = default)
    {
        SaveDbContext db = await _factory.CreateDbContextAsync(ct);

        try
        {
            List<LedgerEntry> entries = (await db.LedgerEntries.AsNoTracking().ToListAsync(ct))
                .OrderBy(e => e.OccurredUtc).ThenBy(e => e.CreatedUtc).ToList();

            decimal balance = 0m;

            // The total accumulates inside Select, so it relies on ToList enumerating once in
            // sorted order; amounts 100 and -30 give balances 100 then 70.
            return entries.Select(e => new LedgerLine(e, balance += e.Amount)).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<LedgerEntry>> EntriesSinceAsync(DateTime fromUtc, CancellationToken ct = default)
    {
        SaveDbContext db = await _factory.CreateDbContextAsync(ct);

        try
        {
            List<LedgerEntry> entries = await db.LedgerEntries.AsNoTracking().Where(e => e.OccurredUtc >= fromUtc).ToListAsync(ct);

            return entries.OrderBy(e => e.OccurredUtc).ThenBy(e => e.CreatedUtc).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<TripResult>> TripResultsAsync(CancellationToken ct = default)
    {
        SaveDbContext db = await _factory.CreateDbContextAsync(ct);

        try
        {
            List<Trip> trips = await db.Trips.AsNoTracking().Where(t => t.SettledUtc != null).ToListAsync(ct);
            var ids = trips.Select(t => (Guid?)t.Id).ToList();
            List<LedgerEntry> entries = await db.LedgerEntries.AsNoTracking().Where(e => ids.Contains(e.TripId)).ToListAsync(ct);
            var lines = entries.ToLookup(e => e.TripId);

            // Only settled trips with at least one linked entry are reported, newest settlement
            // first.
            return trips.Where(t => lines.Contains(t.Id)).OrderByDescending(t => t.SettledUtc)
                .Select(t => new TripResult(t, TripPnl.From(lines[t.Id]))).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// The settled trips' count and net over all time, and of those settled since
    /// <paramref name="onTimeSinceUtc"/>, how many were delivered and how many of them on time.
    /// </summary>
    public async Task<TripTotals> TripTotalsAsync(DateTime onTimeSinceUtc, CancellationToken ct = default)
    {
        var results = await TripResultsAsync(ct);
        var recent = results.Where(r => r.Trip.SettledUtc >= onTimeSinceUtc).ToList();
        return new TripTotals(results.Count, results.Sum(r => r.Pnl.Net),
            recent.Count(r => r.Trip.Outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate),
            recent.Count(r => r.Trip.Outcome == TripOutcome.Delivered));
    }
}
