/*
 * Returns ids of undeleted companies with enough trip-flying relation rows from this firm's
 * clients, plus the firm's preferred company if it is undeleted.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    public async Task<List<Guid>> FindFormerClientCompaniesAsync(
        Firm firm, SaveDbContext save, CancellationToken ct)
    {
        // The threshold is never below 1, so a missing setting or a value of 0 or less gives 1.
        var opens = Math.Max(1, _accounts?.OpensAtTravellers ?? 1);

        // This deferred query runs inside the join below and again in the preferred-company check.
        var open = save.Companies.IgnoreQueryFilters(["Company"])
            .Where(c => c.DeletedUtc == null)
            .Select(c => c.Id);

        var pairs = await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Join(save.Clients.AsNoTracking(),
                r => r.ClientId, c => c.Id, (r, c) => new { r, c })
            .Where(x => x.c.FirmId == firm.Id &&
                        x.r.TripsFlown > 0 &&
                        open.Contains(x.r.CompanyId))
            .Select(x => new { CompanyId = x.r.CompanyId, Id = x.c.Id })
            .ToListAsync(ct);

        // Counting runs in memory; with a threshold of 2, a company with one matching row is
        // dropped.
        var result = pairs.GroupBy(x => x.CompanyId)
            .Where(g => g.Count() >= opens)
            .Select(g => g.Key)
            .ToList();

        // The preferred company skips the threshold and is added once, only if undeleted.
        if (firm.PreferredCompanyId is Guid p && !result.Contains(p)
            && await open.AnyAsync(id => id == p, ct))
            result.Add(p);

        return result;
    }
}
