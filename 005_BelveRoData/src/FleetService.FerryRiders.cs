/*
 * Validates a ferry-flight ride-along request. It removes duplicate rider ids and checks that
 * riding along is offered. It then checks each rider's availability, location and a crew-service
 * condition, then the player's location and any open booked trips, and finally the seat count.
 * Every failing reason is collected rather than stopping at the first. The database is only read,
 * and the caller's now value is used for every arrival comparison.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    ///     Checks whether the given riders (not the captain) and, optionally, the player can ride along on a ferry flight.
    ///     Returns the action that applies it and the reasons against it; the action does nothing when there are reasons.
    public async Task<(Action Apply, IReadOnlyList<string> Reasons)> RidersAllowedAsync(
        SaveDbContext db, FerryQuote quote, Company company, Aircraft a, DateTime now, IReadOnlyList<Guid> riders, bool playerRides, CancellationToken ct)
    {
        // Duplicates are removed first so one person is never counted twice against the seats or
        // checked twice.
        var ids = riders.Distinct().ToList();
        if (ids.Count == 0 && !playerRides)
        {
            return (() => { }, Array.Empty<string>());
        }
        var opts = _crewOptions; // need riders offered
        if (opts?.Riders is not { Enabled: true })
        {
            return (() => { }, ["Riding along isn't offered."]);
        }

        var reasons = new List<string>();
        // A pilot on any leg not yet Returned or Arrived counts as busy, whichever of the four
        // pilot slots they fill; OfType drops the empty relief slots.
        var busy = (await db.CrewLegs.Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }).ToListAsync(ct))
            .SelectMany(l => new[] { (Guid?)l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }).OfType<Guid>().ToHashSet();
        var pilots = await db.Crew.Where(c => ids.Contains(c.Id)).ToListAsync(ct);
        foreach (var id in ids)
        {
            var p = pilots.SingleOrDefault(x => x.Id == id);
            if (p is null || !CrewRules.Available(p, opts, now) || busy.Contains(p.Id))
            {
                reasons.Add("One of them can't ride: not on the payroll, on a course or on a crew's trip.");
            }
            else
            {
                // A null arrival time counts as already arrived; continue skips the crew-service
                // check for a rider who is elsewhere.
                if (p.LocationIcao != quote.FromIcao || (p.ArrivesUtc ?? now) > now) { reasons.Add($"{p.Name} isn't at {quote.FromIcao}."); continue; }
                var fromCrew = await CrewService.FirstOfficerNeededAsync(db, p, quote.ToIcao, ct);
                if (fromCrew is not null) { reasons.Add(fromCrew); }
            }
        }

        if (playerRides)
        {
            if (company.PilotLocationIcao != quote.FromIcao || (company.PilotArrivesUtc ?? now) > now)
            {
                reasons.Add($"You aren't at {quote.FromIcao}.");
            }
            if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct))
            {
                reasons.Add("Finish your trip in hand before riding along. Or send it back to bookings, or cancel it (Trip page).");
            }
        }
        // An aircraft with no type, or a null seat count, gives zero seats, so any rider fails;
        // e.g. two riders plus the player against 2 seats gives 3 > 2.
        var seats = a.Type is null ? 0 : CabinRules.Seats(a, _cabin) ?? 0;
        if (ids.Count + (playerRides ? 1 : 0) > seats)
        {
            reasons.Add($"The {a.Type?.DisplayName ?? "aircraft"} seats {seats}.");
        }
        // Distinct collapses the shared availability message when several riders fail it.
        return reasons.Count == 0 ? (() => { }, Array.Empty<string>()) : (() => { }, reasons.Distinct().ToList());
    }
}
