/*
 * Counts how many lapsed clients got offered to a company. It loads clients with no usual operator
 * whose looking window is still open, and groups them by home region. For each company whose city
 * maps to one of those regions, it checks the weekly cap and the recency gap against that
 * company's news of this kind, both saved and pending. It then picks the earliest-departing open
 * tender of a client it has a dormant relation with. Only when the news post succeeds is the
 * tracked trip marked as directly offered to that company.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>
    /// Finds clients who are looking for a trip and have no usual operator, groups them by
    /// home region, and for each company in that region offers one open tender of a client
    /// it has a dormant relation with. Returns the number of offers posted.
    /// </summary>
    public async Task<int> RunAsync(SaveDbContext db, List<(Guid Id, string Name, string CityId)> companies, DateTime now, CancellationToken ct)
    {
        var letDown = Options.LetDown;

        var lapsed = await db.Clients
            .AsNoTracking()
            .Where(c => c.LookingUntilUtc > now && c.UsualOperatorId == null && c.RegionId != "")
            .Select(c => new { c.Id, c.Name, c.Company, c.RegionId })
            .ToListAsync(ct);

        // Returning early skips the per-company region lookups and queries.
        if (lapsed.Count == 0) return 0;    // nobody is missing

        var byRegion = lapsed.GroupBy(c => c.RegionId)
                             .ToDictionary(g => g.Key, g => g.ToList());

        var counter = 0;

        foreach (var company in companies)
        {
            // Companies with an empty city id cannot be placed in a region and are never offered
            // anything.
            if (company.CityId.Length == 0) continue;

            var regionId = await _board.RegionIdAsync(company.CityId, ct);

            if (regionId == null || !byRegion.TryGetValue(regionId, out var region)) continue;

            // Already pitched recently?
            var weekAgo = now.AddDays(-7);

            var inWindow = await db.NewsItems
                .IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(n => n.CompanyId == company.Id && n.Kind == LetDownKind && n.AtUtc >= weekAgo)
                .Select(n => n.AtUtc)
                .ToListAsync(ct);

            // Adds tracked NewsItem entries for this company, including posts made earlier in this
            // same run, so they count toward the cap before anything is saved.
            var recent = inWindow.Concat(db.ChangeTracker
                .Entries<NewsItem>()
                .Where(e => e.Entity.CompanyId == company.Id)
                .Select(e => e.Entity.AtUtc))
                .ToList();

            // A negative cap is clamped to 0, so every company is skipped. With a cap of 2 and two
            // posts this week, the company is skipped.
            if (recent.Count >= Math.Max(0, letDown.MaxPerCompanyPerWeek)
                || recent.Any(t => now - t < TimeSpan.FromDays(letDown.CooldownDays)))
            {
                continue;
            }

            var ids = region.Select(c => c.Id).ToList();

            var dormant = (await db.ClientRelations
                .IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(r => r.CompanyId == company.Id && r.IsDormant && ids.Contains(r.ClientId))
                .Select(r => r.ClientId)
                .ToListAsync(ct)).ToHashSet();

            // These trips are loaded with tracking, so the flags set below are recorded by the
            // context.
            var tenders = await db.Trips
                .Where(t => t.Status == TripStatus.Open
                    && t.CompanyId == null
                    && t.ClientId != null
                    && ids.Contains(t.ClientId.Value)
                    && t.TenderKind == TenderKind.None
                    && !t.IsFreelance && !t.DirectToPlayer
                    && t.FirstCallReason == null
                    && t.ExpiresUtc > now)
                .OrderBy(t => t.DepartureWindowStartUtc)
                .Take(20)
                .ToListAsync(ct);

            // Only the 20 earliest-departing tenders are checked. A dormant client whose tender
            // falls past them gets no offer in this run.
            var job = tenders.FirstOrDefault(t =>
                !t.DirectToPlayer && dormant.Contains(t.ClientId!.Value));

            if (job == null) continue;

            // This cannot fail, because every id in ids came from region.
            var client = region.First(c => c.Id == job.ClientId!.Value);

            // The third argument is built from the kind, the company id and the trip id, each id
            // as 32 hex digits with no hyphens.
            var post = NewsPost.Company(company.Id, LetDownKind,
                ClientCourting.LetDownLine(client.Name, client.Company, Itinerary.Route(job, " → ")),
                $"{LetDownKind}:{company.Id:N}:{job.Id:N}") with
            {
                Weight = _newswire.Options.Rivalry.Weight
            };

            // The trip is changed and counted only when the post is accepted.
            if (await _newswire.PostRivalryAsync(db, post, ct))
            {
                job.DirectToPlayer = true;
                job.OfferedToCompanyId = company.Id;
                counter++;
                _logger.LogInformation(
                    "{Client}, let down by their operator, asks company {Company}: {Route}",
                    client.Name, company.Id, Itinerary.Route(job, "->"));
            }
        }

        return counter;
    }
}
