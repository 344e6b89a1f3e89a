/*
 * Drops one flight of the company's active contract by cancelling its trip booking, first booking
 * a trip when none exists. Checks run inside a short-lived database context, and only the trip id
 * leaves it for trips; refusals come back as messages.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ContractService
{
    public async Task<string?> CancelOccurrenceAsync(Guid occurrenceId, CancellationToken ct = default)
    {
        // The scope from _game.EnterAsync stays open until the method returns, covering checks,
        // booking and cancellation together.
        using var _ = await _game.EnterAsync(ct);
        Guid tripId;
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
        {
            // SingleAsync expects exactly one company row and throws otherwise.
            var me = await db.Companies.AsNoTracking().SingleAsync(ct);
            var occurrence = await db.ContractOccurrences.SingleOrDefaultAsync(x => x.Id == occurrenceId, ct);
            var contract = occurrence is not null
                ? await db.Contracts.SingleOrDefaultAsync(x => x.Id == occurrence.ContractId, ct)
                : null;
            // Missing, inactive or another company's contract all get the same reply.
            if (occurrence is null || contract is null
                || contract.Status != ContractStatus.Active || contract.CompanyId != me.Id)
                return "That flight isn't on your schedule.";
            if (occurrence.Status is not (OccurrenceStatus.Scheduled or OccurrenceStatus.Booked))
                return "That flight is already settled.";

            Trip? trip = null;
            if (occurrence.TripId is { } booked)
                trip = await db.Trips.AsNoTracking().SingleOrDefaultAsync(t => t.Id == booked, ct);
            if (trip is { Status: TripStatus.Accepted })
                return "It's under way: cancel it on the Trip page.";
            if (trip is null)
            {
                trip = await ReleaseLegAsync(db, contract, occurrence, ct);
                if (trip is null)
                    return "That flight can't be booked to cancel it: its class has no aircraft in the table.";
                // Saved before the context closes, so the new trip exists when its id reaches
                // trips.
                await db.SaveChangesAsync(ct);
            }

            tripId = trip.Id;
        }

        // A null result from CancelBookingAsync falls back to the no-longer-scheduled message.
        return trips is null ? "Cancelling isn't available here."
            : (await trips.CancelBookingAsync(tripId, ct))?.Note
              ?? "That flight isn't on your schedule any more.";
    }
}
