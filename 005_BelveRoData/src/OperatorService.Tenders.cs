/*
 * Gathers the company's player bids, keeps the given operator's bid on each of those trips, then
 * loads those trips and turns each into an OperatorTender: both prices, and who won once it closed.
 * Three queries run in order on one context, each narrowing the trip set for the next, and an
 * empty result at either early stage returns an empty list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>The crew's perspective on the Operator desk, reading the very same bids.</summary>
public sealed partial class OperatorService : IOperatorService
{
    private async Task<IReadOnlyList<OperatorTender>> TendersAsync(
        Guid companyId, Guid operatorId, CancellationToken ct)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Only this company's non-deleted player bids count, and the "Company" query filter is
        // bypassed so the explicit CompanyId test does the scoping.
        var mine = await db.TenderBids.AsNoTracking().IgnoreQueryFilters(
            ["Company"])
            .Where(b => b.IsPlayer && b.CompanyId == companyId && b.DeletedUtc == null)
            .ToListAsync(ct);
        if (mine.Count == 0) return [];

        var tripIds = mine.Select(b => b.TripId).Distinct().ToList();

        // When the operator has several bids on one trip, only the first returned is kept, so two
        // bids on trip A give one entry.
        var theirs = (await db.TenderBids.AsNoTracking().IgnoreQueryFilters(
            ["Company"])
            .Where(b => b.OperatorId == operatorId && tripIds.Contains(b.TripId))
            .ToListAsync(ct))
            .GroupBy(b => b.TripId).ToDictionary(g => g.Key, g => g.First());
        if (theirs.Count == 0) return [];

        var against = theirs.Keys.ToList();
        var rows = await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(t => against.Contains(t.Id))
            .Select(t => new {
                t.Id, t.ClientName, t.OriginIcao, t.DestinationIcao, t.BidClosesUtc, t.CompanyId, t.OperatorId })
            .ToListAsync(ct);
        var now = Now;

        // A tender is closed once its bids have closed; the trip then names who won it.
        return [.. rows.Select(t => new OperatorTender(t.Id,
            $"{t.ClientName ?? string.Empty}: {t.OriginIcao} to {t.DestinationIcao}",
            t.BidClosesUtc <= now ? t.BidClosesUtc : null,
            t.BidClosesUtc <= now && t.CompanyId == companyId, t.BidClosesUtc <= now && t.OperatorId == operatorId,
            mine.First(b => b.TripId == t.Id).Price, theirs[t.Id].Price)).OrderByDescending(t => t.ClosedUtc ?? DateTime.MaxValue)];
    }
}
