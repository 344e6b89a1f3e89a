/*
 * Counts owned aircraft per company and fleet sizes per active operator, then memoises both
 * dictionaries in _sizes with an expiry. A call within the lifetime returns the stored pair
 * without opening a database context; otherwise it runs two queries, rebuilds both dictionaries
 * and stores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// Computes the airline leaderboards straight from the database state with a couple of grouped queries.
/// The two dictionaries are memoised together with an expiry time (configurable, at least 30 s), since the
/// dashboard asks for them on every hit.
/// </summary>
public sealed partial class RankingService : IRankingService
{
    /// <inheritdoc/>
    public async Task<(Dictionary<Guid, int> AircraftBaseSize, Dictionary<string, int> OperatorFleetSize)>
        GetAsync(CancellationToken ct = default)
    {
        // Reads _sizes once so the expiry check and the returned dictionaries come from the same
        // snapshot.
        var cached = _sizes;
        if (cached is (var at, var aircraft, var operators) && at > Now)
            return (aircraft, operators);

        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // Owned (not rented) aircraft, counted per company; the company query filter is bypassed.
        var freeAircraft = db.Aircraft.AsNoTracking().IgnoreQueryFilters(new[] { "Company" }).Where(a => a.RentedFromAircraftId == null);
        // Companies with no owned aircraft get no key at all.
        var aircraftBase = await freeAircraft.GroupBy(a => a.CompanyId).Select(g => new { g.Key, N = g.Count() }).ToListAsync(ct);
        var byAircraft   = aircraftBase.ToDictionary(x => x.Key, x => x.N);

        // Fleet sizes of operators that have not folded.
        var opSizes = await db.Operators.AsNoTracking().Where(o => o.FoldedUtc == null)
                              .Select(o => new { o.Id, o.Name, N = o.Fleet.Count })
                              .ToListAsync(ct);
        // Names compare ordinally, so case matters; duplicate names keep the largest count, e.g. 4
        // and 7 give 7.
        var byOperator = opSizes.GroupBy(o => o.Name, StringComparer.Ordinal)
                                .ToDictionary(g => g.Key, g => g.Max(o => o.N), StringComparer.Ordinal);
        // Also keyed by the operator's id, as a string, for lookups that only know the id.
        foreach (var o in opSizes)
            byOperator[o.Id.ToString()] = o.N;

        // Lifetime is at least 0.5 minutes: a CacheMinutes of 0.2 still caches for 30 s.
        _sizes = (Now.AddMinutes(Math.Max(0.5, _options.CacheMinutes)), byAircraft, byOperator);
        return (byAircraft, byOperator);
    }
}
