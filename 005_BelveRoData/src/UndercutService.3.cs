/*
 * Finds open scheduled trips the player's company could take over, using a fresh no-tracking
 * context for each call. Snapshot builds one database query, loads the earliest hundred matches,
 * then lets RevenueService drop the trips the company cannot cover before building candidates.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Undercut detection: walks the board for open scheduled lines we could take over.
/// Read-only.
/// </summary>
public sealed partial class UndercutService(DbContextFactory db, RevenueService revenue,
    MyCompanyOptions options, CadenceOptions cadence) : IUndercutService
{
    public async Task<IReadOnlyList<UndercutCandidate>> Snapshot(
        string? airport = null, string? operatorName = null, CancellationToken ct = default)
    {
        await using var c = await db.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var me = await c.Companies.AsNoTracking().SingleAsync(ct);
        var now = Now;
        // With a MinHoursOut of 24, trips departing 12 or more hours from now qualify.
        var from = now.AddHours(cadence.MinHoursOut - 12);

        var open = c.Trips.AsNoTracking().Where(t =>
            t.Status == TripStatus.Available &&
            t.OperatorId != null &&
            t.ClientId != null &&
            t.TenderKind == LineKind.Scheduled &&
            !t.IsFreelance && !t.DirectToPlayer &&
            t.DepartureWindowStartUtc >= from);

        var gone = c.Operators.Where(o => o.FoldedUtc != null).Select(o => o.Id);
        // This runs as a subquery in the database, and OperatorId is non-null because of the
        // filter above.
        open = open.Where(t => !gone.Contains(t.OperatorId!.Value));
        // Only one narrowing applies: airport takes priority over operator, which takes priority
        // over home region.
        if (!string.IsNullOrEmpty(airport))
        {
            open = open.Where(t => t.OriginIcao == airport.ToUpper());
        }
        else if (!string.IsNullOrEmpty(operatorName))
            open = open.Where(t => t.TakenByOperatorName == operatorName);
        else if (me.HomeBaseIcao.Length > 0 && await revenue.RegionIdAsync(me.HomeBaseIcao, ct) is { } region)
            open = open.Where(t => t.RegionId == region);

        // The cap applies before CanCover, so fewer than 100 results may come back.
        var openTrips = await open.OrderBy(t => t.DepartureWindowStartUtc).Take(100).ToListAsync(ct);
        var result = new List<UndercutCandidate>();
        foreach (var t in openTrips.Where(t => revenue.CanCover(me, t, now)))
            result.Add(Candidate(t, now));
        return result;
    }
}
