/*
 * Clears crew assignments from planned trips when a crewmember or an aircraft leaves them, and
 * returns plain notices that name each affected route. Every path nulls the captain, first-officer
 * and queue-problem columns through Clear, then marks the trip's TripReliefPilot rows for removal
 * on the same context. ClearPilotAsync and ClearPilot do the same work for async and synchronous
 * callers: first for trips the pilot crews, then for relief seats the pilot holds on other trips.
 * Nothing here saves, so the caller's SaveChanges commits the cleared columns and the removed rows
 * together.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// What takes a named crewmember off the crew's queue, and what happens when there is nothing to say about it.
///
/// The queue is the crew sheet: BookedCaptainId holds BookedFirstOfficerId and any relief pilots on a trip,
/// so every way a name leaves that sheet answers the same way. Trip.BookedAircraftId left out of the
/// ways was a bug: releasing a plane kept the crew, and the crew drew from what it no longer had.
/// One definition of each boundary, shared by the crew list, crewmember retirement, and aircraft retirement, so a
/// queue cannot read one rule from one end and another from the other.
/// </summary>
internal static class CrewQueues
{
    /// <summary>
    /// Moved stores this text in QueueProblem, so a trip shows why it left the queue while its
    /// names stay in place.
    /// </summary>
    public const string Recheck = "Its aircraft changed: its crew is checked for it again.";

    /// <summary>
    /// Touches only the trip's own columns and leaves its relief rows alone, so callers either use
    /// ClearAsync or remove those rows next to this call.
    /// </summary>
    public static void Clear(Trip trip)
    {
        trip.BookedCaptainId = null;
        trip.BookedFirstOfficerId = null;
        trip.QueueProblem = null;
    }

    public static async Task ClearAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        Clear(trip);
        // The rows are only marked for removal here, and they go when the caller saves.
        var seats = await db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToListAsync(ct);
        db.TripReliefPilots.RemoveRange(seats);
    }

    /// Its planned aircraft no longer flies it. The crew was checked for that aircraft - a first officer won without
    /// the other, a relief pilot took a wing, and in the move the soldier's own wing can be the one that goes, so
    /// checking the name as it stands is not the remedy. Whether it can still crew the flight is framed
    /// again rather than answered from here; until it is, the flight drops out of the queue, because a crew drawn
    /// against what it no longer is falls back to the dealer's pick on every boundary that reads it.
    public static bool Moved(Trip trip)
    {
        // A trip with no captain is not on the queue, so nothing is flagged and false tells the
        // caller no recheck is owed. Only the captain column is tested, not the first officer.
        if (trip.BookedCaptainId is null) return false;

        trip.QueueProblem = Recheck;
        return true;
    }

    /// Takes a named crewmember off every boundary that reads it.
    ///
    /// A wing pays two seats - the pilot and the first officer - and either name can stand alone, so leaving either
    /// column fake would answer two questions. The aircraft pays a third: the dealer draws a crew against the planned
    /// wing and may read it as the pairing, so the wing goes too rather than naming a soldier of fortune.
    public static async Task<List<string>> ClearPilotAsync(SaveDbContext db, CrewMember pilot, CancellationToken ct)
    {
        var lines = new List<string>();

        // Only Planned trips are cleared, and a trip where the pilot holds either seat gets a
        // single notice, whichever seat it was.
        var pairs = await db.Trips
            .Where(t => t.Status == TripStatus.Booked
                     && (t.BookedCaptainId == pilot.Id || t.BookedFirstOfficerId == pilot.Id))
            .ToListAsync(ct);
        foreach (var trip in pairs)
        {
            await ClearAsync(db, trip, ct);
            lines.Add(OffQueue(pilot.Name, trip));
        }

        // HeldRelief queries the database, not the tracked changes, so trips cleared in the loop
        // above still match by their stored columns.
        var seats = await HeldRelief(db, pilot.Id).ToListAsync(ct);
        db.TripReliefPilots.RemoveRange(seats);
        lines.AddRange(await ReliefLinesAsync(db, pilot.Name, seats, ct));

        return lines;
    }

    /// What a soft delete does to the crew table: the rows go in the same save as the flag. Crew rows stay under
    /// a pool until that pool settles - an outdated wing's crew checks against the aircraft under the name in at least
    /// five places - so clear none of the crew's rows until the delete can clear them for good.
    public static List<string> ClearPilot(SaveDbContext db, CrewMember pilot)
    {
        var lines = new List<string>();

        // Follows the same rules as ClearPilotAsync but stays synchronous, so it can run inside
        // the save that sets the delete flag.
        foreach (var trip in db.Trips.Where(t => t.Status == TripStatus.Booked
             && (t.BookedCaptainId == pilot.Id || t.BookedFirstOfficerId == pilot.Id)).ToList())
        {
            Clear(trip);
            db.TripReliefPilots.RemoveRange(db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToList());
            lines.Add(OffQueue(pilot.Name, trip));
        }

        var seats = HeldRelief(db, pilot.Id).ToList();
        db.TripReliefPilots.RemoveRange(seats);
        var ids = seats.Select(r => r.TripId).ToList();
        // The trips are read untracked, and each trip found yields one notice, so several seats on
        // one trip give a single line.
        lines.AddRange(db.Trips.AsNoTracking().Where(t => ids.Contains(t.Id)).ToList()
            .Select(t => ReliefGone(pilot.Name, t)));

        return lines;
    }

    /// <summary>
    /// This wording is for a trip that lost its captain or first officer. The route text comes from
    /// Itinerary.Route with an arrow as the separator.
    /// </summary>
    static string OffQueue(string name, Trip t) =>
        name + " is gone, so " + Itinerary.Route(t, " → ") + " is off the crew's queue. Give it to a crew again, or fly it.";

    static string ReliefGone(string name, Trip t) =>
        name + " is gone, so " + Itinerary.Route(t, " → ") + " needs another relief pilot. The crew picks one when it takes it.";

    static async Task<IEnumerable<string>> ReliefLinesAsync(SaveDbContext db, string name, List<TripReliefPilot> seats,
        CancellationToken ct)
    {
        var ids = seats.Select(r => r.TripId).ToList();
        // With no seats there is nothing to report, so it returns at once without querying trips.
        if (ids.Count == 0) return [];

        var trips = await db.Trips.AsNoTracking().Where(t => ids.Contains(t.Id)).ToListAsync(ct);
        return trips.Select(t => ReliefGone(name, t));
    }

    /// Relief seats on Planned trips still holding this pilot in any of their three columns. The legacy CrewMemberId
    /// is the one the relief setter writes and the one that kept the seat closed, so it leads.
    static IQueryable<TripReliefPilot> HeldRelief(SaveDbContext db, Guid pilotId) =>
        db.TripReliefPilots.Where(r => r.CrewMemberId == pilotId
            && db.Trips.Any(t => t.Id == r.TripId && t.Status == TripStatus.Booked
                && (t.BookedCaptainId != null || t.BookedFirstOfficerId != null)));

    /// Saved against the aircraft in the same save that makes it outdated: the crew is checked against the wing
    /// below, so what it was checked against has to be gone in the same breath.
    public static void ClearAircraft(SaveDbContext db, Guid aircraftId)
    {
        // Only Planned trips on this aircraft that have a captain set are cleared. Unlike the
        // pilot paths, no notices are built here.
        foreach (var trip in db.Trips.Where(t => t.Status == TripStatus.Booked && t.BookedAircraftId == aircraftId
                                                                                && t.BookedCaptainId != null).ToList())
        {
            Clear(trip);
            db.TripReliefPilots.RemoveRange(db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToList());
        }
    }
}
