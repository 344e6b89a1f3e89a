/*
 * Builds, for each requested aircraft id, two ascending lists of passenger counts using three
 * read-only queries: trips it flies a leg of or is booked on while the trip is Active or Charter,
 * and Open trips its player bids name.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    private async Task<IReadOnlyDictionary<Guid, CabinService.Parties>> ListOngoingPartiesAsync(List<Guid> ids, SaveDbContext db, CancellationToken ct)
    {
        // Empty input returns early, so no query runs.
        if (ids.Count == 0)
            return new Dictionary<Guid, CabinService.Parties>();
        // The query is only composed here; the leg join and the booked-aircraft query each run it.
        var activeTrips = db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted);
        var ongoing = await db.TripLegs.AsNoTracking().Where(l => l.AircraftId != null && ids.Contains(l.AircraftId!.Value))
            .Join(activeTrips,
                  l => l.TripId,
                  t => t.Id,
                  (l, t) => new { Aircraft = l.AircraftId!.Value, t.Pax })
            .ToListAsync(ct);
        var scheduled = await activeTrips
            .Where(t => t.BookedAircraftId != null && ids.Contains(t.BookedAircraftId!.Value))
            .Select(t => new { Aircraft = t.BookedAircraftId!.Value, t.Pax })
            .ToListAsync(ct);
        var bids = await db.TenderBids.AsNoTracking()
            .Where(b => b.IsPlayer && b.AircraftId != null && ids.Contains(b.AircraftId!.Value))
            .Join(db.Trips.AsNoTracking().Where(t => t.Status == TripStatus.Open),
                  b => b.TripId,
                  t => t.Id,
                  (b, t) => new { Aircraft = b.AircraftId!.Value, t.Pax })
            .ToListAsync(ct);
        // Pax repeats per matching leg, and again if the trip is also booked for that aircraft:
        // two legs plus booking give three entries.
        var scheduledByAircraft = ongoing.Concat(scheduled).ToLookup(x => x.Aircraft, x => x.Pax);
        var bidsByAircraft = bids.ToLookup(x => x.Aircraft, x => x.Pax);
        // Distinct prevents a duplicate-key exception from ToDictionary; unmatched ids get empty
        // arrays.
        return ids.Distinct().ToDictionary(id => id, id => new CabinService.Parties(
            scheduledByAircraft.Contains(id) ? scheduledByAircraft[id].Max() : null,
            bidsByAircraft.Contains(id) ? bidsByAircraft[id].Max() : null
        ));
    }
}
