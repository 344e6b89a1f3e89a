/*
 * Reports live charter-board demand by region and turns a client's project into a contract offered
 * to one company. RegionBoardCountsAsync opens its own context and counts matching trips per
 * region. MaybeOfferAsync works inside the caller's context and only adds and edits tracked rows,
 * so nothing is stored until the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Charters;
using BelveRo.Core.Companies;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task<IReadOnlyDictionary<string, int>> RegionBoardCountsAsync(CancellationToken ct)
    {
        await using var save = await this.contextFactory.CreateDbContextAsync(ct);
        // Read once so every trip is compared with the same instant; a trip expiring exactly now
        // is left out because the test is strict.
        var now = this.clock.GetUtcNow().UtcDateTime;
        // Regions with no matching trip are missing from the result rather than mapped to zero.
        return await save.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.OnBoard && t.RegionId != null
                        && t.ExpiresUtc > now && t.TenderKind == 0 && !t.DirectToPlayer)
            .GroupBy(t => t.RegionId!)
            .Select(t => new { Region = t.Key, Count = t.Count() })
            .ToDictionaryAsync(x => x.Region, x => x.Count, ct);
    }
}
