/*
 * Reads the open crew legs on one aircraft from other trips and the draft trips booked to it,
 * turns both into runs, and walks them in start order to find when and where the aircraft next
 * comes free. Crew runs whose trip starts no later than the given trip anchor the chain at their
 * latest block-in. Each queued run then follows from the previous end after crew hours, any report
 * lead and a ferry, but never before its own start. The result carries the end time, airport,
 * message, crew and trip of the last run, or null when no run gave both a time and a place.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The crew-side answer to TripService.WhereIsAircraftAsync: a crewed aircraft
/// carries out the crew's trip, not one of its own (its registration isn't on
/// the crewed trip, so the base's "where is" answer read nothing). The crew's
/// block for this aircraft — found from the open crew legs on it — is its
/// current trip, then any queued beyond it, run back to back.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<(DateTime StartUtc, string Home, string Name, IReadOnlySet<Guid> BookingIds, Guid CrewTripId)?>
        BeforeItAsync(SaveDbContext db, Trip trip, Guid aircraftId, CancellationToken ct = default)
    {
        var now = Now;
        var own = SpanOf(trip, now).Item1;
        var a = await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        var aircraft = a?.Registration ?? "The aircraft";
        // The crew legs on this aircraft (other trips only), grouped by the
        // trip they're on; a trip that starts no later than this one is laid
        // out ahead of it. The block clock runs actual where flown, planned
        // where not yet.
        var laid = await OpenLegs(db).AsNoTracking()
            .Where(l => l.TripId != trip.Id && l.AircraftId == aircraftId)
            .Select(l => new { l.TripId, l.FromIcao, At = l.ArrivalIcao ?? l.ToIcao,
                From = l.PlannedReportUtc, To = l.BlockInUtc ?? l.PlannedBlockInUtc,
                l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .ToListAsync(ct);
        var crewTripIds = laid.Select(l => l.TripId).Distinct().ToList();
        var startByTrip = (await db.Trips.AsNoTracking().Include(t => t.Legs).Where(t => crewTripIds.Contains(t.Id))
            .ToListAsync(ct)).ToDictionary(t => t.Id, t => SpanOf(t, now).Item1);
        var runs = new List<(DateTime from, DateTime? to, string? at, Trip? trip, string at2, HashSet<Guid> crew, Guid tripId)>();
        foreach (var g in laid.GroupBy(l => l.TripId))
        {
            var packFrom = g.Min(l => l.From);
            // A group counts only when the earlier of its first report and its trip's own start is
            // no later than the given trip's start; a trip with no loaded start falls back to the
            // report alone.
            if ((startByTrip.TryGetValue(g.Key, out var s) && s < packFrom ? s : packFrom) <= own)
            {
                // The leg with the latest block-in ends the crew run, so its arrival airport and
                // its crew seats stand for the whole trip; empty seats drop out of the crew set.
                var first = g.MaxBy(l => l.To)!;
                runs.Add((g.Min(l => l.From), first.To, first.At, null,
                    string.Create(Inv, $"{aircraft} is on a crew's trip from {g.MinBy(l => l.From)!.FromIcao} until " +
                    $"{first.To:ddd dd MMM HH:mm}Z, at {first.At}"),
                    new Guid?[] { first.CaptainId, first.FirstOfficerId, first.ReliefPilotId, first.ReliefPilot2Id }.OfType<Guid>().ToHashSet(), g.Key));
            }
        }
        // Trips the aircraft is queued to carry out: their blocks run back to
        // back after the crew's current trip.
        var queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Id != trip.Id && t.Status == TripStatus.Booked
                && t.BookedCaptainId != null && t.BookedAircraftId == aircraftId).ToListAsync(ct);
        var queuedIds = queued.Select(q => q.Id).ToList();
        var reliefPilots = await db.TripReliefPilots.AsNoTracking()
            .Where(r => queuedIds.Contains(r.TripId)).ToListAsync(ct);
        // A lookup yields an empty sequence for a trip with no relief pilots, so such trips still
        // get their booked crew.
        var crewByTrip = reliefPilots.ToLookup(r => r.TripId, r => r.CrewMemberId);
        foreach (var t in queued)
            runs.Add((SpanOf(t, now).Item1, null, null, t, "",
                new[] { t.BookedCaptainId, t.BookedFirstOfficerId }.OfType<Guid>()
                    .Concat(crewByTrip[t.Id]).ToHashSet(), t.Id));
        if (runs.Count == 0) return null;
        DateTime? nextWhen = null;
        string? nextAt = null;
        var inFlight = "";
        IReadOnlySet<Guid> inFlightCrew = new HashSet<Guid>();
        Guid inFlightTripId = Guid.Empty;
        foreach (var i in runs.OrderBy(i => i.from))
        {
            if (i.trip is null)
            {
                // Among crew runs only the latest-ending one sets the anchor time, place, crew and
                // trip id, while the message follows the last crew run in start order.
                if (nextWhen is null || i.to > nextWhen)
                {
                    inFlightTripId = i.tripId;
                    inFlightCrew = i.crew;
                    nextAt = i.at;
                    nextWhen = i.to;
                }
                inFlight = i.at2;
                continue;
            }
            var start = SpanOf(i.trip, now).Item1;
            // Block time is at least half an hour, so an estimate of 0.2 hours counts as 0.5.
            var block = System.TimeSpan.FromHours(System.Math.Max(0.5, i.trip.EstimatedBlockHours));
            // The stop the aircraft starts this run from — the next unflown
            // occupied leg's origin; the queued trip's own origin when none.
            var runAt = i.trip.Legs.Where(l => l.Status != LegStatus.Flown && l.IsOccupied)
                .OrderBy(l => l.Sequence).FirstOrDefault()?.FromIcao ?? i.trip.OriginIcao;
            // With no earlier place known there is nothing to chain from, so crew hours are zero.
            var hours = nextAt is null ? 0d : await QueuedCrewHoursAsync(db, i.trip, nextAt, ct, inFlightCrew);
            // The same crew carries straight on; a fresh crew reports first.
            var sameCrew = new[] { i.trip.BookedCaptainId, i.trip.BookedFirstOfficerId }.OfType<Guid>()
                .All(inFlightCrew.Contains);
            DateTime ready;
            if (nextWhen is DateTime prev && nextAt is not null)
            {
                // Example: a previous end of 10:00, zero crew hours, a fresh crew with a 60-minute
                // report lead and a 1.5-hour ferry give ready 12:30; a trip starting 14:00 is then
                // held to 14:00, and a 3-hour block ends it at 17:00.
                var lead = hours + (sameCrew ? 0d : crew.ReportMinutesBeforeDeparture / 60d);
                ready = prev.AddHours(lead + await FerryHoursAsync(nextAt, runAt, a?.Type, ct));
            }
            else
                ready = start;
            if (ready < start) ready = start;
            nextWhen = ready + block;
            inFlightCrew = i.crew;
            inFlightTripId = i.tripId;
            // The next place is the arrival of the last unflown leg, or the trip's destination
            // when every leg is completed, and it becomes the ferry origin for the following
            // queued run.
            nextAt = i.trip.Legs.Where(l => l.Status != LegStatus.Flown)
                .OrderBy(l => l.Sequence).LastOrDefault()?.ToIcao ?? i.trip.DestinationIcao;
            inFlight = string.Create(Inv, $"{aircraft} is queued for {Itinerary.Route(i.trip, " → ")} until about " +
                       $"{nextWhen:ddd dd MMM HH:mm}Z, at {nextAt}");
        }
        return nextWhen is DateTime q && nextAt is not null ? (q, nextAt, inFlight, inFlightCrew, inFlightTripId) : null;
    }
}
