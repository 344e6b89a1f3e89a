/*
 * Loads one company's clients and turns each into a summary row for a client list. The client set
 * is the union of clients related to the company and clients holding a booked, completed or
 * finalized trip with it. When accounts are enabled, each row also carries its firm's name, and
 * the earliest-created client of each firm gets a short tag. Relation, templates, firm name and
 * tag are resolved first in bulk, then passed row by row into ToSummary.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    public async Task<IReadOnlyList<ClientSummary>> KnownAsync(CancellationToken ct = default)
    {
        // A fresh context per call, disposed when the method returns, so nothing is tracked or
        // shared between calls.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // Company is the anchor; it must exist or nothing else does.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Every client this company has a relation with, keyed by client.
        var relations = await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == company.Id)
            .ToDictionaryAsync(r => r.ClientId, ct);

        // Every client that holds a booked, completed or finalized trip for this company. The union
        // is what drives the query below; a client without a relation still has to be listed.
        var ids = relations.Keys.Union(
            await db.Trips.AsNoTracking()
                .Where(t => t.CompanyId == company.Id && t.ClientId != null
                            && (t.Status == TripStatus.Booked || t.Status == TripStatus.Completed))
                .Select(t => t.ClientId!.Value)
                .Distinct()
                .ToListAsync(ct)).ToList();

        // Ids found only through trips still load here; an empty id list yields an empty result.
        var clients = await db.Clients.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToListAsync(ct);

        // Templates are fetched once for all rows and stay null when no driver client is
        // configured.
        var templates = _dossier is null
            ? null
            : (await _dossier.MotiveContextAsync(ct)).Templates;

        // The firm behind each client is resolved per row, so every distinct firm is looked up
        // in one pass.
        var firmIds = _accounts?.Enabled == true
            ? clients.Where(c => c.FirmId is not null).Select(c => c.FirmId!.Value).Distinct().ToList()
            : new List<Guid>();

        // The query is skipped when accounts are disabled or no client has a firm.
        var firms = firmIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Firms.AsNoTracking()
                .Where(f => firmIds.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => f.Name, ct);

        // One query, not one per client.
        var firmless = firmIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.Clients.AsNoTracking()
                .Where(c => c.FirmId != null && firmIds.Contains(c.FirmId.Value))
                .Select(c => new { c.Id, FirmId = c.FirmId!.Value, c.CreatedUtc })
                .ToListAsync(ct))
                .GroupBy(c => c.FirmId)
                .ToDictionary(
                    g => g.Key,
                    g => Firms.Print(g.OrderBy(c => c.CreatedUtc).First().Id));

        // Clients without a relation pass a null relation; rows sort by highest balance, then
        // latest trip, then name in current culture.
        return clients
            .Select(c => WithRelation(c, relations))
            .Select(x => SummaryOf(x, templates, firms, firmless))
            .OrderByDescending(c => c.Loyalty)
            .ThenByDescending(c => c.LastTripUtc)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList();
    }
}
