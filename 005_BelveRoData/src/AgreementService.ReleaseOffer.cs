/*
 * Lets the calling company decline a proposed agreement offered to it. The row is loaded with the
 * "Company" filter off and checked, then lapsed as a renewal, expired, or put out to tender, and
 * saved while the game hold is still held. Any mismatch ends the call with no change.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>
/// Shared agreement services the player and the AI both play, over live rows: force majeure, and the
/// pass on an open offer.
/// </summary>
public sealed partial class AgreementService : IAgreementService
{
    /// <inheritdoc />
    public async Task ReleaseAgreementOfferAsync(Guid agreementId, CancellationToken ct = default)
    {
        // The caller's company is resolved before the hold is taken, and is later matched against
        // OfferedToCompanyId.
        var companyId = await CompanyIdAsync(ct);

        // The whole action runs under the shared game hold.
        using (await _game.EnterAsync(ct))
        {
            // A fresh context comes from the factory for each call and is disposed when the block
            // ends, after any save.
            await using var db = await saveFactory.CreateDbContextAsync(ct);

            // Only the filter named "Company" is switched off, so the row loads even if that
            // filter would hide it.
            var a = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
                .FirstOrDefaultAsync(x => x.Id == agreementId, ct);
            // A missing row, a status other than Proposed, or an offer to another company returns
            // quietly without saving or throwing.
            if (a is not null
                && a.Status == AgreementStatus.Offered
                && a.OfferedToCompanyId == companyId)
            {
                // A renewal falls outright, to the renewal-not-taken economics.
                if (a.RenewalOfAgreementId is not null)
                {
                    RenewalNotTaken(a, Now);
                }
                else
                {
                    // The offer is withdrawn from the passing company.
                    a.PassedByCompanyId = companyId;
                    // The offeree and deadline are cleared before the branch, so both the expired
                    // and the tendered outcome start with no offeree and no deadline.
                    a.OfferedToCompanyId = null;
                    a.OfferExpiresUtc = null;
                    if (!operators.Enabled)
                    {
                        // Without AI companies nobody else can take it up; the offer expires.
                        a.Status = AgreementStatus.Lapsed;
                        a.EndedUtc = Now;
                        a.EndNote = "the offer was passed";
                    }
                    else
                    {
                        // The pass turns the offered shipment over to the standing companies, the bids in.
                        await ToTenderAsync(db, a, await secret.SeedAsync(ct), Now, ct);
                    }
                }

                // This is reached only after the checks pass, and it persists whichever branch's
                // changes while the hold is still held.
                await db.SaveChangesAsync(ct);
            }
        }
    }
}
