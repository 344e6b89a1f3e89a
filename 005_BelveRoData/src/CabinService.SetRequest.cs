/*
 * Books or drops one cabin request on a leg of the in-progress trip. Checks run in order (leg on
 * trip, leg not yet flown, request asked for and bookable), and each failure returns one reason.
 * Set then applies the change, RepriceAsync updates the booking, and one save writes both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <summary>Books or drops one of the client's requests on the named leg of the trip in hand. When that
    /// can't be done, the reasons come back. An empty list means it was set and the booking repriced.</summary>
    public async Task<IReadOnlyList<string>> SetRequestBookedAsync(Guid legId, CabinRequest request, bool booked, CancellationToken ct = default)
    {
        if (!options.Enabled) return Off;

        // The handle from _game is disposed on every return, after the save when one happens.
        using (await _game.EnterAsync(ct))
        {
            await using var db = await saveFactory.CreateDbContextAsync(ct);

            // Legs are loaded with the trip so that the leg lookup and FirstLegsToFly work on the
            // loaded list.
            var trip = await db.Trips.Include(t => t.Legs)
                .FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.Legs.Any(l => l.Id == legId),
                    ct);
            var leg = trip?.Legs.FirstOrDefault(l => l.Id == legId);
            if (trip is null || leg is null || !CabinRequests.IsScored(trip))
                return new[] { "That leg isn't on the trip in hand." };
            if (!FirstLegsToFly(trip).Contains(leg)) return new[] { "That leg has left already." };
            if (!CabinRequests.Of(trip).Contains(request) || !IsBookable(request))
                return new[] { "The client didn't ask for that." };

            var Booking = await LoadAsync(trip, db, ct);

            var problems = Set(db, Booking, leg, request, booked);
            // When Set reports problems, this returns before repricing and saving, so the unsaved
            // changes go with the context.
            if (problems.Count > 0) return problems;

            await RebuildAsync(Booking, db, ct);
            await db.SaveChangesAsync(ct);
            return Array.Empty<string>();
        }
    }
}
