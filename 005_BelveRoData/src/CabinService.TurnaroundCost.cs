/*
 * Resolves the cleaning price through two awaited lookups in order: the catalogue cost first, then
 * the free-clean check, which receives that cost.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Cabin state used to price a leg's tail-swap turnaround.
/// </summary>
public sealed partial class CabinService : ICabinService
{
    /// <summary>
    /// A null result means nothing can be priced, which differs from zero, a waived clean.
    /// </summary>
    public async Task<decimal?> ResolveTurnaroundCostAsync(
        SaveDbContext db, Aircraft a, string icao, CancellationToken ct)
    {
        // (1) List: without a catalog cleaning cost there is nothing to price.
        if (await ListCleanCostAsync(db, a, icao, ct) is not decimal listCost)
            return null;

        // (2) Free: a free clean at this station waives the list cost.
        if (await FreeCleanAsync(db, a, icao, listCost, Now, ct) is not null)
            return 0m;

        // Reached only when a catalogue cost exists and no free clean was found.
        return listCost;
    }
}
