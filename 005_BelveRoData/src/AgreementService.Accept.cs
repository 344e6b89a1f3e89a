/*
 * Accepts a company's travel agreement offer while holding the game lock, checking the offer, its
 * deadline and the named aircraft before changing anything, and returning the first failure as a
 * message or null on success. The start is set from any agreement being renewed. An immediate
 * start is refused when the block price exceeds the allowed share of the company's worth. The
 * agreement is then started and signed, its block is issued if it starts now, and everything is
 * saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    /// <summary>Accept an agreement offered to your company, with `aircraftId` as its primary. The
    /// aircraft must be your company's own and of the agreement's class or larger, and the block is
    /// issued now if the agreement starts today.</summary>
    public async Task<string?> AcceptAgreementAsync(Guid agreementId, Guid aircraftId, Guid companyId, CancellationToken ct)
    {
        // The lock is disposed only when the method returns, so all the checks and writes below
        // run inside it.
        using var _ = await _game.EnterAsync(ct);

        var db = await saveFactory.CreateDbContextAsync(ct);
        try
        {
            // Read once, so every comparison and timestamp below uses the same instant.
            var now = Now;

            // The named Company filter is bypassed, so the offered-to check below is what ties the
            // offer to this company.
            var agreement = await db.TravelAgreements.IgnoreQueryFilters([nameof(Company)])
                .FirstOrDefaultAsync(x => x.Id == agreementId, ct);

            if (agreement is null || agreement.Status != AgreementStatus.Offered
                || agreement.OfferedToCompanyId != companyId)
                return "The offer isn't yours to take.";

            // A deadline equal to now counts as lapsed; an offer with no deadline never lapses.
            if (agreement.OfferExpiresUtc is { } deadline && deadline <= now)
                return "The offer has lapsed: it's out to tender.";

            var aircraft = await db.Aircraft.IgnoreQueryFilters([nameof(Company)]).Include(x => x.Type)
                .FirstOrDefaultAsync(x => x.Id == aircraftId && x.CompanyId == companyId, ct);

            if (aircraft?.Type is not { } type || !Core.Clients.Agreements.Fits(type.Class, agreement.Class))
                return "Name an aircraft of the class or larger as the agreement's primary.";

            var firm = await db.Firms.FirstOrDefaultAsync(f => f.Id == agreement.FirmId, ct)!;

            var company = await db.Companies.IgnoreQueryFilters([nameof(Company)]).FirstAsync(c => c.Id == companyId, ct);

            // A renewal starts when the one it replaces runs out.
            var prior = agreement.RenewalOfAgreementId is { } id
                ? await db.TravelAgreements.IgnoreQueryFilters([nameof(Company)]).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
                : null;

            // If the replaced agreement ends in three days, the start is then, and the price check
            // and block issue are skipped; if it has already ended, or there is none, the start is
            // now.
            var startUtc = prior?.EndsUtc is { } after && after > now ? after : now;

            // An agreement starting now is refused when its block costs more than the allowed
            // share of the company's worth.
            if (startUtc <= now && BlockPrice(agreement, agreement.Percent) is var upfront && upfront > 0
                && upfront > (await WorthAsync(companyId, ct)) * (decimal)options.BlockWorthPercent / 100)
                return $"The block's {Usd.Text(upfront)} is more than your company is worth with its card balances.";

            Start(agreement, firm, companyId, company.Name, null, aircraftId, agreement.Percent, startUtc, now);

            await AnnounceSignedAsync(db, agreement, firm, now, ct);

            if (startUtc <= now)
                await IssueBlockAsync(db, agreement, now, false, ct);

            // A single save, so the changes from Start, SignedAsync and IssueBlockAsync are stored
            // together before Flush runs.
            await db.SaveChangesAsync(ct);
            Flush();

            logger.LogInformation("Agreement {Key} accepted by company {Company} at {Percent}%",
                agreement.AgreementKey, companyId, agreement.Percent);

            return null;
        }
        finally { await db.DisposeAsync(); }
    }
}
