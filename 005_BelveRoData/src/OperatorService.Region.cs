/*
 * Resolves the viewer and region, loads that region's operators that have not folded, with their
 * fleets, in a fresh context, fetches the viewer's relations if possible, then builds and sorts
 * summaries in memory.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// The <see cref="IOperatorService"/> behind the operator pages. Views are viewer-relative.
/// </summary>
public sealed partial class OperatorService : IOperatorService
{
    /// <summary>
    /// The list for the viewer's present region: the region's non-folded operators, each with its fleet and the
    /// viewer's relation, in 30-day revenue then fleet then name order. Null region: empty.
    /// </summary>
    public async Task<IReadOnlyList<OperatorSummary>> RegionAsync(CancellationToken ct = default)
    {
        (Company? viewer, string? region) = await ViewerAsync(ct);
        // Returns before any context is opened.
        if (region is null) return [];
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        List<Operator> operators = await db.Operators.AsNoTracking()
            .Include(o => o.Fleet)
            .Where(o => o.RegionId == region && o.FoldedUtc == null)
            .ToListAsync(ct);
        // Relations come only from an enabled store with a known viewer; otherwise every relation
        // kind is null.
        IReadOnlyDictionary<Guid, RelationView>? mine = standings is { Enabled: true } && viewer is not null
            ? await standings.ForCompanyAsync(db, viewer.Id, Now, ct)
            : null;
        // The viewer's standing with each operator, where there is one; the final name tie-break is
        // ordinal, so order ignores culture.
        return operators
            .Select(o => Summary(o) with
            {
                Standing = mine is not null && mine.TryGetValue(o.Id, out RelationView? rel) ? rel.Standing.ToString() : null
            })
            .OrderByDescending(s => s.Revenue30)
            .ThenByDescending(s => s.Fleet)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .ToList();
    }
}
