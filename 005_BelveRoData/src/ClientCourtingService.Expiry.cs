/*
 * Loads every sent offer whose deadline has passed, then checks in one query which of their
 * companies are deleted. Offers of deleted companies are only stamped expired, and the rest go
 * through LetGoAsync. Changes are made on the given context, and this method does not call
 * SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The courting half of rivals, server-side.
/// Players answer rival offers against the authoritative order book: a
/// lapsed offer is treated as refused.
/// </summary>
public sealed partial class ClientCourtingService : IRivalOfferService
{
    public async Task<int> ExpireStaleOffersAsync(
        SaveDbContext db, DateTime now, CancellationToken ct = default)
    {
        var stale = await db.RivalOffers
            .IgnoreQueryFilters(["Company"])
            .Where(o => o.Status == RivalOfferStatus.Open && o.ExpiresUtc <= now)
            .ToListAsync(ct);

        var companyIds = stale.Select(o => o.CompanyId).Distinct().ToList();
        // With no stale offers the lookup query is skipped, and the empty set sends nothing down
        // the deleted path.
        var deletedIds = companyIds.Count == 0
            ? new HashSet<Guid>()
            : (await db.Companies.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(c => companyIds.Contains(c.Id) && c.DeletedUtc != null)
                .Select(c => c.Id)
                .ToListAsync(ct)).ToHashSet();

        var letGo = 0;
        foreach (var offer in stale)
        {
            if (deletedIds.Contains(offer.CompanyId))
            {
                offer.Status = RivalOfferStatus.Lapsed;
                offer.AnsweredUtc = now;
                continue;
            }

            // These calls are awaited one at a time because a DbContext cannot run concurrent
            // operations.
            await SilenceAsync(db, offer, RivalOfferStatus.Lapsed, now, ct);
            letGo++;
        }

        return letGo;
    }
}
