/*
 * Carries out the managing company's first refusal on a managed aircraft in one locked operation
 * that either rejects with a single message or commits everything at once. It checks the
 * agreement, the notice window, the aircraft and the company's cash before writing anything. On
 * success it adds the purchase entry and any unused-fee refund to the ledger, moves the aircraft
 * into the company's own fleet, ends the agreement and cancels the owner's offered trips. It then
 * saves once and posts an inbox message.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Management;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    /// <summary>The first refusal: the managing company buys the aircraft the
    /// owner gave notice on, at its market value rounded to the thousand, within
    /// the refusal period after the notice. The aircraft has to be on the ground
    /// and the company's cash has to cover the price.</summary>
    public async Task<IReadOnlyList<string>> BuyAsync(Guid agreementId,
        CancellationToken ct = default)
    {
        // The game lock is held through the save, so no other game action can change this
        // agreement, aircraft or cash between the checks and the writes.
        using (await _game.EnterAsync(ct))
        {
            await using
        var db = await _saves.CreateDbContextAsync(ct);
        // One timestamp is read once and reused, so every entry and record written here carries
        // the same time.
        var now = Now;
        var a = await db.ManagementAgreements.SingleOrDefaultAsync(x => x.Id == agreementId, ct);
        // The window runs from the notice: if FirstRefusalDays were 14, a notice on the 1st stays
        // open until the same time on the 15th, and later calls are refused.
        if (
            a is null
            || a.Status != ManagementStatus.Notice
            || a.End != ManagementEnd.OwnerSells
            || a.NoticeUtc is not { } n
            || now > n.AddDays(_options.FirstRefusalDays)
        )
            return new[] { "The owner isn't offering it to you." };
        Aircraft? ac =
            a.AircraftId is { } aid
                ? await db
                    .Aircraft.Include(x => x.Type)
                    .SingleOrDefaultAsync(x => x.Id == aid, ct)
                : null;
        // This also catches an aircraft whose type row is missing, since the type's name goes into
        // the ledger and the inbox text.
        if (ac?.Type is null)
            return new[] { "The aircraft isn't in the fleet." };
        if (ac.InFlightSinceUtc is not null)
            return new[] { "It's flying: land and park first." };
        var price = AircraftMarket.RoundTo(_fleet.ValueOf(ac), 1000);
        // All rejections come before the first ledger entry is added, so a refused call changes
        // nothing.
        if (await LedgerQueries.CashAsync(db, ct) < price)
            return new[] { $"It's {Usd.Text(price)}: more than the company's cash." };
        // Purchases are stored as negative amounts, which lowers the cash that the check above
        // reads.
        db.LedgerEntries.Add(
            new LedgerEntry
            {
                CompanyId = a.CompanyId,
                OccurredUtc = now,
                Category = LedgerCategory.AircraftPurchase,
                Amount = -price,
                Description =
                    $"Bought {ac.Type.DisplayName} {ac.Registration} from {a.OwnerName}, the company's first refusal",
            }
        );
        // The rest of the month the owner has already paid for goes back as a refund.
        if (
            a.NextFeeUtc is { } end
            && Core.Management.Management.Prorate(a.FeePerMonth, end.AddMonths(-1), end, now, _options)
                .CoveredByOwner > 0
        )
            db.LedgerEntries.Add(
                new LedgerEntry
                {
                    CompanyId = a.CompanyId,
                    OccurredUtc = now,
                    Category = LedgerCategory.ManagementIncome,
                    Amount = -Core.Management.Management.Prorate(
                        a.FeePerMonth,
                        end.AddMonths(-1),
                        end,
                        now,
                        _options
                    )
                        .CoveredByOwner,
                    Description =
                        $"Management fee refunded: {a.OwnerName}, the month's {(end - now).TotalDays:0} days left",
                }
            );
        // Clearing both management links takes the aircraft out of this agreement entirely.
        ac.Tenure = AircraftTenure.Owned;
        ac.ManagedForClientId = null;
        ac.ManagementId = null;
        ac.UpdatedUtc = now;
        a.Status = ManagementStatus.Ended;
        a.EndedUtc = now;
        // A null next-fee date stops any further monthly fee on the ended agreement.
        a.NextFeeUtc = null;
        a.UpdatedUtc = now;
        // The owner's own booked trips: called off at no fee.
        foreach (
            var t in await db
                .Trips.Where(t =>
                    t.Status == TripStatus.Open
                    && t.ManagementId == a.Id
                    && t.IsOwnerTrip
                )
                .ToListAsync(ct)
        )
        {
            // Only offered owner trips under this agreement are cancelled.
            t.Status = TripStatus.Cancelled;
            t.Outcome = TripOutcome.Cancelled;
            t.OutcomeNote = "The owner sold the aircraft: called off at no fee.";
            t.SettledUtc = now;
            t.UpdatedUtc = now;
        }

        // A single save commits the ledger, aircraft, agreement and trip changes together, and the
        // inbox message is only posted once that save succeeds.
        await db.SaveChangesAsync(ct);
        _news?.Add(
            a.CompanyId,
            $"You bought {ac.Type.DisplayName} {ac.Registration} from {a.OwnerName} for {Usd.Text(price)}: it's the company's own now.",
            now
        );
        // An empty list means success, and any message means nothing was saved.
        return System.Array.Empty<string>();
        }
    }
}
