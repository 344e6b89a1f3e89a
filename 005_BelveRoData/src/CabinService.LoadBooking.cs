/*
 * Assembles a crew-lodging Booking for one trip and shifts a return trip's carried-over services
 * onto its own legs. LoadAsync gathers the trip's legs, its island-side golf halts, the airports
 * at both ends of each leg and all of the trip's service rows. RepriceCarryOverAsync moves the
 * outbound trip's uncharged services, then reprices only those services with no halts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <summary>
    /// The Booking holds every service row of the trip, whether charged or not, and the golf halts
    /// as a set of leg ids.
    /// </summary>
    private async Task<Booking> LoadAsync(Trip trip, SaveDbContext db, CancellationToken ct)
    {
        var legs = Itinerary.Of(trip);

        // The weather choices the client took on the trip; only those on the arrival side of the
        // weather choice put a car on their leg.
        var halts = await db.TripHappenings.AsNoTracking()
            .Where(h => h.TripId == trip.Id
                && h.Kind == HappeningKind.WeatherChoice && h.Choice == HappeningChoice.Accept)
            .ToListAsync(ct);
        var golfHalts = halts
            .Where(h => WeatherChoices.SideOf(h) == ClosedSide.Arrival)
            .Select(h => h.LegId).ToHashSet();

        // Both ends of every leg are collected, so an airport shared by consecutive legs is passed
        // twice.
        var places = await PlacesAsync(db, legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);
        var services = await db.LegServices.Where(s => s.TripId == trip.Id).ToListAsync(ct);
        return new Booking(trip, legs, places, services, golfHalts);
    }

    /// <summary>
    /// Correct a booking once its legs are flown.
    ///
    /// The services of the outbound trip that are not yet charged, and that belong to its
    /// completed legs past its own itinerary, move to the matching leg of this return trip
    /// and are repriced there.
    /// </summary>
    public async Task RepriceCarryOverAsync(Trip rest, SaveDbContext db, CancellationToken ct)
    {
        // Returns without changes unless the setting is enabled, the trip is the return of another
        // trip, and it is scored.
        if (!options.Enabled || rest.ReturnOfTripId is not Guid firstId || !CabinRequests.IsScored(rest)) return;

        var services = await db.LegServices
            .Where(s => s.TripId == firstId && s.ChargedUtc == null)
            .ToListAsync(ct);
        if (services.Count == 0) return;

        var first = await db.Trips.AsNoTracking().Include(t => t.Legs).SingleAsync(t => t.Id == firstId, ct);
        // Outbound stops up to the itinerary length stay with the outbound trip. For example, with
        // 3 kept legs, completed stop 5 maps to return stop 2.
        var kept = Itinerary.Of(first).Count;
        var flown = from old in first.Legs
                    where old.Status == LegStatus.Flown
                       && old.Stop > kept
                    select old;
        var carried = new List<LegService>();
        foreach (var old in flown)
        {
            // A flown leg with no matching leg in this trip's tour covers nothing.
            var leg = FirstLegsToFly(rest).FirstOrDefault(l => l.Stop == old.Stop - kept);
            if (leg is null) continue;

            // An arrival FBO already set on the return leg is kept, and only an empty one takes
            // the outbound value.
            if (leg.ArrivalFboId is null) leg.ArrivalFboId = old.ArrivalFboId;

            foreach (var s in services.Where(s => s.LegId == old.Id))
            {
                // These services were queried with tracking, so the new trip and leg ids are
                // recorded in db's change tracker.
                s.TripId = rest.Id;
                s.LegId = leg.Id;
                carried.Add(s);
            }
        }
        if (carried.Count == 0) return;

        // No halts: arrivals only.
        var legsNow = Itinerary.Of(rest);
        var places = await PlacesAsync(db, legsNow.SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);
        // Only the carried services are repriced, against the return trip's current itinerary.
        await RebuildAsync(new Booking(rest, legsNow, places, carried, null), db, ct);
        logger.LogInformation("{Count} services booked for {Client} carried over to {Route}",
            carried.Count, rest.ClientName, Itinerary.Route(rest, " → "));
    }
}
