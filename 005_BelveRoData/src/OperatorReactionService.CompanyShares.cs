/*
 * Totals each airline's block hours in a region over a recent window and returns its share of the
 * regional total, skipping airlines below a minimum share. Operators add floor hours to the total
 * but get no entry of their own. Each airline that is kept is flagged for poachable crew, for
 * routes there and for an open contract. The result is empty when the region has too few hours or
 * no airline legs.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorReactionService : IOperatorReactionService
{
    /// <summary>Shares of recent completed-leg time, keyed by the airline flying the route.</summary>
    public async Task<List<CompanyShare>> CompanySharesAsync(
        SaveDbContext db, string regionId, List<Operator> ops, DateTime now, CancellationToken ct)
    {
        var since = now.AddDays(-_options.WindowDays);

        // Stays a server-side subquery. It skips deleted and sandbox companies and bypasses the
        // "Company" query filter, so every tenant's airlines count.
        var airline = from c in db.Companies.IgnoreQueryFilters(["Company"])
                      where c.DeletedUtc == null && !c.IsSandbox
                      select (Guid?)c.Id;
        var airlineLegs = from l in db.TripLegs.IgnoreQueryFilters(["Company"]).AsNoTracking()
                          where l.CompletedUtc >= since && l.BlockOutUtc != null
                          join t in db.Trips.IgnoreQueryFilters(["Company"]) on l.TripId equals t.Id
                          where t.RegionId == regionId && t.CompanyId != null
                             && airline.Contains(t.CompanyId)
                          select new { CompanyId = t.CompanyId!.Value, BlockOutUtc = l.BlockOutUtc, CompletedUtc = l.CompletedUtc };

        // Each leg's hours are CompletedUtc minus BlockOutUtc, with negative spans clamped to 0.
        // For example, out at 10:00 and completed at 12:30 gives 2.5.
        var hours = (await airlineLegs.ToListAsync(ct))
            .GroupBy(l => l.CompanyId)
            .ToDictionary(g => g.Key, g => g.Sum(l => Math.Max(0, (l.CompletedUtc!.Value - l.BlockOutUtc!.Value).TotalHours)));

        var founded = ops.Sum(o => o.WindowBlockHours);
        // Operator floor hours enlarge the denominator, so airline shares sum below 100 when
        // operators exist.
        var total = founded + hours.Values.Sum();
        if (total < _options.MinRegionHours || hours.Count == 0) return [];

        // A contract is open if it is proposed, or active with an end after now.
        var open = await Rows(db).Where(r => r.RegionId == regionId &&
            (r.Status == OperatorReactionStatus.Offered ||
             (r.Status == OperatorReactionStatus.Active && r.UntilUtc > now))).Select(r => r.CompanyId).ToListAsync(ct);
        var taken = open.ToHashSet();

        var shares = new List<CompanyShare>();
        foreach (var (id, h) in hours)
        {
            var share = OperatorReactionRules.Share(h, total);
            if (share < _options.MinSharePercent) continue;

            // These lookups run one at a time for each airline on the same context.
            var employer = await CrewApproachAsync(db, id, now, ct) is not null;
            var route = (await TopUndercutRoutesAsync(regionId, id, now, db, ct)).Count > 0;
            shares.Add(new CompanyShare(id, h, share, employer, route, taken.Contains(id)));
        }
        return shares;
    }
}
