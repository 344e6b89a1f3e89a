/*
 * Finds operators that are still active, have a base, and were based within the day before now at
 * a field some company calls home. For each one it looks up which company currently owns that
 * base. It then warns every other company with that home field and counts the posts the poster
 * accepts.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class NewsRoom
{
    /// <summary>
    /// Posts a "rival.based" warning to every company whose home field a live operator
    /// based aircraft at in the day before <paramref name="now"/>, skipping the company
    /// that owns the operator's base. Returns the number of posts that went out.
    /// </summary>
    private async Task<int> PostRivalsBasedAsync(DateTime now, List<RivalCompany> companies, SaveDbContext db, NewsRivalryOptions o, CancellationToken ct)
    {
        var since = now.AddDays(-1);
        // Companies with an empty home field are dropped. The lookup can hold several companies
        // per field, matched without regard to case.
        var homes = companies
            .Where(c => c.HomeBaseIcao.Length > 0)
            .ToLookup(c => c.HomeBaseIcao, StringComparer.OrdinalIgnoreCase);

        // Fold, base and time filters run in the query, while the home-field match runs in memory
        // after loading.
        var based = (await db.Operators
                .AsNoTracking()
                .Where(op => op.FoldedUtc == null && op.BaseFboId != null && op.BasedUtc >= since)
                .Select(op => new { op.Id, op.Name, op.HomeIcao, op.BaseFboId, op.BasedUtc, Aircraft = op.Fleet.Count })
                .ToListAsync(ct))
            .Where(op => homes.Contains(op.HomeIcao))
            .ToList();

        var posted = 0;

        foreach (var op in based)
        {
            // The named "Company" query filter is bypassed for this lookup. If no unsold row
            // matches, the default id comes back, so no company is skipped.
            var owner = await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(f => f.FboId == op.BaseFboId && f.SoldUtc == null)
                .Select(f => f.CompanyId)
                .FirstOrDefaultAsync(ct);

            // Each company sharing the operator's home field is warned, except the base's owner.
            foreach (var company in homes[op.HomeIcao].Where(c => c.Id != owner))
            {
                // A fleet of 1 reads "an aircraft"; any other count, such as 3, is written through
                // NewsText.Number.
                var aircraft = op.Aircraft == 1 ? "an aircraft" : NewsText.Number(op.Aircraft) + " aircraft";
                var post = NewsPost.Company(company.Id, "rival.based",
                    $"{op.Name} has based {aircraft} at {op.HomeIcao}, your home field",
                    $"rival.based:{op.Id:N}:{op.BasedUtc:yyyyMMdd}") with
                {
                    Tone = "Warn",
                    Weight = o.Weight
                };

                // Only posts the poster reports as sent add to the count.
                if (await newswire.PostRivalryAsync(post, ct))
                {
                    posted++;
                }
            }
        }

        return posted;
    }
}
