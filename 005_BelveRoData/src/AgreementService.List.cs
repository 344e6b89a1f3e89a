/*
 * Builds the company's agreement list in one read-only pass. It loads the single company and its
 * bids, then fetches agreements it owns, was offered, or bid on while open, keeping only
 * unfinished ones or those ended within 30 days. It drops drafts, orders the projected views and
 * wraps them with the tender terms.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    public async Task<AgreementsView> ListAgreementsAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Cutoff for ended agreements, so one ended 29 days ago is kept and one ended 31 days ago
        // is dropped.
        var keepFrom = Now.AddDays(-30);
        var myBids = await db.AgreementBids.AsNoTracking()
            .Where(b => b.CompanyId == company.Id)
            .ToListAsync(ct);
        var bidOn = myBids.Select(b => b.AgreementId).ToList();

        // Removes only the filter named Company, so agreements owned by other companies can match;
        // the Where below limits which ones return.
        var allAgreements = db.TravelAgreements.AsNoTracking().IgnoreQueryFilters(["Company"]);

        // Off-platform terms run for months, so the list shows unfinished agreements plus a
        // short record of those ended in the last 30 days.
        var agreements = await allAgreements
            .Where(a => a.CompanyId == company.Id || a.OfferedToCompanyId == company.Id
                        || (a.Status == AgreementStatus.Tendered && bidOn.Contains(a.Id)))
            .Where(a => a.EndedUtc == null || a.EndedUtc >= keepFrom)
            .ToListAsync(ct);

        // An offer is projected only when it is made to this company.
        var list = agreements.Where(a => a.Status != AgreementStatus.Offered || a.OfferedToCompanyId == company.Id).ToList();
        var ids = list.Select(a => a.Id).ToList();
        var counts = await db.AgreementBids.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(b => ids.Contains(b.AgreementId))
            .Where(b => b.DeletedUtc == null)
            .Select(b => new { b.AgreementId, b.Won, b.BidderName, b.Percent })
            .ToListAsync(ct);
        var taken = (await db.Trips.AsNoTracking()
            .Where(t => t.AgreementId != null && ids.Contains(t.AgreementId!.Value)
                        && t.CompanyId == company.Id)
            .GroupBy(t => t.AgreementId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct))
            .ToDictionary(x => x.Key!.Value, x => x.Count);
        var cardIds = list.Where(a => a.JetCardId != null).Select(a => a.JetCardId!.Value).ToList();
        var left = cardIds.Count == 0
            ? new()
            : await db.JetCards.AsNoTracking()
                .Where(c => cardIds.Contains(c.Id) && c.Status == JetCardStatus.Active)
                .ToDictionaryAsync(c => c.Id, c => c.HoursLeft, ct);

        // Sorts by status, then by the first of bid close, offer expiry or end that is set; a view
        // with none of these sorts first within its status.
        var views = list.Select(Project)
            .OrderBy(v => v.Status).ThenBy(v => v.BidsCloseUtc ?? v.OfferExpiresUtc ?? v.EndsUtc)
            .ToList();
        // The minimum bid percent comes from Tenders, while every other term comes from options.
        return new AgreementsView(options.Enabled, views,
            new AgreementTerms((double)Tenders.MinBidPercentOfMarket, options.MaxBidPercent, options.DirectDiscountPercent,
                options.FirstCallHours, options.ReviewEveryDays, options.MinTakenPercent, options.TermMonths, options.MinTrips,
                options.RecordDays));

        // One agreement as the desk shows it, with this company's bid, the bidders, the winner and
        // the hours its card has left.
        AgreementView Project(TravelAgreement a)
        {
            var mine = myBids.FirstOrDefault(b => b.AgreementId == a.Id && b.DeletedUtc == null);
            var winner = counts.FirstOrDefault(b => b.AgreementId == a.Id && b.Won);
            return new AgreementView(a.Id, a.FirmName, a.HqIcao, a.Status, ClassTag(a.Class),
                Agreements.VolumeText(a.ExpectedHours), a.BlockHours, a.MarketRate, a.Percent,
                Agreements.HourlyText(a.MarketRate, a.Percent), a.OfferExpiresUtc, a.BidsCloseUtc, a.StartsUtc,
                a.EndsUtc, a.NextReviewUtc, a.ReviewsUnder, a.CallsOffered, taken.GetValueOrDefault(a.Id),
                counts.Count(b => b.AgreementId == a.Id), mine?.Percent, mine?.AircraftId, winner?.BidderName,
                winner?.Percent, a.CompanyId == company.Id, a.OfferedToCompanyId == company.Id,
                a.RenewalOfAgreementId is not null, a.EndNote ?? "",
                a.JetCardId is { } card && left.TryGetValue(card, out var hours) ? hours : null);
        }
    }
}
