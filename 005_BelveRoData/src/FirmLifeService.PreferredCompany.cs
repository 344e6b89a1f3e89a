/*
 * Picks a new firm's preferred company and finds firms whose flown clients cluster on one company.
 * Both methods read client relations without tracking, skip the "Company" query filter, and return
 * early when no client tuning is set. The first method then changes the firm and adds a news item.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Firm life: a freshly made firm's preferred company, and the firms whose clients travel with one
/// company often enough to count.</summary>
public sealed partial class FirmLifeService
{
    /// <summary>Give a freshly made firm its preferred company. Only companies that are still open (not deleted)
    /// count, and only relations where the client has flown at least once and is not dormant. The most loyal
    /// company wins, and ties go to the lowest id. When a company is found, the firm records it with today's date
    /// and the news carries the firm's line.</summary>
    private async Task SetPreferredCompanyAsync(RegionRun run, Firm made, IReadOnlyList<Guid> people, CancellationToken ct)
    {
        var tuning = _accounts;
        if (tuning is null) return;

        // This query is not run here; it stays an IQueryable, so the open-company check is folded
        // into the relations query as a subquery.
        var open = run.Save.Companies.IgnoreQueryFilters(["Company"])
            .Where(c => c.DeletedUtc == null)
            .Select(c => c.Id);
        var relations = await run.Save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => people.Contains(r.ClientId) && r.TripsFlown > 0 && !r.IsDormant && open.Contains(r.CompanyId))
            .Select(r => new { r.CompanyId, r.Loyalty })
            .ToListAsync(ct);
        // Loyalty is summed per company, and a company counts only with at least OpensAtTravellers
        // relations. Example: with a threshold of 2, A has loyalties 3 and 4 (sum 7) and B has one
        // relation of 9; B is dropped, so A wins.
        var best = relations
            .GroupBy(r => r.CompanyId)
            .Select(g => (CompanyId: g.Key, Loyalty: g.Sum(r => r.Loyalty), Opens: g.Count() >= tuning.OpensAtTravellers))
            .Where(s => s.Opens)
            .OrderByDescending(s => s.Loyalty)
            .ThenBy(s => s.CompanyId)
            .FirstOrDefault();
        // FirstOrDefault on a value tuple yields a default tuple with Guid.Empty when no company
        // qualifies.
        if (best.CompanyId == Guid.Empty) return;

        made.PreferredCompanyId = best.CompanyId;
        made.PreferredSinceUtc = run.Now;
        run.News.Add(best.CompanyId, Firms.PreferredLine(made.Name), FoundedKind);
    }

    /// <summary>The firms among <paramref name="firmIds"/> that have enough flown clients with at least one
    /// company. The threshold is at least one. The result is empty when no firms are given or there is no
    /// tuning.</summary>
    private async Task<HashSet<Guid>> FirmsWithOpeningCompaniesAsync(SaveDbContext save, IReadOnlyList<Guid> firmIds, CancellationToken ct)
    {
        if (firmIds.Count == 0 || _accounts is null) return [];
        // A threshold of zero or less is raised to 1, so a pair needs at least one client.
        var opens = Math.Max(1, _accounts.OpensAtTravellers);

        var rows = await (from r in save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                          join c in save.Clients.AsNoTracking() on r.ClientId equals c.Id
                          where c.FirmId != null && firmIds.Contains(c.FirmId.Value) && r.TripsFlown > 0
                          select new { Firm = c.FirmId.Value, r.CompanyId, c.Id })
            .ToListAsync(ct);
        // Distinct client ids are counted per (firm, company) pair, so several relation rows for
        // one client count once.
        return rows
            .GroupBy(x => (x.Firm, x.CompanyId))
            .Where(g => g.Select(x => x.Id).Distinct().Count() >= opens)
            .Select(g => g.Key.Firm)
            .ToHashSet();
    }
}
