/*
 * Counts corporate clients with a company per region and caches the result under the current hour,
 * so calls within that hour reuse the stored dictionary without querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    // Corporate obligations rule-out is recomputed at most once per hour.
    private async Task<Dictionary<string, int>> GetCorporateRegionCountsAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Truncates to the hour, so 14:37:12 becomes 14:00:00; the kind is always set to UTC,
        // whatever kind now has.
        var hourKey = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        // Any other hour, earlier or later, misses and triggers a fresh query.
        if (_corporate is { } cached && cached.At == hourKey)
            return cached.Ids;

        var rows = await db.Clients
            .AsNoTracking()
            .Where(c => c.Group == ClientGroup.Corporate && c.Company != null)
            .GroupBy(c => c.RegionId)
            .Select(g => new { Region = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Regions without matching clients get no key rather than a zero.
        var counts = rows.ToDictionary(x => x.Region, x => x.Count);
        _corporate = (hourKey, counts);
        return counts;
    }
}
