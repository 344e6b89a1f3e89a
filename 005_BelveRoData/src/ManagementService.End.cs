/*
 * Ends a management agreement: unless the owner sold, it posts a negative ledger entry for the
 * unused part of the current fee month, then marks the agreement ended and stops further fees. It
 * soft-deletes the aircraft and goes through its booked trips, cancelling the owner's and
 * unassigning the rest. The refund and the count of unassigned charters then build the returned
 * sentence. Changes are only staged on the context; nothing is saved here.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    /// End of agreement ends the arrangement early: the rest of the month's fee
    /// is refunded pro rata, unless the owner sold the aircraft. The aircraft
    /// leaves the fleet: the owner's own trips on it are called off, other
    /// charters booked on it are left to move to another aircraft.
    private async Task<string> EndAsync(
        SaveDbContext db, Company company,
        ManagementAgreement a, Aircraft? aircraft, ManagementEnd why, DateTime now, CancellationToken ct)
    {
        var refund = 0m;
        if (a.NextFeeUtc is { } posted && why != ManagementEnd.OwnerSells)
        {
            // The fee month is taken as the one ending at NextFeeUtc, the next charge date. Item2
            // of the Prorate result is used as the refund.
            refund = Management.Prorate(a.FeePerMonth, posted.AddMonths(-1), posted, now, _options).Item2;
            if (refund > 0)
            {
                // The refund is recorded as a negative amount. The day count in the text is
                // rounded, so 10.6 days left shows as 11.
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = a.CompanyId, OccurredUtc = now,
                    Category = LedgerCategory.ManagementIncome, Amount = -refund,
                    Description = $"Management fee refunded: {a.OwnerName}, the month's {(posted - now).TotalDays:0} days left",
                });
            }
        }
        a.Status = ManagementStatus.Ended;
        a.End = why;
        a.EndedUtc = now;
        // With NextFeeUtc cleared, no further fee is due, and a repeat call would refund nothing.
        a.NextFeeUtc = null;
        a.UpdatedUtc = now;

        var moved = 0;
        if (aircraft is not null)
        {
            // The ??= operator keeps an earlier deletion time if one exists.
            aircraft.DeletedUtc ??= now;
            if (company.ActiveAircraftId == aircraft.Id)
                company.ActiveAircraftId = null;

            // The aircraft is no longer flying: the owner's own trips are called
            // off at no fee, other charters lose their aircraft and must be moved.
            var yours = await db.Trips.Where(t => t.Status == TripStatus.Booked && t.BookedAircraftId == aircraft.Id).ToListAsync(ct);
            foreach (var tr in yours)
            {
                // Crew queues are cleared for every booked trip, owner trips and charters alike.
                await CrewQueues.ClearAsync(db, tr, ct);
                if (tr.IsOwnerTrip)
                {
                    tr.Status = TripStatus.Cancelled;
                    tr.Outcome = TripOutcome.Cancelled;
                    tr.OutcomeNote = "The owner's aircraft left the fleet: called off at no fee.";
                    tr.SettledUtc = now;
                    tr.UpdatedUtc = now;
                }
                else
                {
                    // Only these unassigned charters are counted, and that count drives the last
                    // part of the message.
                    tr.BookedAircraftId = null;
                    tr.UpdatedUtc = now;
                    moved++;
                }
            }
        }
        _log.LogInformation("Management {Id}: ended ({Why}), {Refund:N0} USD refunded, {Moved} charters left to move", a.Id, why, refund, moved);
        var lead = $"{a.OwnerName}'s {a.TypeName} {a.Registration} left the fleet ({ManagementLines.Words(why)})";
        var refundText = refund > 0 ? ": " + Usd.Text(refund) + " of the month's fee refunded." : ".";
        // With moved at 2, the text reads "2 charters booked on it need another aircraft".
        var movedText = moved > 0
            ? $" {moved} charter{(moved == 1 ? "" : "s")} booked on it need{(moved == 1 ? "s" : "")} another aircraft (Booked tab)."
            : "";
        return lead + refundText + movedText;
    }
}
