/*
 * Builds the tender board: loads the player's company and its dormant clients, selects trips from
 * the shared market across all companies, fetches every bid on those trips in one query, names
 * the winner of tenders rivals took, then makes one card per tender and sorts them. Trips and bids
 * are loaded with AsNoTracking, so the status change made here stays in memory and is never saved.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The Tender Board for the player's operator — the open charter tenders, the
/// ones the player bid on, the ones lost to other operators and the player's
/// booked trips.
/// </summary>
public sealed partial class TenderService : ITenderService
{
    public async Task<IReadOnlyList<TenderView>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var now    = Now;
        // Cutoff for stale tenders: if now is day 10, recent is day 3, so an unmatched tender
        // stays only if its bids closed on day 3 or later and it was posted no earlier than day 3
        // minus O.PostDaysBefore.
        var recent = now.AddDays(-7);

        // The player's company.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Clients gone dormant towards the player's company.
        var dormant = await ClientRelations.DormantClientsAsync(db, company.Id, ct);

        // Left as an untranslated query so the trip filter below embeds it as a subquery.
        var bidOn = db.TenderBids
            .Where(b => b.IsPlayer && b.CompanyId == company.Id)
            .Select(b => b.TripId);

        // bypass the per-company query filter — other operators' postings are
        // the player's shared market.
        var trips = await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(t =>
                // tender games: open to the player, or bid on
                (t.TenderKind != TenderKind.None
                    && (t.CompanyId == null || t.CompanyId == company.Id || bidOn.Contains(t.Id))
                    // the board shows what's matched, booked, or still recent
                    && (t.Status == TripStatus.Taken || t.Status == TripStatus.Booked
                        || (t.PostedUtc >= recent.AddDays(-O.PostDaysBefore)
                            && t.BidClosesUtc >= recent)))
                // sold: yours, booked
                || (t.Status == TripStatus.Booked && t.CompanyId == company.Id))
            .ToListAsync(ct);

        var ids = trips.Select(t => t.Id).ToList();
        // Trips with no bids get no dictionary key, so later lookups use GetValueOrDefault.
        var byTrip = (await db.TenderBids.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(b => ids.Contains(b.TripId))
                .ToListAsync(ct))
            .GroupBy(b => b.TripId).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var t in trips.Where(t => t.Status == TripStatus.Taken
                                           && t.CompanyId != null && t.CompanyId != company.Id))
        {
            // TakenByOperatorName stays null when no bid on the trip is marked Won.
            t.Status = TripStatus.Taken;   // lost to another operator: shown with the winner's name
            t.TakenByOperatorName = byTrip.GetValueOrDefault(t.Id)?.FirstOrDefault(b => b.Won)?.BidderName;
        }

        // One card per trip: its bidders, this company's bid and the winning bid.
        var all = trips.Select(t =>
        {
            var offers = byTrip.GetValueOrDefault(t.Id) ?? [];
            return new TenderView(t, offers.Count,
                offers.FirstOrDefault(b => b.IsPlayer && b.CompanyId == company.Id), offers.FirstOrDefault(b => b.Won));
        });

        // Booked sorts first, Taken second, everything else last,
        // each group by departure window start.
        return all
            .OrderBy(v => v.Tender.Status == TripStatus.Booked ? 0
                : v.Tender.Status == TripStatus.Taken ? 1 : 2)
            .ThenBy(v => v.Tender.DepartureWindowStartUtc)
            .ToList();
    }
}
