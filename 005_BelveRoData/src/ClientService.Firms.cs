/*
 * Builds ranked per-firm summaries for the one company in the save database. It first gathers the
 * firms holding the company's known clients, plus, when lifecycle tracking is on, firms from
 * former placements. It then loads every client tied to those firms, the company's relations with
 * those clients and its accounts with those firms. Each firm is summarized from that data and the
 * list is sorted.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Clients;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    public async Task<IReadOnlyList<FirmSummary>> FirmsAsync(CancellationToken ct = default)
    {
        // Read once so the null check and the Enabled check see the same instance.
        var options = _accounts;
        if (options == null || !options.Enabled)
        {
            return Array.Empty<FirmSummary>();
        }

        await using var saveDbContext = await _saveFactory.CreateDbContextAsync(ct);

        // SingleAsync throws when the save holds zero or several companies.
        var company = await saveDbContext.Companies.AsNoTracking().SingleAsync(ct);
        var known = (await KnownIdsAsync(saveDbContext, company.Id, ct)).ToList();

        var firmIds = await saveDbContext.Clients.AsNoTracking()
            .Where(c => known.Contains(c.Id) && c.FirmId != null)
            .Select(c => c.FirmId!.Value)
            .Distinct()
            .ToListAsync(ct);

        List<(Guid ClientId, Guid FirmId)> former;
        // With lifecycle off, former placements are ignored and only current firms count.
        if (LifeOn)
        {
            former = await GetClientFirmsAsync(saveDbContext, known, default(Guid?), ct);
        }
        else
        {
            former = new List<(Guid ClientId, Guid FirmId)>();
        }

        // Union removes duplicates: current [A] with former [A, B] gives [A, B].
        firmIds = firmIds.Union(former.Select(v => v.FirmId)).ToList();
        if (firmIds.Count == 0)
        {
            return Array.Empty<FirmSummary>();
        }

        var firms = await saveDbContext.Firms.AsNoTracking()
            .Where(f => firmIds.Contains(f.Id))
            .ToListAsync(ct);

        // Takes every current client of these firms, not only known ones.
        var people = await saveDbContext.Clients.AsNoTracking()
            .Where(c => c.FirmId != null && firmIds.Contains(c.FirmId!.Value))
            .Select(c => new { c.Id, FirmId = c.FirmId!.Value, c.CreatedUtc })
            .ToListAsync(ct);

        if (former.Count > 0)
        {
            var formerIds = former.Select(v => v.ClientId).Distinct().ToList();
            var made = await saveDbContext.Clients.AsNoTracking()
                .Where(c => formerIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.CreatedUtc, ct);
            // Former clients without a client row are dropped, since made has no entry for them.
            people.AddRange(former
                .Where(v => made.ContainsKey(v.ClientId))
                .Select(v => new { Id = v.ClientId, v.FirmId, CreatedUtc = made[v.ClientId] }));
        }

        // A client may appear under several firms, so ids are deduplicated.
        var ids = people.Select(p => p.Id).Distinct().ToList();
        var bits = await LoadLifeBitsAsync(firms, saveDbContext, ct);

        // ToDictionaryAsync throws if a client has two relations with the company; FirmAccounts
        // below throws the same way on a duplicate firm.
        var relations = await saveDbContext.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && ids.Contains(r.ClientId))
            .ToDictionaryAsync(r => r.ClientId, ct);

        var risks = await saveDbContext.FirmAccounts.AsNoTracking()
            .Where(x => x.CompanyId == company.Id && firmIds.Contains(x.FirmId))
            .ToDictionaryAsync(x => x.FirmId, ct);

        var knownSet = known.ToHashSet();

        // Open firms (Closed false) sort first, then higher Known, AtRisk and Share.
        return firms
            .Select(f => Summary(
                f,
                people.Count(p => p.FirmId == f.Id && knownSet.Contains(p.Id)),
                people.Where(p => p.FirmId == f.Id && relations.ContainsKey(p.Id)).Select(p => relations[p.Id]).ToList(),
                company.Id,
                risks.GetValueOrDefault(f.Id),
                options,
                people.Where(p => p.FirmId == f.Id).OrderBy(p => p.CreatedUtc).Select(p => Firms.Print(p.Id)).FirstOrDefault() ?? "",
                bits.GetValueOrDefault(f.Id)))
            .OrderBy(s => s.ClosedUtc != null)
            .ThenByDescending(s => s.Travellers)
            .ThenByDescending(s => s.AtRisk)
            .ThenByDescending(s => s.Standing)
            .ThenBy(s => s.Name, StringComparer.CurrentCulture)
            .ToList();
    }
}
