/*
 * Stores a tracker batch for one flight session and reports its departure to the airport state.
 * RecordAsync loads the session and appends new positions as track points in time order. It then
 * picks the first position past preflight as block-out and copies the newest position onto the
 * session. Changes are saved before the airport state is notified, and only when block-out was set
 * in this call.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
///     Persists airborne flight sessions as sampled by the tracker. Tracker calls are matched to a Register-created session by Flight Plan when available, then by registered aircraft registration.
/// </summary>
public sealed partial class FlightSessionService
{
    /// <summary>
    ///     Persists supplied positions as session track points and updates the session's latest reported state.
    /// </summary>
    public async Task<FlightSession?> RecordAsync(Guid sessionId, IReadOnlyList<FlightPosition> points, FlightPosition? latest, int received, CancellationToken ct)
    {
        DateTime? airportDepartureUtc = null;
        FlightSession session;
        await using (SaveDbContext db = await _saves.CreateDbContextAsync(ct))
        {
            // A missing session gives null, so the caller can tell it apart from a session that
            // was found but not updated.
            FlightSession? found = await db.FlightSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
            if (found is null)
                return null;
            session = found;
            // Only open sessions take new data; any other status returns the stored session
            // unchanged.
            if (session.Status != FlightSessionStatus.Open)
                return session;
            // Each stored point advances LastPointUtc, so sorting by time keeps it rising through
            // the batch.
            foreach (FlightPosition p in points.Where(p => p.WallUtc >= (session.LastPointUtc ?? DateTime.MinValue)).OrderBy(p => p.WallUtc))
            {
                db.FlightTrackPoints.Add(new FlightTrackPoint
                {
                    SessionId = session.Id,
                    CompanyId = session.CompanyId,
                    WallUtc = p.WallUtc,
                    ReceivedUtc = p.ReceivedUtc,
                    Latitude = p.Latitude,
                    Longitude = p.Longitude,
                    AltitudeFt = p.AltitudeFt,
                    GroundSpeedKt = p.GroundSpeedKt,
                    HeadingDeg = p.HeadingDeg,
                    OnGround = p.OnGround,
                    Phase = p.Phase.ToString()
                });
                session.LastPointUtc = p.WallUtc;
            }

            // LastPointUtc has already advanced here, so only positions at or after the newest
            // stored time are kept, along with latest. For points at 10:00 and 10:01, only the
            // 10:01 one passes. Duplicates by Sequence are dropped and the rest are sorted by
            // Sequence.
            List<FlightPosition> positions = [.. points.Append(latest).OfType<FlightPosition>().Where(p => p.WallUtc >= (session.LastPointUtc ?? DateTime.MinValue))
                .DistinctBy(p => p.Sequence)
                .OrderBy(p => p.Sequence)];
            if (session.BlockOutUtc is null)
            {
                FlightPosition? takeoff = positions.FirstOrDefault(p => p.Phase != FlightPhase.Preflight);
                if (takeoff is not null)
                {
                    session.BlockOutUtc = takeoff.WallUtc;
                    airportDepartureUtc = takeoff.WallUtc;
                    (session.Latitude, session.Longitude) = (takeoff.Latitude, takeoff.Longitude);
                }
            }

            if (positions.Count > 0)
            {
                FlightPosition last = positions[^1];
                // The count grows by the larger of the two: received 5 with 2 kept positions adds
                // 5.
                session.PositionCount += Math.Max(received, positions.Count);
                session.LastSequence = last.Sequence;
                (session.LastSampleUtc, session.LastReportUtc) = (last.WallUtc, last.ReceivedUtc);
                (session.Latitude, session.Longitude, session.AltitudeFt) = (last.Latitude, last.Longitude, last.AltitudeFt);
                (session.GroundSpeedKt, session.HeadingDeg, session.Phase, session.Suspended) = (last.GroundSpeedKt, last.HeadingDeg,
                    last.Phase.ToString(), last.Suspended);
            }

            // Saved before the airport call, so the departure is only reported once the block-out
            // is stored.
            await db.SaveChangesAsync(ct);
        }

        if (airportDepartureUtc is DateTime departureUtc && session.Purpose != FlightPurpose.Crew)
        {
            // This position is the last one by Sequence, not the takeoff point. It always exists,
            // because setting block-out needs a non-empty positions list, which also sets
            // LastSequence.
            FlightPosition block = points.Append(latest).OfType<FlightPosition>().First(e => e.Sequence == session.LastSequence);
            await _trips.BlockedOutAsync(session.AircraftId, block.Latitude, block.Longitude,
                departureUtc, ct, session.Id);
        }

        return session;
    }
}
