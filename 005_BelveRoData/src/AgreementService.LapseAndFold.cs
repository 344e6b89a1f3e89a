/*
 * At day's end, two passes settle travel agreements across all companies. LapseDueOffersAsync
 * loads offers past their deadline and either lets a renewal run its term, ends the offer, or
 * sends it to tender, adding news for the company that held it. FoldDueOperatorsAsync ends active
 * agreements whose operator has folded and, where the firm qualifies and nothing exists under this
 * period's key, opens a new tender. Both read the shared tender settings and append to the
 * caller's news list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    /// <summary>
    /// Lapses offers whose deadline has passed. A renewal nobody took runs to
    /// its term. Any other offer ends when tenders are off, and otherwise goes
    /// out to tender.
    /// </summary>
    private async Task LapseDueOffersAsync(
        SaveDbContext db, long seed, DateTime now, List<string> news, CancellationToken ct)
    {
        // The named "Company" query filter is switched off so due offers of every company are
        // found, not only one company's.
        var due = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(x => x.Status == AgreementStatus.Offered
                && x.OfferExpiresUtc <= now)
            .ToListAsync(ct);
        foreach (var agreement in due)
        {
            // Kept before the fields are cleared below, so the news still reaches the company that
            // held the offer.
            var offeredTo = agreement.OfferedToCompanyId;
            if (agreement.RenewalOfAgreementId is not null)
            {
                // A lapsed renewal is not a refusal: the agreement runs to its
                // own end. The message says so and points at the next tender.
                RenewalNotTaken(agreement, now);
                Tell(news, offeredTo,
                    $"You let {agreement.FirmName}'s renewal lapse: your agreement runs "
                    + "to its term, and the firm tenders again in its fiscal month.", now);
            }
            else if (!options.Enabled)
            {
                agreement.Status = AgreementStatus.Ended;
                agreement.EndedUtc = now;
                agreement.EndNote = "the offer lapsed";
                // Once ended, no company holds the offer; this path sends no news.
                agreement.OfferedToCompanyId = null;
            }
            else
            {
                // The company that let the offer lapse is recorded before the tender opens.
                agreement.PassedByCompanyId = offeredTo;
                agreement.OfferedToCompanyId = null;
                agreement.OfferExpiresUtc = null;
                await ToTenderAsync(db, agreement, seed, now, ct);
                Tell(news, offeredTo,
                    $"{agreement.FirmName} put its travel agreement out to tender: you "
                    + "can still bid on it (Tenders).", now);
            }
        }
    }

    /// <summary>
    /// Ends every active agreement whose operator has folded, and opens a new
    /// tender for the firm when it posts one and none is live for the period.
    /// </summary>
    private async Task FoldDueOperatorsAsync(
        SaveDbContext db, long seed, DateTime now, List<string> news, CancellationToken ct)
    {
        // An operator's delisting folds every agreement they run, whatever the
        // firm thinks of it.
        var orphans = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(a => a.Status == AgreementStatus.Active
                && a.OperatorId != null
                && db.Operators.Any(o => o.Id == a.OperatorId && o.FoldedUtc != null))
            .ToListAsync(ct);
        foreach (var orphan in orphans)
        {
            await EndAsync(db, orphan, now, "its operator folded", ct);
            var firm = await db.Firms.FirstOrDefaultAsync(
                f => f.Id == orphan.FirmId, ct);
            // A missing firm gets no tender, but the orphan stays ended either way.
            if (firm is not null && Posts && Agreements.Tenders(
                    firm, false, null, now, options, null, true))
            {
                // Looks across all companies for any agreement under the key built from the firm
                // and this moment, so a second tender is not opened for the same period.
                var live = await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AnyAsync(
                    x => x.AgreementKey == Agreements.Key(firm.Id, now), ct);
                if (!live)
                {
                    await IssueAgreementAsync(db, firm, now, seed, news, ct);
                }
            }
        }
    }
}
