/*
 * Gathers crew IDs on legs still out, with empty seats dropped, and builds the planner view: the
 * single company's draft trips sorted by departure, each tagged by a clash function built once,
 * plus the active trip.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Crew seated on a leg that hasn't returned or gone down: captain, first officer and both
    /// relief pilots.
    /// </summary>
    private static async Task<HashSet<Guid>> OnAnotherCrewAsync(SaveDbContext db, CancellationToken ct) =>
        (await db.CrewLegs
            .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .ToListAsync(ct))
            .SelectMany(l => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .OfType<Guid>()
            .ToHashSet();

    internal async Task<(IReadOnlyList<PlannerBooking> Itinerary, Trip? Trip)> PlannerAsync(CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Throws unless exactly one company row exists.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var trips = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Open && t.CompanyId == company.Id)
            .ToListAsync(ct);
        // Trips in hand: accepted, with no captain assigned.
        var unstaffed = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Accepted && t.CaptainId == null)
            .ToListAsync(ct);
        var fleet = await db.Aircraft.AsNoTracking().Select(a => a.Id).ToListAsync(ct);
        // The pinned aircraft wins only if its ID is still in the fleet; otherwise the first fleet
        // ID is used, or null when the fleet is empty.
        Guid? active = company.ActiveAircraftId is { } pinned && fleet.Contains(pinned)
            ? pinned
            : fleet.Count > 0 ? fleet[0] : null;
        // The draft trips are split by the two predicates before the clash function is built.
        var clash = await ClashFinderAsync(db, company, unstaffed,
            [.. trips.Where(PlayersOwn)], ct, [.. trips.Where(CrewsQueued)], active);

        // The clash function is called once per trip, and equal departures keep their load order.
        var itinerary = trips.OrderBy(TripRules.DepartsUtc)
                             .Select(t => new PlannerBooking(t, KindOf(t), t.BookedAircraftId, clash(t)?.Text)).ToList();

        // Null when no trip matches.
        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        return (itinerary, trip);
    }
}
