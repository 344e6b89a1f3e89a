/*
 * Charter trips' clients are resolved to an operator and aircraft class in three steps: collect
 * client ids, load their firm ids, then load active, already-started agreements that have an
 * operator and join them back by firm. Each step returns an empty dictionary early when it finds
 * nothing.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Each charter trip's client resolved to the active travel agreement of the client's firm,
    /// with the operator and the aircraft class read off it, keyed by client. A client without a
    /// firm, or whose firm has no active agreement with an operator, is left out of the dictionary.
    /// <para>One grouped query per model, not a per-job lookup.</para>
    /// </summary>
    public static async Task<Dictionary<Guid, (Guid OperatorId, AircraftClass Class)>> ResolveForJobsAsync(
        SaveDbContext save, IReadOnlyList<Trip> jobs, DateTime now, CancellationToken ct)
    {
        // Only charter trips that have a client count, and duplicates are removed, so each client
        // is queried and keyed once.
        var ids = jobs.Where(j => j.ClientId is not null && j.Type == TripType.Executive)
            .Select(j => j.ClientId!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, (Guid, AircraftClass)>();

        var firms = await save.Clients.AsNoTracking()
            .Where(c => ids.Contains(c.Id) && c.FirmId != null)
            .Select(c => new { c.Id, c.FirmId })
            .ToListAsync(ct);
        if (firms.Count == 0) return new Dictionary<Guid, (Guid, AircraftClass)>();

        var firmIds = firms.Select(c => c.FirmId!.Value).Distinct().ToList();
        // Only the query filter named Company is lifted, so agreements it would hide still load.
        var windows = await save.TravelAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => firmIds.Contains(a.FirmId) && a.Status == AgreementStatus.Active
                        && a.OperatorId != null
                        && a.StartsUtc <= now)
            .Select(a => new { a.FirmId, a.OperatorId, a.Class })
            .ToListAsync(ct);
        // A firm with several matching agreements keeps the first one in the query's results.
        var byFirm = windows.GroupBy(a => a.FirmId).ToDictionary(g => g.Key, g => g.First());

        // Clients whose firm has no matching agreement are dropped here, and OperatorId can't be
        // null because the query keeps only agreements that have one.
        return firms.Where(c => byFirm.ContainsKey(c.FirmId!.Value)).ToDictionary(
            c => c.Id, c => (byFirm[c.FirmId!.Value].OperatorId!.Value, byFirm[c.FirmId!.Value].Class));
    }
}
