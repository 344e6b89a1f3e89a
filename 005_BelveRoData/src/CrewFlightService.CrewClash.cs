/*
 * Answers whether an aircraft can be taken for a trip by checking, in order, crew clashes in the
 * trip's window, legs on another planned, uncrewed, non-freelance trip, and whether it is
 * airborne. The first check that hits returns a crew-facing message; otherwise the result is null.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.Data;

/// <summary>
/// What a trip is doing for its crew right now, phrased for the crew.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>Who or what clashes with the trip's window, or null when nothing does.</summary>
    public async Task<string?> CrewClashAsync(SaveDbContext db, Trip trip, Guid aircraftId,
        Guid? captainId, Guid? foId, CancellationToken ct)
    {
        var a = await db.Aircraft.AsNoTracking().Where(a => a.Id == aircraftId)
            .Select(a => new { a.Registration, a.InFlightSinceUtc }).FirstOrDefaultAsync(ct);
        // An unknown aircraft id gives null, the same as having no objection.
        if (a is null) return null;
        if (captainId is not null)
        {
            var plan = await PlanAsync(trip.Id, aircraftId, captainId.Value, foId, ct);
            // When the plan gives no window, the trip's own span from now is used. Only the first
            // clash with Waits set is reported.
            var c = (await Problem(aircraftId, trip,
                plan.Span ?? SpanOf(trip, Now), CrewTakeKind.QueuedTake, captainId.Value, foId, plan.CreatedReliefPilotIds, null, db, ct))
                .FirstOrDefault(c => c.Waits);
            if (c is not null) return c.Text;
        }

        // Legs of this same trip are excluded, so the trip never blocks itself.
        var onHand = await db.TripLegs.AsNoTracking()
            .Where(l => l.AircraftId == aircraftId
                && l.TripId != trip.Id)
            .Join(db.Trips.Where(t => t.Status == TripStatus.Accepted && !t.IsFreelance && t.CaptainId == null),
                l => l.TripId, t => t.Id, (l, t) => t.Id)
            .AnyAsync(ct);
        if (onHand) return $"{a.Registration} is on your trip in hand";
        // The in-flight check runs last, so clash and on-hand messages take precedence over it.
        return a.InFlightSinceUtc is not null ? $"{a.Registration} is flying" : null;
    }
}
