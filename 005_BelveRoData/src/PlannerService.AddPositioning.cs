/*
 * Drafts and saves positioning plans, and reports which trip stops still carry open time
 * agreements. DraftAsync checks the positioning setting, opens its own context, drafts the plan
 * through the context-taking overload for the single company, optionally ties it to a trip's first
 * leg, then saves. ProposedPointsAsync reads agreements for the given trips and returns their
 * trip-stop pairs.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// Turning the Planner's region, routes, and distances (Core) into saved positioning plans on the Negotiation desk.
/// </summary>
public sealed partial class PlannerService : IPlannerService
{
    /// <inheritdoc />
    public async Task<PositioningResult> AddPositioningAsync(Guid aircraftId, string toIcao, DateTime plannedUtc,
        bool byFerryCrew, Guid? forTripId = null, CancellationToken ct = default)
    {
        var pos = Positioning;
        // A missing or disabled setting drafts nothing and returns one message as the reason.
        if (pos is null || !pos.Enabled)
            return new PositioningResult(null, ["Positioning plans are paused in this world: position the aircraft now from the Fleet page."]);
        await using var db2 = await _saves.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var company = await db2.Companies.AsNoTracking().SingleAsync(ct);
        var (plan, why) = await DraftAsync(db2, company.Id, aircraftId, toIcao, plannedUtc, byFerryCrew, ct);
        if (plan is null) return new PositioningResult(null, why);
        if (forTripId is { } forId)
        {
            // The named "Company" filter is bypassed for this lookup; an unknown trip id leaves
            // the plan unlinked instead of failing.
            var forTrip = await db2.Trips.AsNoTracking().IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(t => t.Id == forId, ct);
            if (forTrip is not null) { plan.ForTripId = forTrip.Id; plan.ForDepartsUtc = TripRules.LegStartUtc(forTrip, 1); }
        }
        db2.PositioningPlans.Add(plan);
        await db2.SaveChangesAsync(ct);
        return new PositioningResult(plan, []);
    }

    /// <summary>
    /// The points of the given trips that carry a time agreement which was not declined, asked or lapsed.
    /// </summary>
    public async Task<IReadOnlySet<(Guid TripId, int Stop)>> ProposedPointsAsync(IReadOnlyList<Guid> tripIds, CancellationToken ct)
    {
        // Empty input returns an empty set without opening a context.
        if (tripIds.Count == 0) return new HashSet<(Guid, int)>();
        await using var db = await _saves.CreateDbContextAsync(ct);
        var rows = await db.TimeAgreements.AsNoTracking()
            .Where(a => tripIds.Contains(a.TripId) && a.Concession != "declined" && a.Concession != "asked" && a.Concession != "lapsed")
            .Select(a => new { a.TripId, a.Stop })
            .ToListAsync(ct);
        // Two agreements on the same trip and stop yield one entry.
        return rows.Select(r => (r.TripId, r.Stop)).ToHashSet();
    }
}
