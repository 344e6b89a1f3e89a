/*
 * Runs the departures pass over a save's crew. It loads active crew with a leave date, then
 * collects the ids of those still held by a scheduled trip, by a player trip that is not boarding, or
 * by an unfinished crew leg. Everyone inside the notice window gets a warning in the news. Anyone past
 * their date who isn't held is marked Left, cleared from the queues and unseated from boarding
 * trips, with one news line per trip. Only lines that were actually posted are returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// The departures desk. Crew with a leave date get their notice in the news NoticeDays ahead, and anyone
/// who reaches the date without still holding a trip or a crew leg leaves the company. Their boarding trips
/// lose them and need another pilot.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    /// <summary>The crew work in `company`: notices for leave dates coming up, and releases for those that
    /// came due. Returns the news lines posted.</summary>
    public async Task<List<string>> RunAsync(SaveDbContext db, Company company, DateTime now, CancellationToken ct)
    {
        var posted = new List<string>();
        var crew = await db.Crew
            .Where(c => c.Status == CrewStatus.Hired && c.LeavesUtc != null)
            .ToListAsync(ct);
        // With no one leaving, nothing else is queried and the empty list is returned.
        if (crew.Count == 0) return posted;
        // notice goes out this many days before a leave date; a person is only released once they reach it
        var noticeDays = _acquisitionOptions?.Crew.NoticeDays ?? 30;
        var ids = crew.Select(c => c.Id).ToList();
        // Loads only trips that seat one of these crew as captain or copilot; both the held set
        // and the boarding releases below draw on this list.
        var activeTrips = await db.Trips
            .Where(t => (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                        && ((t.CopilotId != null && ids.Contains(t.CopilotId.Value))
                            || (t.CaptainId != null && ids.Contains(t.CaptainId.Value))))
            .ToListAsync(ct);
        var leavesOf = crew.ToDictionary(c => c.Id, c => c.LeavesUtc!.Value);
        // Every leaving person found in a captain or copilot seat of the scheduled ones among
        // those trips goes into the held set; other seat ids are dropped.
        var crewedTrips = activeTrips.Where(t => t.Status == TripStatus.Booked)
            .SelectMany(t => new[] { t.CaptainId, t.CopilotId }
                .Where(id => id.HasValue && leavesOf.ContainsKey(id.Value))
                .Select(id => id!.Value))
            .ToHashSet();
        // Pairs each leaving pilot with a boarding trip id, so that the release loop touches only
        // the trips that person sits on.
        var pastFor = activeTrips.Where(t => t.Status == TripStatus.Accepted)               // boarding trips that lose a leaving pilot
            .SelectMany(t => new[] { t.CaptainId, t.CopilotId }
                .Where(id => id.HasValue && leavesOf.ContainsKey(id.Value))
                .Select(id => (Who: id!.Value, t.Id)))
            .ToHashSet();
        crewedTrips.UnionWith((await TripService.WithPlayerAsync(db, ct)).Where(id => leavesOf.ContainsKey(id)     // the player's own hold them, too,
            && !pastFor.Any(p => p.Who == id)));                                              // unless they sit on a boarding one
        // Legs in phase Done or Cancelled are not checked; on all other legs, any of the four seats
        // holds its person.
        crewedTrips.UnionWith((await db.CrewLegs.AsNoTracking()                                 // crew on a leg still to finish are held as well
                .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled
                    && (ids.Contains(l.CaptainId) || (l.FirstOfficerId != null && ids.Contains(l.FirstOfficerId.Value))
                        || (l.ReliefPilotId != null && ids.Contains(l.ReliefPilotId.Value))
                        || (l.ReliefPilot2Id != null && ids.Contains(l.ReliefPilot2Id.Value))))
                .Select(l => new { l.TripId, l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
                .ToListAsync(ct))
            .SelectMany(l => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }
                .Where(id => id.HasValue && leavesOf.ContainsKey(id.Value))
                .Select(id => id!.Value)));
        foreach (var c in crew)
        {
            var date = c.LeavesUtc!.Value;
            // The notice goes out on every run from NoticeDays before the date onward. For
            // example, a leave date on day 40 with 30 notice days gives notices from day 10. The
            // same dedupe key is passed each time, and the line is returned only when PostAsync
            // reports it posted.
            if (now >= date.AddDays(-noticeDays) && _newswire != null)
            {
                var gone = $"{c.Name} has given notice: they leave on {date.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture)} unless you keep them";
                if (await _newswire.PostAsync(db, NewsPost.Company(company.Id, "crew.notice", gone,
                       key: $"crew.notice:{c.Id:N}") with { Tone = "Warn", Weight = 60 }, ct))
                    posted.Add(gone);
            }
            if (now < date || crewedTrips.Contains(c.Id)) continue;       // not yet due, or they still hold a trip or leg
            c.Status = CrewStatus.Released;
            c.ReleasedUtc = now;
            var cleared = await CrewQueues.ClearPilotAsync(db, c, ct);    // pull them from every queue before they go
            posted.AddRange(cleared);
            foreach (var trip in activeTrips.Where(t => pastFor.Contains((c.Id, t.Id))))              // boarding trips left without them
            {
                // Open crew flights on the trip are cancelled first, then each seat this person
                // held is emptied, so someone in both seats clears both.
                await CrewFlightService.CancelOpenAsync(db, trip.Id, ct);
                if (trip.CaptainId == c.Id) trip.CaptainId = null;
                if (trip.CopilotId == c.Id) trip.CopilotId = null;
                if (_newswire != null)
                {
                    var whole = $"{c.Name} has left: your booking {trip.OriginIcao} to {trip.DestinationIcao} needs another pilot";
                    if (await _newswire.PostAsync(db, NewsPost.Company(company.Id, "crew.left", whole,
                           key: $"crew.left:{c.Id:N}:{trip.Id:N}") with { Tone = "Warn", Weight = 60 }, ct))
                        posted.Add(whole);
                }
            }
            _log.LogInformation("{Name}, who came with a bought operator, has left", c.Name);
        }
        return posted;
    }
}
