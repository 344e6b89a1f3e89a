/*
 * Sends a charter trip back, or refuses with the first reason found and no notes: a rule blocker,
 * a flight session still open or paused, then, for non-freelance trips, its aircraft being in
 * flight. On success it sets aside the trip's unanswered happenings, applies the send-back rules,
 * removes relief pilots, cancels riders and forfeits goodwill. It returns a null error and the
 * collected notes, and nothing here saves the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Happenings;

namespace BelveRo.Data;

public sealed partial class TripService
{
    internal async Task<(string? Error, IReadOnlyList<string> Notes)> SendTripBackAsync(SaveDbContext db, Trip trip, DateTime now, CancellationToken ct)
    {
        if (TripRules.SendBackBlocker(trip, now, _money.Penalties) is { } blocker)
            return (blocker, []);

        // Paused sessions block as well as open ones.
        if (await db.FlightSessions.AnyAsync(s => s.TripId == trip.Id && (s.Status == FlightSessionStatus.Open || s.Status == FlightSessionStatus.Held), ct))
            return ("A flight of this trip is still open: finish it first.", []);
        if (!trip.IsFreelance)
        {
            var aircraft = await AircraftForAsync(db, trip, ct);
            // A trip with no aircraft found passes this check.
            if (aircraft?.InFlightSinceUtc is not null)
                return (aircraft.Registration + " is flying: land and park first.", []);
        }

        // The happenings still open on this trip are set aside with it, so nothing sits waiting
        // for a choice on a trip nobody can reach.
        var notes = new List<string>();
        foreach (var happening in await db.TripHappenings
                     .Where(h => h.TripId == trip.Id && h.Choice == null).ToListAsync(ct))
        {
            var leg = trip.Legs.FirstOrDefault(l => l.Id == happening.LegId);
            // A happening whose leg is not on the trip is still set aside, but adds no note.
            if (leg is not null)
                notes.Add(HappeningRules.SetAsideNote(happening.Kind,
                    HappeningRules.Card(happening, trip, leg, _happenings ?? new HappeningOptions()).Title));
            HappeningRules.SetAside(happening, now);
        }

        // Sending the trip back removes its relief pilots, cancels their ride and forfeits the
        // subcharter goodwill.
        TripRules.SendBack(trip, _money.Penalties);
        db.TripReliefPilots.RemoveRange(
            await db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToListAsync(ct));
        await CancelRidersAsync(db, trip, ct);
        await SubcharterService.ForfeitGoodwillAsync(db, trip.Id, ct);
        return (null, notes);
    }
}
