/*
 * Picks up to count captains for a trip from active crew who are rated on the type and are not
 * excluded. Open legs and queued trips first sort pilots into busy near
 * the duty window, free later, or expected at an arrival airport. Logged duties then decide who is
 * rested by duty start. The result is sorted by not busy, rested, salaried contract and name.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<List<CrewMember>> CaptainsForAsync(Trip trip,
        IReadOnlySet<Guid> exclude, AircraftType type,
        IReadOnlyList<AircraftType> types, DateTime judgedAt,
        (DateTime Start, DateTime Finish) duty, IReadOnlyList<Guid> held,
        string atIcao, IReadOnlySet<Guid>? thereWith, SaveDbContext db,
        Guid aircraftId, int count, CancellationToken ct = default)
    {
        var now = Now;
        var release = Ai.Duty.ReleaseMinutes;
        // Widens the clash window by the longer augmented rest period, so a leg reporting soon
        // after this duty finishes still marks the pilot busy.
        var headroom = TimeSpan.FromHours(Math.Max(Ai.Duty.Augmented.RestAfterHours,
            Ai.Duty.Augmented.OverRestHours));
        // Stays null unless a set of pilots already there is given, so no leg or queue entry can
        // then match the preceding trip.
        var before = thereWith is null ? null
            : (await BeforeItAsync(db, trip, aircraftId, ct))?.Item5;
        var n = await QueuedNextAsync(db, trip, aircraftId, now, ct);
        var next = n is null ? new HashSet<Guid>()
            : await db.Set<TripReliefPilot>().AsNoTracking()
                .Where(r => r.TripId == n.Value)
                .Select(r => r.CrewMemberId).ToHashSetAsync(ct);
        var legs = await OpenLegs(db).AsNoTracking()
            .Where(l => l.TripId != trip.Id)
            .Select(l => new { l.TripId, l.CaptainId, l.FirstOfficerId,
                               l.ReliefPilotId, l.ReliefPilot2Id,
                               From = l.PlannedReportUtc, To = l.BlockInUtc ?? l.PlannedBlockInUtc,
                               At = l.ArrivalIcao ?? l.ToIcao })
            .ToListAsync(ct);
        var busy = new HashSet<Guid>();
        var later = new HashSet<Guid>();
        var willBeAt = new Dictionary<Guid, (DateTime At, string Icao)>();
        foreach (var l in legs)
        {
            var onLeg = new[] { l.CaptainId, l.FirstOfficerId,
                               l.ReliefPilotId, l.ReliefPilot2Id }.OfType<Guid>();
            // Release is block-in, or now if that has passed, plus release minutes: block-in 10:00
            // at now 11:00 with 30 minutes gives 11:30, free for a 12:00 duty.
            var gap = (l.To > now ? l.To : now).AddMinutes(release);
            foreach (var id in onLeg)
                if ((l.TripId == before && thereWith!.Contains(id)) || gap <= duty.Start)
                {
                    // Keeps each pilot's latest arrival.
                    if (!willBeAt.TryGetValue(id, out var at) || l.To > at.At)
                        willBeAt[id] = (l.To, l.At);
                }
                else if (l.From < duty.Finish + headroom)
                    busy.Add(id);
                else
                    later.Add(id);
        }
        // Queue holds mark the lead busy, except a lead of the preceding trip already there, or a
        // relief pilot of the next queued trip.
        foreach (var (queued, lead) in await HeldByQueuesAsync(db, trip.Id, ct))
        {
            if (queued.Id == before && thereWith!.Contains(lead))
                willBeAt[lead] = (SpanOf(queued, now).Item2, queued.DestinationIcao);
            else if (queued.Id == n && next.Contains(lead))
                later.Remove(lead);
            else
                busy.Add(lead);
        }
        // Qualification checks run in memory on the loaded active crew: rated on the type and
        // able to captain.
        var crew = (await db.Crew.Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct))
            .Where(c => CrewRules.Rated(c.Ratings, pilot?.InfoFor(type.JetCardName))
                        && CrewRules.CanCaptain(c)
                        && !exclude.Contains(c.Id))
            .ToList();
        var rested = new HashSet<Guid>();
        foreach (var c in crew)
        {
            var used = await DutySpansAsync(c.Id, trip.Id, now, db, ct);
            var restedAt = CrewDutyRules.RestedFromUtc(used.Where(d => d.StartUtc < duty.Start), Ai.Duty);
            // Rested when duties begun before duty start impose no rest or rest ends by duty start.
            if (restedAt is not { } r || r <= duty.Start)
                rested.Add(c.Id);
        }
        // Fewer than count return when candidates run short.
        return [.. crew
            .OrderBy(c => busy.Contains(c.Id) ? 1 : 0)
            .ThenBy(c => rested.Contains(c.Id) ? 0 : 1)
            .ThenBy(c => c.Contract != CrewContract.Monthly ? 1 : 0)
            .ThenBy(c => c.Name)
            .Take(count)];
    }
}
