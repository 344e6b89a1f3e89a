/*
 * Reviews one queued trip's crew fit and keeps its queue note in step with the result. The
 * in-memory _queueChecked map holds the time of each trip's last review and throttles reviews to
 * once an hour, unless the caller reports a change or the trip's note is of the AiOffKind kind. A
 * review reloads the trip and its booked aircraft from a fresh context, asks QueueFitAsync about
 * the booked captain and first officer, and then writes a capped late note or clears an old one.
 * The returned flag says whether the trip now carries a late note.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Decides who actually flies a trip's legs.
///
/// Each leg names a captain and an optional first officer — the pilots the system
/// *recommended* when the trip was booked. They are a starting point, not a lock:
/// the operator can change them, and while the chief pilot day-to-day operates the
/// system, the crew pages show the staff who are on duty and qualified, not just the
/// booked pair. The crew who flew are recorded in flight time when they log the flight.
///
/// The point of all of it is the card you take with you (the Air Ops Brief): the
/// operator leaves on a Wednesday and needs a full brief done by Thursday, and because
/// this flies trips that leave and land the same day, those trips turn over weeks. So
/// once the crew are booked and the aircraft is chosen, every leg is worked out (route
/// picked, distance, times) — the 210-class cabin is the default, not the ceiling.
///
/// It recomputes only when something changed, so the everyday loads of the dashboard
/// and the pilot log do no work at all. Two things make it run without the operator:
///
///  - Someone may soft-book a trip in a class their roster can fly without qualifying,
///    leaving the leg with no crew at all. With <c>SystemSettings.QueueMinimumQualified</c>
///    set above zero, every leg needs that many qualified people before the trip can sit
///    confirmed: the first decision fills it from the pool, leaving it standing when that
///    can't be done.
///  - Once it is standing, every decision re-offers the owed leg and every refresh tries
///    the whole queue again, newest standing trip first (<see cref="LannetroProvisional.MinimumOk"/>
///    decides whether it is satisfied). A pilot finishing one trip is the moment someone
///    becomes free for the next, and a fleet change or a schedule edit does the same —
///    both call RefreshAsync — so the trip confirms itself rather than waiting for the
///    operator to look. What it writes onto a trip and how a standing one is recorded are
///    the two documented seams on LannetroProvisional.
///
/// A leg WITHOUT qualified people does not hold a trip back, for the same reason a trip
/// with a crew member away still ships: leaving it would keep the backlog mounting for a
/// call the operator makes in seconds on the screen. (It does leave a note naming the leg
/// when it happens, so what confirmed short can be found and fixed.)
///
/// A trip the system confirmed short meets the one rule that is not architectural: whoever
/// works a crew page out which leg is short and why from the trip's note alone — so it
/// names the problem before the note is column-capped (see LateLine), restates it when the
/// problem is still there, and is cleared with the problem.
///
/// The note keeps its old first-line shape (the queue reads it) and then says what is wrong
/// in one sentence with who launched it on the official reading — a page the reading's
/// clock has moved onto says so instead of lying. Lines 2 and up tell the operator what to
/// do: there is a seat to fill on the page, so they should (in-line, <see cref="AiOffKind"/>),
/// or someone short of qualifications has been offered the leg (<see cref="EscalatedKind"/>).
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    private async Task<bool> ReviewQueueAsync(Trip t, bool changed, DateTime nowUtc, CancellationToken ct)
    {
        const string giveItAway = " Give it to another crew, a day pilot or an operator, or take it off the queue.";

        // A null note counts as not late; the ordinal prefix test matches LateLine exactly, so a
        // note that only resembles it does not count.
        var wasLate = t.QueueProblem?.StartsWith(LateLine, StringComparison.Ordinal) ?? false;
        var wasAiOff = t.QueueProblem?.StartsWith(AiOffKind, StringComparison.Ordinal) ?? false;

        // Example: last checked 09:00 and called unchanged at 09:40, the earlier answer is
        // returned; at 10:00 the strict less-than fails and the trip is reviewed again.
        if (!changed && !wasAiOff && _queueChecked.TryGetValue(t.Id, out var checkedAt) && nowUtc < checkedAt.AddHours(1))
            return wasLate;
        // The time is stored before any database work, so a review that returns early or throws
        // still counts as done for the next hour.
        _queueChecked[t.Id] = nowUtc;

        IReadOnlyList<string> problems;
        IReadOnlyList<Guid> relief;
        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            // Only a trip still in Queued status qualifies; the aircraft comes from the caller's
            // copy of the trip, not from this reload.
            var trip = await db.Trips.AsNoTracking().Include(x => x.Legs)
                .FirstOrDefaultAsync(x => x.Id == t.Id && x.Status == TripStatus.Booked, ct);
            var aircraft = t.BookedAircraftId is Guid id
                ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct)
                : null;
            // When the trip has left the queue or the aircraft or its type is missing, the method
            // returns false and leaves any existing note as it was.
            if (trip is null || aircraft?.Type is null)
                return false;

            (var shortfalls, _, var reliefIds) = await QueueFitAsync(db, trip, aircraft, trip.BookedCaptainId, trip.BookedFirstOfficerId, ct);
            problems = shortfalls;
            relief = reliefIds;
        }

        // Relief staff are refreshed only when the fit found no shortfall.
        if (problems.Count == 0)
            await RefreshReliefAsync(t, relief, ct);

        if (problems.Count > 0)
        {
            var detail = string.Join(" ", problems);
            // The detail gets whatever the fixed prefix and closing advice leave; for example,
            // with room 100 and a 130-character detail, the first 99 characters plus the ellipsis
            // fill exactly 100.
            var room = QueueLineMax - LateLine.Length - giveItAway.Length;
            if (detail.Length > room)
                detail = detail.Substring(0, room - 1) + "…";
            // The third argument is true only when the trip did not already carry a late note.
            await QueueNoteAsync(t.Id, LateLine + detail + giveItAway, !wasLate, ct);
        }
        else if (wasLate | wasAiOff)
        {
            // Only notes this method recognises, late or AiOffKind, are cleared; any other note
            // stays.
            await QueueNoteAsync(t.Id, null, false, ct);
        }

        // True means the late note was just written; a clean review returns false.
        return problems.Count > 0;
    }
}
