/*
 * Gathers the problems with placing an aircraft and pilots on a trip for a given span, as a list
 * of messages each paired with a flag. It loads legs of other open trips, folds them into one span
 * per trip, and checks aircraft use, shared pilots and the limit on aircraft flying at once. It
 * then walks trips the checked pilots are held on by queues, testing overlap and whether the crew
 * can reach a later trip by its latest start. For a queued take it finally looks for an earlier
 * queued trip on the same aircraft.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService {
    /// <summary>
    /// Lists what stands against taking, queueing or relieving a trip with the given aircraft and
    /// pilots over the given span: other crews' trips on the aircraft or with the same pilots, the
    /// limit on aircraft flying at once, trips the pilots are queued for, and whether the crew can
    /// still reach a later queued trip from where this one ends.
    /// </summary>
    private async Task<List<CrewClash>> Problem(Guid aircraftId, Trip trip, (DateTime Start, DateTime End) span, CrewTakeKind kind, Guid? captainId, Guid? foId, IEnumerable<Guid>? relief, string? endsAtIcao, SaveDbContext db, CancellationToken ct) {
        var clashes = new List<CrewClash>();
        // Captain and first officer are added only when set, then any relief pilots; duplicates
        // are kept.
        var ownCrew = new Guid?[] { captainId, foId }.OfType<Guid>().Concat(relief ?? []).ToList();

        var name = await db.Aircraft.AsNoTracking().Where(a => a.Id == aircraftId).Select(a => a.Registration).FirstOrDefaultAsync(ct) ?? "The aircraft";

        var now = Now;
        var own = SpanOf(trip, now).Item1;
        // A leg's end is its actual block-in when known, else the planned one.
        var legs = await OpenLegs(db).AsNoTracking().Where(l => l.TripId != trip.Id).Select(l => new { l.TripId, l.AircraftId, l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id, l.FromIcao, From = l.PlannedReportUtc, To = l.BlockInUtc ?? l.PlannedBlockInUtc }).ToListAsync(ct);
        var inAircraft = legs.Where(l => l.AircraftId == aircraftId).Select(l => l.TripId).Distinct().ToList();
        // Maps each trip with a leg on this aircraft to the start from SpanOf, which can be
        // earlier than its first leg's report time.
        var inCrew = (await db.Trips.AsNoTracking().Include(t => t.Legs).Where(t => inAircraft.Contains(t.Id)).ToListAsync(ct))
            .ToDictionary(t => t.Id, t => SpanOf(t, now).Item1);

        // Each trip becomes one span, from its earliest-reporting leg's report time and airport to
        // its latest leg end, with all aircraft and pilots used.
        var outsideCrews = legs.GroupBy(l => l.TripId).Select(g => {

            var first = g.MinBy(l => l.From)!;

            return new { g.Key, first.FromIcao, first.From, To = g.Max(l => l.To), Aircraft = g.Select(l => l.AircraftId).ToHashSet(), Pilots = g.SelectMany(l => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }).OfType<Guid>().ToHashSet() };
        }).ToList();

        foreach (var q in outsideCrews) {
            // Half-open overlap: a trip ending at 12:00 does not clash with a span starting at
            // 12:00.
            var taken = q.From < span.End && span.Start < q.To;
            if (q.Aircraft.Contains(aircraftId)) {
                // A plain take clashes with any other trip using the aircraft, whatever its time.
                if (kind == CrewTakeKind.Now) {
                    clashes.Add(new(string.Create(Inv, $"{name} is with a crew on another trip, from {q.FromIcao} until {q.To:ddd dd MMM HH:mm}Z."), false));
                    continue;
                }

                // Uses the earlier of the SpanOf start and first report time; the clash is raised
                // when that falls after this trip's own start.
                if ((inCrew.TryGetValue(q.Key, out var crewSetOff) && crewSetOff < q.From ? crewSetOff : q.From) > own) {
                    clashes.Add(new(string.Create(Inv, $"{name}'s crew trip from {q.FromIcao} on {q.From:ddd dd MMM HH:mm}Z comes after it. Use another aircraft, or recall that trip."), false));
                    continue;
                }

                if (kind != CrewTakeKind.QueuedTake) continue;

                clashes.Add(new(name + " is on another crew's trip", true));
                continue;
            }

            var onHome = q.Pilots.Intersect(ownCrew).ToList();
            // Pilots clash only if the trips overlap, or, for a queued take, if the other trip
            // starts before this span ends.
            if (onHome.Count == 0 || !taken && !(kind == CrewTakeKind.QueuedTake && q.From < span.End)) continue;

            var who = await NamesAsync(db, onHome, ct);
            clashes.Add(kind == CrewTakeKind.QueuedTake && q.From < span.End
                ? new(who + " on another crew's trip", true)
                : new(string.Create(Inv, $"{who} on a crew's trip from {q.FromIcao} until {q.To:ddd dd MMM HH:mm}Z."), false));
        }

        // A limit of zero or less turns this check off, and plain queueing never meets it.
        if (Ai.MaxAircraftFlying > 0 && kind != CrewTakeKind.Queue) {
            // Counts distinct other aircraft on overlapping trips: with a limit of 3 and
            // overlapping trips using aircraft A, B and A again, the count is 2 and nothing is
            // added.
            var inAir = outsideCrews.Where(o => o.From < span.End && span.Start < o.To)
                .SelectMany(o => o.Aircraft).Distinct().Count(a => a != aircraftId);

            if (inAir >= Ai.MaxAircraftFlying) clashes.Add(new($"{inAir} aircraft fly crew trips at its time already: the most at once is {Ai.MaxAircraftFlying}", kind == CrewTakeKind.QueuedTake));
        }

        // A take checks the whole crew, other kinds only the relief pilots.
        List<Guid> checking = kind == CrewTakeKind.Now ? ownCrew : (relief ?? []).Distinct().ToList();
        if (checking.Count > 0) {

            var crewType = await db.Aircraft.AsNoTracking().Where(a => a.Id == aircraftId).Select(a => a.Type).FirstOrDefaultAsync(ct);
            // Report minutes become hours, so 90 gives 1.5.
            var report = crew.ReportMinutesBeforeDeparture / 60d;
            // Each entry pairs a queued trip with one pilot it holds; only pilots being checked
            // remain.
            var held = (await HeldByQueuesAsync(db, trip.Id, ct)).Where(h => checking.Contains(h.Item2)).ToList();

            foreach (var group in held.GroupBy(h => h.Item1.Id)) {

                var candidate = group.First().Item1;
                var pilots = group.Select(h => h.Item2).Where(checking.Contains).Distinct().ToList();
                var (start, end) = SpanOf(candidate, now);
                var latest = TripTimings.Of(candidate, now, economy.Penalties).LatestStartUtc;

                // For a take, a queued trip on the same aircraft is judged by time and reach
                // alone, skipping the pilot checks below.
                if (kind == CrewTakeKind.Now && candidate.BookedAircraftId == aircraftId) {
                    if (start < span.End) {
                        clashes.Add(new(string.Create(Inv, $"{name} is queued for {Itinerary.Route(candidate, " → ")} on {start:ddd dd MMM HH:mm}Z first. Queue this after it, or unqueue that."), false));
                    }
                    else if (endsAtIcao is not null) {
                        var hours = await QueuedCrewHoursAsync(db, candidate, endsAtIcao, ct, ownCrew.ToHashSet()) + report;
                        var ferry = await FerryHoursAsync(endsAtIcao, candidate.OriginIcao, crewType, ct);
                        // Ending at 14:00 with 2 crew hours, 1 report hour and 1.5 ferry hours
                        // gives 18:30, past a latest start of 18:00, so a clash is added.
                        if (span.End.AddHours(hours + ferry) > latest) {
                            clashes.Add(new(string.Create(Inv, $"{name} would end at {endsAtIcao}, too far for {Itinerary.Route(candidate, " → ")} by {latest:dd MMM HH:mm}Z. Use another aircraft, or unqueue that."), false));
                        }
                    }
                    continue;
                }

                if (pilots.Count == 0) continue;

                // Uses the same half-open overlap as above.
                if (start < span.End && span.Start < end) {
                    if (kind == CrewTakeKind.Now) {
                        clashes.Add(new(string.Create(Inv, $"Queued already for {Itinerary.Route(candidate, " → ")} on {start:ddd HH:mm}Z: take it off that crew's queue first."), false));
                    }
                    else {
                        var who = await NamesAsync(db, pilots, ct);
                        clashes.Add(new(string.Create(Inv, $"{who} queued for {Itinerary.Route(candidate, " → ")} on {start:ddd HH:mm}Z."), false));
                    }
                    continue;
                }

                // Only a later trip is tested, and only when the end airport is known; the travel
                // hours plus report time must still meet its latest start.
                if (span.End <= start && endsAtIcao is not null) {
                    var idleOf = await WhereItWillBeAsync(db, candidate, ct);
                    var hours = await AirlineHoursAsync(endsAtIcao, idleOf, ct);
                    if (span.End.AddHours(hours + report) > latest) {
                        clashes.Add(new(string.Create(Inv, $"Its crew would end at {endsAtIcao}, too far for {Itinerary.Route(candidate, " → ")} by {latest:dd MMM HH:mm}Z. Choose another crew, or unqueue that."), false));
                    }
                }
            }
        }

        if (kind == CrewTakeKind.QueuedTake) {
            var outSet1 = await db.Trips.AsNoTracking().Include(t => t.Legs).Where(t => t.Id != trip.Id && t.Status == TripStatus.Open && t.BookedCaptainId != null && t.BookedAircraftId == aircraftId).ToListAsync(ct);
            // Picks the earliest-starting quoted trip with a booked captain on this aircraft that
            // starts before this span.
            var before = outSet1.Where(t => SpanOf(t, now).Item1 < span.Start).OrderBy(t => SpanOf(t, now).Item1).FirstOrDefault();
            if (before is not null) clashes.Add(new(name + " is queued for " + Itinerary.Route(before, " → ") + " first", true));
        }

        return clashes;
    }
}
