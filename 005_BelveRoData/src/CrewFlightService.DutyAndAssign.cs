/*
 * Moves crew-flown legs through their duty periods and landings, settles diversion decisions and
 * early closures, and manages bookings on aircraft crew queues. Duty periods are opened or
 * extended before a leg and closed at block-in with the actual block hours. A diverted trip's legs
 * wait until the decision falls due, then the trip is replanned or its open legs are cancelled.
 * Every duty lookup takes the pilot's period with the latest end time, so a period's end must
 * never be moved behind an older one.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Weather;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Opens a pilot's duty period for a leg. If the pilot's latest period is not a rest and ended less than
    /// the minimum rest before this one, that period is extended instead of starting a second one.
    /// </summary>
    private async Task DutyOnAsync(SaveDbContext db, Guid pilotId, CrewLeg leg, DateTime due, CancellationToken ct)
    {
        // The period is planned to end at the leg's planned block-in plus Ai.Duty.ReleaseMinutes;
        // with 30 release minutes, a 14:00 block-in gives 14:30.
        var release = leg.PlannedBlockInUtc.AddMinutes(Ai.Duty.ReleaseMinutes);
        // A tracked query, and this method never saves: the extended or added period is kept only
        // when the caller saves the context.
        var last    = await db.CrewDuties.Where(d => d.CrewMemberId == pilotId)
                                         .OrderByDescending(d => d.EndUtc).FirstOrDefaultAsync(ct);

        // A null latest period or a Rest period always starts a new one. With a 10-hour minimum, a
        // period ending 22:00 and a leg due 06:00 the next day (8 h) is extended.
        if (last != null
            && last.Kind != CrewDutyKind.Rest
            && (due - last.EndUtc).TotalHours < Ai.Duty.MinRestHours)
        {
            // Any non-rest period is turned into flight duty for this trip, and the pilot count
            // only grows: a two-pilot period stays at two for a one-pilot leg.
            last.Kind      = CrewDutyKind.CrewTrip;
            last.TripId    = leg.TripId;
            last.Pilots    = Math.Max(last.Pilots, leg.PilotIds.Count());
            // The end only moves later, so a period already running past this leg's release keeps
            // its end.
            if (release > last.EndUtc) last.EndUtc = release;
            return;
        }

        // A new period starts at the due time rather than at planned block-out.
        db.CrewDuties.Add(new CrewDutyPeriod
        {
            CompanyId   = leg.CompanyId,
            CrewMemberId= pilotId,
            StartUtc    = due,
            EndUtc      = release,
            Kind        = CrewDutyKind.CrewTrip,
            TripId      = leg.TripId,
            Pilots      = leg.PilotIds.Count(),
        });
    }

    /// <summary>
    /// Whether leaving at <paramref name="leaveAt"/> would take the captain's latest duty period, counted to
    /// the leg's planned block time plus release, past the maximum duty hours.
    /// </summary>
    private async Task<bool> DutyRunsOutAsync(SaveDbContext db, CrewLeg leg, DateTime leaveAt, CancellationToken ct)
    {
        // Read without tracking since nothing is changed; only leg.CaptainId's latest period is
        // checked.
        var last = await db.CrewDuties.AsNoTracking()
                                      .Where(d => d.CrewMemberId == leg.CaptainId)
                                      .OrderByDescending(d => d.EndUtc).FirstOrDefaultAsync(ct);
        // A captain with no period on record never runs out.
        if (last == null) return false;
        // A rest period, or one that ended at least the minimum rest before leaveAt, means a new
        // period would start at leaveAt, as DutyOnAsync does.
        var start = last.Kind != CrewDutyKind.Rest
                    && (leaveAt - last.EndUtc).TotalHours < Ai.Duty.MinRestHours
            ? last.StartUtc
            : leaveAt;

        // The leg keeps its planned length but starts at leaveAt: leaving 15:00 on a 2 h leg with
        // 30 release minutes ends duty at 17:30, and from a period start of 06:00 that is 11.5 h,
        // over any MaxDutyHours below 11.5.
        var dutyEnd = leaveAt + (leg.PlannedBlockInUtc - leg.PlannedBlockOutUtc) + TimeSpan.FromMinutes(Ai.Duty.ReleaseMinutes);
        return (dutyEnd - start).TotalHours > Ai.Duty.MaxDutyHours;
    }

    private async Task BlockInAsync(SaveDbContext db, CrewLeg leg, Trip trip, Aircraft jet, DateTime due, CancellationToken ct)
    {
        // The flight log is filed once; a leg that already has one is only completed.
        if (leg.FlightLogId is not { } legLogId)
        {
            // Block-in is set on the leg before the log is built from it.
            leg.BlockInUtc = due;
            // The density comes from the fuel grade FuelGrades.For picks for the jet's type under
            // economy.Fuel.
            var density  = FuelGrades.DensityLbPerGal(FuelGrades.For(jet.Type, economy.Fuel), economy.Fuel);
            var log      = CrewLegRules.FlightLogOf(leg, jet.Type.JetCardName, (double)density);

            db.FlightLogs.Add(log);
            // With FlightLogId set, a repeat call skips this branch and only completes the leg.
            leg.FlightLogId = log.Id;

            await DutyFlownAsync(db, leg, due, ct);
            // The log, the leg and the duty changes are saved together before completion, so a
            // failure after this point leaves the log filed once and only completion to retry.
            await db.SaveChangesAsync(ct);
        }

        // Value always holds here: it was either set before or just assigned.
        var completion = await trips.CompleteCrewLegAsync(leg.FlightLogId.Value, leg.TripId, ct);
        await LandAsync(leg.Id, completion, ct);
    }

    /// <summary>
    /// Closes each pilot's latest duty period at block-in plus release time, adds the leg's block hours to it
    /// and recomputes its minutes over the limit.
    /// </summary>
    private async Task DutyFlownAsync(SaveDbContext db, CrewLeg leg, DateTime blockIn, CancellationToken ct)
    {
        var pilots = leg.PilotIds.Count();
        // Block hours are zero when the leg has no block-out time; out 09:00 and in 11:15 gives
        // 2.25.
        var block  = (blockIn - leg.BlockOutUtc)?.TotalHours ?? 0;

        foreach (var id in leg.PilotIds)
        {
            // Tracked, so the edits below are saved by BlockInAsync's save that follows.
            var window = await db.CrewDuties.Where(d => d.CrewMemberId == id)
                                            .OrderByDescending(d => d.EndUtc).FirstOrDefaultAsync(ct);
            if (window == null) continue;     // never opened

            // The end is set outright, so a period stretched to the planned release is moved to
            // the actual one, earlier or later.
            window.EndUtc          = blockIn.AddMinutes(Ai.Duty.ReleaseMinutes);
            // Hours add up across the legs of one extended period, rounded to two decimals at each
            // leg.
            window.FlightHours     = Math.Round(window.FlightHours + block, 2);
            // Recomputed from the whole period with this leg's pilot count instead of added to, so
            // earlier legs are not counted twice.
            window.OverLimitMinutes= Math.Round(CrewDutyRules.OverLimitMinutes(
                new DutySpan(window.StartUtc, window.EndUtc, window.FlightHours, 0, 0), pilots, Ai.Duty));
        }
    }

    /// <summary>
    /// Settles a diverted trip's decision when it falls due: the crew flies on if the destination is no longer
    /// below its minimums, otherwise the trip ends at the field it diverted to.
    /// </summary>
    private async Task DecisionDueAsync(SaveDbContext db, CrewLeg leg, Trip trip, DateTime due, DateTime now, CancellationToken ct)
    {
        // With no diversion field there is nothing to decide, and the waiting legs go straight to
        // completion.
        if (trip.DivertedAtIcao == null) { await AfterDecisionAsync(trip.Id, ct); return; }

        var metar = await MetarAtAsync(leg.ToIcao, due, now, ct);
        // The crew presses on only when the destination's weather at the due time is not below
        // minimums; otherwise the choice is SetDown.
        var onward = !CrewLegRules.BelowMinimums(metar, Ai);
        CrewLegRules.Note(leg, due, onward
            ? $"No choice in {Ai.DiversionDecisionHours:0} h: the crew flies on to {leg.ToIcao}."
            : $"No choice in {Ai.DiversionDecisionHours:0} h, and {leg.ToIcao} is still below the crew's minimums: the trip ends at {trip.DivertedAtIcao}.");
        leg.NextMomentUtc = null;
        // Saved here because AfterDecisionAsync opens its own context and would not see these
        // changes.
        await db.SaveChangesAsync(ct);

        await trips.DecideCrewAsync(trip.Id, onward ? DiversionChoice.ContinueToDestination : DiversionChoice.EndHere, ct);
        await AfterDecisionAsync(trip.Id, ct);
    }

    /// <summary>
    /// Completes the trip's legs that were waiting on the decision, then replans the trip on its aircraft when
    /// it was set down without a diversion, or cancels whatever is still open.
    /// </summary>
    private async Task AfterDecisionAsync(Guid tripId, CancellationToken ct)
    {
        // A separate context, so callers must save their own changes before calling.
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
                                 .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip leaves its waiting legs as they are.
        if (trip == null) return;

        var now = Now;
        foreach (var l in await db.CrewLegs.Where(l => l.TripId == tripId && l.Phase == CrewLegPhase.Waiting)
                                           .ToListAsync(ct))
        {
            // A leg that never blocked in is marked done at the current time.
            var done        = l.BlockInUtc ?? now;
            l.Phase         = CrewLegPhase.Done;
            l.NextMomentUtc = null;
            l.DoneUtc       = done;
        }

        // The first leg with an aircraft, in the order the legs were loaded.
        var jetId = trip.Legs.Select(l => l.AircraftId).FirstOrDefault(x => x.HasValue);
        var jet   = jetId is { } id
            ? await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct)
            : null;
        // The completed legs are saved before replanning or cancelling begins.
        await db.SaveChangesAsync(ct);

        // Only a trip set down with no diversion field and a loaded aircraft is replanned; every
        // other case cancels what is still open.
        if (trip.Status == TripStatus.Accepted && trip.DivertedAtIcao == null && jet != null)
            await ReplanAsync(db, trip, jet, now, ct);
        else
            await CancelOpenAsync(db, tripId, ct);
        // A second save keeps what ReplanAsync or CancelOpenAsync changed.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Settles a crew trip early through the trip service, cancels its open legs and tells the company.
    /// </summary>
    private async Task SettleEarlyAsync(SaveDbContext db, Trip trip, TripSettlement settlement, DateTime due, CancellationToken ct)
    {
        // Settlement runs on the caller's context, then open legs are cancelled and both are saved
        // together.
        await trips.SettleCrewAsync(db, trip, settlement, ct);
        await CancelOpenAsync(db, trip.Id, ct);
        await db.SaveChangesAsync(ct);

        // CompanyId!.Value throws when the trip has no company, after the settlement is already
        // saved.
        Tell(trip.CompanyId!.Value, Itinerary.Route(trip, " → ") + ": " + settlement.Note, due);
    }

    /// <summary>
    /// Checks whether a booking fits an aircraft's crew queue with this crew: the queue check first, then the
    /// plan and any crew clashes over its window. Returns the problems, the warnings and the relief pilots.
    /// </summary>
    private async Task<(List<string> Problems, List<string> Warnings, IReadOnlyList<Guid> Relief)> QueueFitAsync(
        SaveDbContext db, Trip trip, Aircraft jet, Guid? captainId, Guid? foId, CancellationToken ct)
    {
        var (problems, warnings) = await ColumnProblemsAsync(db, trip, jet, captainId, foId, ct);
        // Queue problems stop the check, and without a captain no plan is made, so no relief
        // pilots are returned.
        if (problems.Count > 0 || captainId is not { } cap)
            return (problems, warnings, Array.Empty<Guid>());

        var (planProblems, span, relief) = await PlanAsync(trip.Id, jet.Id, cap, foId, ct);
        problems.AddRange(planProblems);
        // Clashes are checked only when the plan produced a window, using the plan's relief
        // pilots.
        if (span is { } window)
        {
            var clashes = await Problem(jet.Id, trip, window, CrewTakeKind.Queue, cap, foId, relief, null, db, ct);
            problems.AddRange(clashes.Select(c => c.Text));
        }

        // Warnings never block; only the problem list does.
        return (problems, warnings, relief);
    }

    /// <summary>
    /// Writes a trip's relief pilots in seat order, leaving out any already held by the queue of another
    /// aircraft. Nothing changes when the stored list is already the same.
    /// </summary>
    private static async Task HoldReliefAsync(SaveDbContext db, Trip trip, IReadOnlyList<Guid> relief, CancellationToken ct)
    {
        // Pilots held by other trips on the same aircraft are not left out.
        var others    = (await HeldByQueuesAsync(db, exceptTripId: trip.Id, ct))
                            .Where(h => h.Trip.BookedAircraftId != trip.BookedAircraftId)
                            .Select(h => h.PilotId).ToHashSet();
        var fresh     = relief.Where(p => !others.Contains(p)).ToList();

        var existing  = await db.TripReliefPilots.Where(r => r.TripId == trip.Id)
                                                 .OrderBy(r => r.Seat).ToListAsync(ct);
        // Compared in seat order against the relief order, so the same pilots in another order are
        // still rewritten.
        if (existing.Select(r => r.CrewMemberId).SequenceEqual(fresh)) return;

        // The list is replaced whole; nothing is saved here, so the caller must save.
        db.TripReliefPilots.RemoveRange(existing);
        // Seats start at 1: relief [A, B] gives A seat 1 and B seat 2.
        for (var i = 1; i <= fresh.Count; i++)
            db.TripReliefPilots.Add(new TripReliefPilot { CompanyId = trip.CompanyId!.Value,
                TripId = trip.Id, CrewMemberId = fresh[i - 1], Seat = i });
    }

    /// <summary>
    /// Takes an accepted booking out of its aircraft's crew queue. Returns null when done, or why it could not
    /// be done.
    /// </summary>
    public async Task<string?> UnassignAsync(Guid tripId, CancellationToken ct = default)
    {
        // The _game lock is held until the method returns.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Only a trip still Unstaffed can be taken off its queue.
        var trip = await db.Trips.FirstOrDefaultAsync(t => t.Id == tripId
                                                        && t.Status == TripStatus.Booked, ct);
        if (trip == null) return "That booking is no longer there.";

        await CrewQueues.ClearAsync(db, trip, ct);
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Puts a booking on an aircraft's crew queue with this crew: the fit is checked first, and any
    /// problem returns before the trip is touched. A new aircraft requotes the booking. Without a
    /// captain the trip is the player's to fly in that aircraft, and no first officer or relief is held.
    /// </summary>
    public async Task<CrewQueueResult> AssignAsync(Guid tripId, Guid aircraftId, Guid? captainId,
        Guid? firstOfficerId = null, CancellationToken ct = default)
    {
        // The _game lock is held until the method returns, so the checks and the save run as one step.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null) return new CrewQueueResult(false, ["That booking is no longer there."]);
        var jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        // The fit check needs the type, so a jet without one counts as missing.
        if (jet?.Type is null) return new CrewQueueResult(false, ["That aircraft isn't in the fleet."]);

        var (problems, warnings, relief) = await QueueFitAsync(db, trip, jet, captainId, firstOfficerId, ct);
        if (problems.Count > 0) return new CrewQueueResult(false, problems, null, warnings);

        var requoted = trip.BookedAircraftId != jet.Id
            ? await trips.RequoteForAircraftAsync(trip, jet, db, ct, true)
            : null;
        var selfFlown = captainId is null;
        trip.BookedAircraftId = jet.Id;
        trip.BookedCaptainId = captainId;
        trip.BookedFirstOfficerId = selfFlown ? null : firstOfficerId;
        trip.QueueProblem = null;
        await HoldReliefAsync(db, trip, selfFlown ? [] : relief, ct);
        await db.SaveChangesAsync(ct);

        // The retry entry and the queue notice follow only a successful save.
        _queueTries.TryRemove(trip.Id, out var dropped);
        QueueChanged(trip.CompanyId);

        var route = Itinerary.Route(trip, " → ");
        var more = requoted is null ? "" : $" {requoted}";
        if (selfFlown)
            return new CrewQueueResult(true, [], $"{route} is yours to fly in {jet.Registration}.{more}", warnings);

        var names = await db.Crew.AsNoTracking()
            .Where(c => c.Id == captainId || c.Id == firstOfficerId || relief.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var crewNames = new[] { captainId, firstOfficerId }.OfType<Guid>().Where(names.ContainsKey).Select(n => names[n]).ToList();
        var reliefNames = relief.Where(names.ContainsKey).Select(n => names[n]).ToList();
        logger.LogInformation("Queued {Route} for {Crew} in {Registration}", route, string.Join(" and ", crewNames), jet.Registration);
        var withRelief = reliefNames.Count == 0 ? "" : $", {string.Join(" and ", reliefNames)} as relief";
        return new CrewQueueResult(true, [], string.Create(QueueInv,
            $"{route} is queued for {string.Join(" and ", crewNames)}{withRelief} in {jet.Registration}. " +
            $"They take it once free, up to {Ai.QueueLeadHours:0} h before.{more}"), warnings);
    }

    /// <summary>
    /// Takes a crew trip back before its crew has left: its open crew legs are cancelled and the
    /// captain and first officer come off it, so it is the player's again. Returns null when done, or
    /// why it could not be done.
    /// </summary>
    public async Task<string?> RecallAsync(Guid tripId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var trip = await TripService.CrewTripQuery(db, tripId).FirstOrDefaultAsync(ct);
        if (trip is null) return "That trip is no longer with a crew.";
        // Once anything has blocked out, the trip is the crew's to finish.
        if (trip.FirstBlockOutUtc is not null || trip.Legs.Any(l => l.BlockOutUtc is not null))
            return "Its crew has left: the trip is theirs to finish.";
        await CancelOpenAsync(db, trip.Id, ct);
        trip.CaptainId = null;
        trip.CopilotId = null;
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// A trip's planned window; one hour long when its planned end is not after its start.
    /// </summary>
    private (DateTime, DateTime) SpanOf(Trip t, DateTime now)
    {
        var timing = TripTimings.Of(t, now, economy.Penalties);
        // A trip planned 10:00 to 10:00 gets the window 10:00 to 11:00.
        return (timing.PlannedUtc, timing.PlannedEndUtc > timing.PlannedUtc ? timing.PlannedEndUtc : timing.PlannedUtc.AddHours(1));
    }
}
