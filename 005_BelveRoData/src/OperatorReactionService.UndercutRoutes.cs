/*
 * Loads a company's recent occupied legs in one region from the caller's context, untracked, and
 * passes their airport pairs to OperatorReactionRules for in-memory ranking.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// Implementation backed by <see cref="SaveDbContext"/>.
/// </summary>
public sealed partial class OperatorReactionService : IOperatorReactionService
{
    public async Task<IReadOnlyList<string>> TopUndercutRoutesAsync(
        string regionId, Guid companyId, DateTime now, SaveDbContext db, CancellationToken ct)
    {
        // The window includes its start: with RouteDays 7, a leg completed exactly seven days
        // before now still counts.
        var since = now.AddDays(-_options.Undercut.RouteDays);
        // Only the filter named "Company" is lifted, on both sets, and the explicit CompanyId
        // check on trips scopes the rows instead.
        var companyFilter = new[] { "Company" };

        // Join the recent occupied legs to the company's own in-region trips (ferry and
        // freelance trips excluded), then hand the routes to the rules for ranking.
        var maybeRoutes = await db.TripLegs
            .IgnoreQueryFilters(companyFilter)
            .AsNoTracking()
            .Where(l => l.CompletedUtc >= since && l.IsOccupied)
            .Join(
                db.Trips
                    .IgnoreQueryFilters(companyFilter)
                    .Where(t => t.RegionId == regionId && t.CompanyId == companyId && !t.IsFerry && !t.IsFreelance),
                l => l.TripId,
                t => t.Id,
                (l, t) => new { l.FromIcao, l.ToIcao })
            .ToListAsync(ct);

        // Repeated pairs stay in the sequence, so each leg flown counts once toward its route's
        // frequency.
        return OperatorReactionRules.TopRoutes(
            maybeRoutes.Select(f => (f.FromIcao, f.ToIcao)),
            _options.Undercut.Routes);
    }
}
