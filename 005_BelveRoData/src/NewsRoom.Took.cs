/*
 * Counts today's taken trips across all companies by region and operator, keeps a region's top
 * operator only when it strictly outscores the runner-up, then posts one warning headline to each
 * company whose home base lies in such a region. Each company is skipped once it reaches its
 * weekly cap, and the method returns how many posts were accepted.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>Rival headlines in the newspaper, read back from the trips other operators have taken.</summary>
public sealed partial class NewsRoom
{
    /// <summary>Posts a <c>rival.took</c> headline to each company whose home region has a clear leading rival operator today, up to the weekly cap per company.</summary>
    private async Task<int> TookAsync(SaveDbContext db, List<RivalCompany> companies, DateTime now, NewsRivalryOptions o, CancellationToken ct)
    {
        var day = now.Date;
        // The company filter is lifted so that every operator's trips count toward the tally, not
        // just the current company's.
        var tallies = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.Status == TripStatus.Taken && t.TakenUtc >= day && t.TakenByOperatorName != null && t.RegionId != null)
            .GroupBy(t => new { t.RegionId, t.TakenByOperatorName })
            .Select(g => new { g.Key.RegionId, Name = g.Key.TakenByOperatorName, Count = g.Count() })
            .ToListAsync(ct);
        if (tallies.Count == 0)
            return 0;

        var regions = (await board.RegionsAsync(ct)).ToDictionary(r => r.Id, StringComparer.Ordinal);
        var leaders = tallies
            .GroupBy(c => c.RegionId)
            .Select(g =>
            {
                var ranked = g.OrderByDescending(c => c.Count).ToList();
                var best = ranked[0];
                // A tie at the top gives no leader: counts 5 and 5 drop the region, while 5 and 3
                // keep it.
                return (Region: g.Key, Leader: best, Leads: ranked.Count == 1 || ranked[1].Count < best.Count);
            })
            .Where(t => t.Leads)
            .ToDictionary(t => t.Region, t => t.Leader, StringComparer.Ordinal);
        if (leaders.Count == 0)
            return 0;

        // The week starts on Monday. For a Sunday (DayOfWeek 0) it steps back (0+6)%7 = 6 days,
        // and for a Monday it steps back 0 days.
        var weekStart = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        var posted = 0;
        foreach (var company in companies)
        {
            if (company.HomeBaseIcao.Length == 0)
                continue;
            var regionId = await board.RegionIdAsync(company.HomeBaseIcao, ct);
            if (regionId == null || !leaders.TryGetValue(regionId, out var leader))
                continue;

            var already = await db.NewsItems.IgnoreQueryFilters(["Company"])
                .CountAsync(n => n.CompanyId == company.Id && n.Kind == "rival.took" && n.AtUtc >= weekStart, ct);
            // A negative cap is clamped to zero, which blocks every post.
            if (already >= Math.Max(0, o.Took.MaxPerCompanyPerWeek))
                continue;

            // If the region list has no entry for this id, the raw id is shown instead of a name.
            var regionName = regions.TryGetValue(regionId, out var region) ? region.Name : regionId;
            var post = NewsPost.Company(
                company.Id,
                "rival.took",
                $"{leader.Name} has booked {NewsText.Count(leader.Count, "job", null)} in {regionName} today, more than any other operator",
                $"rival.took:{leader.Name}:{regionId}:{day:yyyy-MM-dd}") with { Tone = "Warn", Weight = o.Weight };
            // Only posts that the poster reports as accepted count toward the returned total.
            if (await newswire.PostRivalryAsync(post, ct))
                posted++;
        }
        return posted;
    }
}
