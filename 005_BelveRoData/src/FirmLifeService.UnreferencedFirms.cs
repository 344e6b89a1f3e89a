/*
 * Queues removal of every listed firm that no database row or in-memory firm edge keeps alive, and
 * returns the count. One query unions firm ids still referenced by clients, pending, active or
 * suspended contracts, firm accounts and active or completed projects. Parent and deal-buyer edges
 * from the list are then added, and every firm outside that set is removed.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Day-step firm lifecycle passes. The caller has already applied any events
/// and demoted liquidated firms' clients, under one injected clock value.
/// Changes become visible when the caller commits (SaveDbContext.SaveChangesAsync).
/// </summary>
public sealed partial class FirmLifeService
{
    /// <summary>
    /// Queues removal of every firm that no live row still references, to be
    /// committed in the caller's single SaveChanges on the SaveDbContext.
    /// Returns the count demolished.
    /// </summary>
    public async Task<int> DemolishRenderedUnreferencedAsync(
        IReadOnlyList<Firm> firms, DateTime now, SaveDbContext save, CancellationToken ct)
    {
        // LIQUIDATED firms never reach the query, so only a parent or deal-buyer edge can keep
        // one.
        var candidates = firms.Where(f => f.FoldedUtc is not { } folded || folded > now.AddDays(-_options.Fold.KeepClosedDays))
            .Select(f => f.Id).ToList();
        // With no candidates nothing is removed, liquidated firms included.
        if (candidates.Count == 0) return 0;

        // Referenced = FK from clients, open contracts, firm accounts (the
        // "Company" filter ignored) and active projects.
        var referenced = (await save.Clients.AsNoTracking()
                .Where(c => c.FirmId != null && candidates.Contains(c.FirmId.Value))
                .Select(c => c.FirmId!.Value)
            .Union(save.Contracts.IgnoreQueryFilters()
                .Where(x => x.FirmId != null && candidates.Contains(x.FirmId.Value)
                    && (x.Status == ContractStatus.Offered || x.Status == ContractStatus.Tendered
                        || x.Status == ContractStatus.Active))
                .Select(x => x.FirmId!.Value))
            .Union(save.FirmAccounts.IgnoreQueryFilters(["Company"])
                .Where(x => candidates.Contains(x.FirmId))
                .Select(x => x.FirmId))
            .Union(save.ClientProjects
                .Where(p => p.FirmId != null && candidates.Contains(p.FirmId.Value)
                    && (p.Status == ProjectStatus.Running || p.Status == ProjectStatus.Completed))
                .Select(p => p.FirmId!.Value))
            .ToListAsync(ct))
            .ToHashSet();

        // Parent edges protect the parent; a deal-buyer edge protects both the
        // buyer and the firm being bought.
        foreach (var f in firms)
        {
            // Edges come only from the passed firms.
            if (f.ParentFirmId is Guid parentId)
                referenced.Add(parentId);
            if (f.DealBuyerFirmId is Guid buyerId)
            {
                referenced.Add(buyerId);
                // Example: C has no references but DealBuyerFirmId = D, so C and D are both kept.
                referenced.Add(f.Id);
            }
        }

        // Example: A is active with a client, B is liquidated and C is as above; the query yields
        // A, the edges add C and D, so only B is removed and 1 is returned.
        var gone = firms.Where(f => !referenced.Contains(f.Id)).ToList();  // includes LIQUIDATED rows
        // RemoveRange marks these firms Deleted; the rows go when the caller saves.
        save.Firms.RemoveRange(gone);
        return gone.Count;
    }
}
