/*
 * Cancels a flagged flight session on review, with every change committed by one save. The session
 * is read once to check the flag, then reloaded after the company scope and write gate are
 * entered, and checked again. It loads the session's flight log, the trip holding that log and any
 * checkride the log passed. A trip still in progress stops the cancel before anything changes.
 * Each thing taken back adds a phrase to a list, and that list becomes both the session's result
 * note and the company notice.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Reads, saves and reviews flight sessions.</summary>
public sealed partial class FlightSessionService
{
    /// <summary>Cancels a flagged flight session on review and takes back what came of it.</summary>
    public async Task<FlightCancelResult?> CancelOnReviewAsync(Guid sessionId, string note, string reviewer, CancellationToken ct = default)
    {
        // A missing or unflagged session yields null, which is the same answer given when the flag
        // is gone on the second read.
        var session = await FindAsync(sessionId, ct);
        if (session is null || !IsFlagged(session)) return null;

        using var scope = CompanyScope.For(session.CompanyId);
        using var gate = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // The session is reloaded through this context so the changes below are tracked and saved.
        // FirstAsync throws if the row has vanished since the first read.
        session = await db.FlightSessions.FirstAsync(s => s.Id == sessionId, ct);
        if (!IsFlagged(session)) return null;

        note = note.Trim();
        string stamp = "Cancelled on review: " + note;

        var log = session.FlightLogId is { } logId
            ? await db.FlightLogs.FirstOrDefaultAsync(l => l.Id == logId, ct) : null;
        string route = log is null ? "the flight" : Route(log);

        // A flight whose trip is still under way is not cancelled; otherwise its trip is taken back as well.
        var trip = log is null ? null : await db.Trips.Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Legs.Any(l => l.FlightLogId == log.Id), ct);
        // This returns a message without saving, so the session stays flagged and can be cancelled
        // later.
        if (trip is { Status: TripStatus.Accepted or TripStatus.Booked })
            return new FlightCancelResult(session,
                $"Its trip {Itinerary.Route(trip, " → ")} is still under way: cancel the flight once the trip has settled.");

        var taken = new List<string>();
        // A log that is already voided keeps its outcome, and its trip and checkride are left
        // alone. Its rental hours are still taken back below.
        if (log is not null && log.Outcome != FlightOutcome.Voided)
        {
            log.Outcome = FlightOutcome.Voided;
            log.VoidReason = stamp;
            log.ShareId = null;
            log.SharedUtc = null;

            if (trip is not null)
                await CancelAsync(db, trip, session.CompanyId, stamp, route, taken, ct);

            if (session.Purpose == FlightPurpose.Checkride)
            {
                var ride = await db.Checkrides.FirstOrDefaultAsync(c => c.PassedFlightLogId == log.Id, ct);
                if (ride is not null)
                {
                    foreach (var rating in await db.PilotRatings
                        .Where(r => r.Code == ride.Rating && r.Source == "Checkride").ToListAsync(ct))
                        db.PilotRatings.Remove(rating);
                    // Back to planned with no passed log, so the checkride can be flown again.
                    ride.Status = CheckrideStatus.Booked;
                    ride.PassedFlightLogId = null;
                    ride.LastNote = stamp + ". Fly it again whenever you're ready.";
                    taken.Add($"the {ride.Rating} rating (its checkride is booked again)");
                }
            }
        }

        if (log is not null)
        {
            string? rent = await TakeBackRentalHoursAsync(db, log, route, ct);
            if (rent is not null) taken.Add(rent);
        }

        string done = taken.Count == 0 ? "nothing came of it to take back" : "taken back: " + string.Join(", ", taken);
        session.Status = FlightSessionStatus.Rejected;
        // done is never empty, and its first letter is capitalised: "taken back: …" becomes "Taken
        // back: …".
        session.ResultNote = $"{stamp}. {char.ToUpperInvariant(done[0]) + done[1..]}. The aircraft stays where it is.";
        session.ReviewedUtc = Now;
        session.ReviewedBy = reviewer;
        session.ReviewNote = note;
        // One save commits the log, trip, checkride, rental and session changes together.
        await db.SaveChangesAsync(ct);

        _logger.LogWarning("Flight session {Id} ({Route}) cancelled on review by {Reviewer}: {Note}", session.Id, route, reviewer, session.ResultNote);
        _news?.Add(session.CompanyId, $"Your flight {route} was cancelled on review: {note}. " +
            $"{char.ToUpperInvariant(done[0]) + done[1..]}.", Now);
        return new FlightCancelResult(session, null);
    }
}
