/*
 * Reviews live charter agreements that are due, rescheduling each one and comparing the calls
 * offered since its last review with the trips its holder booked. Holders that fall short get a
 * warning or, after repeated shortfalls, an ended agreement and news lines. Signing is recorded in
 * every client history of the firm and may also be posted as airport news.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    public async Task ReviewAsync(SaveDbContext db, DateTime now, List<string> news, CancellationToken ct)
    {
        // A housekeeping sweep sees every company's agreements.
        List<TravelAgreement> live =
            await db.TravelAgreements.IgnoreQueryFilters(["Company"])
                .Where(x => (int)x.Status == 2 && x.NextReviewUtc <= now).ToListAsync(ct);
        foreach (TravelAgreement a in live)
        {
            // The count window starts at the last review, falls back to the start date, and then
            // to now.
            DateTime since = a.LastReviewUtc ?? a.StartsUtc ?? now;
            // Calls offered since the last review; for example, 12 offered with 5 at review gives
            // 7.
            int soFar = a.CallsOffered - a.CallsAtReview;
            // Without a holder, under equals soFar, and the check below skips the agreement
            // anyway.
            int under = a.CompanyId is { } holder
                ? await db.Trips.IgnoreQueryFilters(["Company"])
                    .CountAsync(t => t.AgreementId == a.Id && t.CompanyId == holder && t.PostedUtc >= since, ct)
                : soFar;
            // Rescheduling happens before the shortfall check, so every due agreement moves on,
            // including unheld ones.
            a.LastReviewUtc = now;
            a.NextReviewUtc = Agreements.NextReview(now, options);
            // Resetting the baseline makes the next review's soFar start from zero.
            a.CallsAtReview = a.CallsOffered;
            if (a.CompanyId is not null && Agreements.Review(soFar, under, options) == AgreementReview.Under)
            {
                a.ReviewsUnder++;
                if (Agreements.EndsOnReviews(a.ReviewsUnder, options))
                {
                    // The agreement is ended before its news line is queued.
                    await EndAsync(db, a, now, "two reviews under its first calls", ct);
                    Tell(news, a.CompanyId, Agreements.EndedLine(a.FirmName, "you took too few of its first calls"), now);
                }
                else Tell(news, a.CompanyId, Agreements.WarningLine(a.FirmName, soFar, under, options), now);
            }
        }
    }

    private async Task AnnounceSignedAsync(SaveDbContext db, TravelAgreement a, Firm? firm, DateTime now, CancellationToken ct)
    {
        List<Guid> clients = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == a.FirmId).Select(c => c.Id).ToListAsync(ct);
        // A missing holder name becomes an empty string, and the history is written even when the
        // news post below is skipped.
        History(db, clients, ClientHistoryKind.AgreementSigned, Agreements.PublicLine(a.FirmName, a.HolderName ?? ""), now, a);
        if (newswire is null || firm is null || !options.News.Enabled || firm.HqIcao.Length == 0) return;
        // This is false when there is no holder company or no matching row.
        bool hidden = a.CompanyId is { } companyId
            && await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(x => x.Id == companyId).Select(x => x.RankingsHidden).FirstOrDefaultAsync(ct);
        string line = Agreements.PublicLine(
            Firms.PublicName(firm, Firms.DiscretionOf(firm, newswire.Options.ClientStories)),
            Firms.PublicOperator(a.HolderName ?? "", hidden));
        await newswire.PostAsync(db,
            NewsPost.Airport(firm.HqIcao, firm.RegionId.Length > 0 ? firm.RegionId : null, SignedKind, line, $"{SignedKind}:{a.Id:N}")
                with { Weight = options.News.Weight, AtUtc = now },
            ct);
    }
}
