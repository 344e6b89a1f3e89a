/*
 * Hands trips to AI crews and runs the crew legs' timed moments. HandOverCoreAsync reads the trip
 * in a short context of its own, then takes one of three paths. A booked trip with a queue reason
 * goes to AssignAsync. Otherwise a proposed or booked trip goes to trips.AcceptForCrewAsync with a
 * CommitAsync callback. Any other status is checked and committed here under _game in one save.
 * The scheduling queries all read CrewLegs.NextMomentUtc, and RunDueAsync runs due moments one at
 * a time, each under _game, pushing a failed one five minutes on.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Every pilot tied to a booked trip that has a captain: captain, first officer or relief
    /// pilot, other than on the trip being taken.
    /// </summary>
    private static async Task<List<(Trip Trip, Guid PilotId)>> HeldByQueuesAsync(SaveDbContext db, Guid? exceptTripId, CancellationToken ct)
    {
        // With exceptTripId null, the Id test never excludes a row, so every booked trip with a
        // captain is kept.
        List<Trip> queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Status == TripStatus.Booked && t.BookedCaptainId != null && t.Id != exceptTripId).ToListAsync(ct);
        List<Guid> ids = queued.Select(t => t.Id).ToList();
        // Relief pilots are read in one query for all queued trips and grouped by trip, rather
        // than one query per trip.
        List<TripReliefPilot> relief = await db.TripReliefPilots.AsNoTracking().Where(r => ids.Contains(r.TripId)).ToListAsync(ct);
        ILookup<Guid, Guid> co = relief.ToLookup(r => r.TripId, r => r.CrewMemberId);
        // Distinct works per trip only: a captain also listed as relief yields one pair, but a
        // pilot on two trips yields two. Example: captain A, no first officer, relief A and B
        // gives (t,A) and (t,B), because OfType drops the null officer.
        return queued
            .SelectMany(t => new[] { t.BookedCaptainId, t.BookedFirstOfficerId }.OfType<Guid>().Concat(co[t.Id]).Distinct().Select(p => (t, p)))
            .ToList();
    }

    public Task<CrewHandOverResult> HandOverAsync(Guid tripId, Guid aircraftId, Guid captainId, Guid? firstOfficerId = null, CancellationToken ct = default)
        => HandOverCoreAsync(tripId, aircraftId, captainId, firstOfficerId, false, ct);

    private async Task<CrewHandOverResult> HandOverCoreAsync(Guid tripId, Guid aircraftId, Guid captainId, Guid? firstOfficerId, bool queuedOnly, CancellationToken ct)
    {
        // AI crews are off on this server: nobody on the payroll to hand a trip to, whatever the
        // caller asks.
        if (!Ai.Enabled)
            return new CrewHandOverResult(false, ["AI crews are off on this server."]);

        // Stays null unless the trip is booked and this is not a queued-only take; a non-null
        // reason sends the call to the queue instead of a handover.
        string? queuedWhy = null;
        TripStatus status;
        await using (SaveDbContext peek = await saveFactory.CreateDbContextAsync(ct))
        {
            Trip? found = await peek.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
            // A missing trip counts as Proposed, so it still takes the AcceptForCrewAsync path,
            // which reports its absence.
            status = found?.Status ?? TripStatus.Open;
            if (found is not null && found.Status == TripStatus.Booked && !queuedOnly)
                queuedWhy = await CrewClashAsync(peek, found, aircraftId, captainId, firstOfficerId, ct);
        }

        // The queued-only path acts only on a trip still booked when read; anything else is
        // reported as gone.
        if (queuedOnly && status != TripStatus.Booked)
            return new CrewHandOverResult(false, ["It's no longer booked."], Gone: true);

        if (queuedWhy is not null)
        {
            // The trip is not taken; it waits its hour like any booking.
            CrewQueueResult queued = await AssignAsync(tripId, aircraftId, captainId, firstOfficerId, ct);
            IReadOnlyList<string> wn = queued.Warnings;
            // Warnings are added to the note with spaces, so the caller sees them without a
            // separate list.
            string note = wn is { Count: > 0 } ? queued.Note + " " + string.Join(" ", wn) : queued.Note;
            return new CrewHandOverResult(queued.Ok, queued.Problems, note);
        }

        // The common case goes through TripService's door (AcceptForCrewAsync).
        switch (status)
        {
            case TripStatus.Open:
            case TripStatus.Booked:
                // QueuedTake marks a take from the queue, Now a take asked for directly;
                // TakeAsync gets this kind through the callback.
                var kind = queuedOnly ? CrewFlightService.CrewTakeKind.QueuedTake : CrewFlightService.CrewTakeKind.Now;
                Func<SaveDbContext, Trip, Aircraft, Task<IReadOnlyList<string>>> commit =
                    (db, trip, jet) => TakeAsync(db, trip, jet, captainId, firstOfficerId, kind, ct);
                // The aircraft and crew tuple goes along only on a queued-only take; a direct take
                // passes null.
                AcceptResult accepted = await trips.AcceptForCrewAsync(tripId, new CrewTake(aircraftId, commit, queuedOnly ? (aircraftId, captainId, firstOfficerId) : null), ct);
                // A null trip means AcceptForCrewAsync refused or found nothing; its blockers and
                // Gone flag go straight back to the caller.
                if (accepted.Trip is null)
                    return new CrewHandOverResult(false, accepted.Blockers, Gone: accepted.Gone);

                // A trip still booked after acceptance has not flown yet, so the note tells the
                // player where to hand it to a crew later.
                if (accepted.Trip.Status == TripStatus.Booked)
                    return new CrewHandOverResult(true, [], accepted.BookedNote + " Give it to a crew from the Charter board, Booked, when it's time.");

                return new CrewHandOverResult(true, [], accepted.BookedNote);
        }

        // Any other state: checked and handed over here, in one save.
        using (await _game.EnterAsync(ct))
        {
            // The context is created inside the lock and disposed in the finally block, so every
            // early return drops unsaved changes.
            SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
            try
            {
                Trip? mine = await db.Trips.Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (mine is null) return new CrewHandOverResult(false, ["That job is no longer there."], Gone: true);
        Trip trip = mine;
                // SingleAsync expects exactly one company row in the save and throws otherwise.
                Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
                if (TripProblems(trip, company) is { Count: > 0 } problems)
                    return new CrewHandOverResult(false, problems);

                // The aircraft is the first one set on any leg. Only when no leg names one does
                // the fleet's active aircraft stand in, and the requested aircraft must match it.
                Guid? planned = trip.Legs.Select(l => l.AircraftId).FirstOrDefault(x => x.HasValue);
                Guid? firstPick = planned ?? (await FleetQueries.ActiveAircraftAsync(db, ct))?.Id;
        if (firstPick != aircraftId)
            return new CrewHandOverResult(false, ["A trip in hand goes to a crew in the aircraft it was taken with."]);

                // The aircraft's own say before the crew is set.
                Aircraft? jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        if (jet?.Type is null) return new CrewHandOverResult(false, ["That aircraft isn't in the fleet."]);
                // Aircraft checks run against Now, not any time the caller supplies.
                IReadOnlyList<string> problems2 = await BlockersAsync(db, jet, trip, Now, ct);
        if (problems2.Count > 0) return new CrewHandOverResult(false, problems2);

                IReadOnlyList<string> skill = await TakeAsync(db, trip, jet, captainId, firstOfficerId, CrewFlightService.CrewTakeKind.Now, ct);
                if (skill.Count > 0) return new CrewHandOverResult(false, skill);

                // This is reached only when the trip, aircraft and crew checks all came back
                // empty, so nothing partial is saved.
                await db.SaveChangesAsync(ct);
                return new CrewHandOverResult(true, []);
            }
            finally { await db.DisposeAsync(); }
        }
    }

    public async Task<TripSettlement> DecideAsync(Guid tripId, DiversionChoice choice, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
            try
            {
                // The check uses its own no-tracking context, disposed before the decision, so it
                // holds nothing the decision changes.
                Trip? trip = await TripService.CrewTripQuery(db, tripId).AsNoTracking().FirstOrDefaultAsync(ct);
                if (trip?.DivertedAtIcao is null)
                    return null!;
            }
            finally { await db.DisposeAsync(); }

            // The decision and AfterDecisionAsync both run while _game is still held, so no moment
            // runs between them.
            TripSettlement s = await trips.DecideCrewAsync(tripId, choice, ct);
            await AfterDecisionAsync(tripId, ct);
            return s;
        }
    }

    /// <summary>
    /// Cancels a crew trip: the trip service books its cancellation terms, its open legs are
    /// cancelled, and both are saved together. Null when the trip isn't a crew trip any more.
    /// </summary>
    public async Task<TripSettlement> CancelAsync(Guid tripId, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
            Trip? trip = await TripService.CrewTripQuery(db, tripId).FirstOrDefaultAsync(ct);
            if (trip is null)
                return null!;
            TripSettlement settlement = await trips.CancelCrewAsync(db, trip, ct);
            await CancelOpenAsync(db, trip.Id, ct);
            await db.SaveChangesAsync(ct);
            return settlement;
        }
    }

    /// <summary>
    /// weather is used when set; FallbackWeather stands in when it is null.
    /// </summary>
    private WeatherOptions Wx => weather ?? FallbackWeather;

    public async Task<DateTime?> NextDueAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        // The cast to DateTime? makes an empty table give null rather than throw. Unlike the two
        // queries below, this one keeps the context's query filters.
        return await db.CrewLegs.Where(l => l.NextMomentUtc != null).MinAsync(l => (DateTime?)l.NextMomentUtc, ct);
    }

    /// <summary>
    /// The airlines that have a moment due as of <paramref name="nowUtc"/>: the same "has one"
    /// the worker reads (next due at or behind now), per company, queries filters lifted.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> CompaniesDueAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        // Lifting the Company filter lets one call see legs of every company.
        return await db.CrewLegs.IgnoreQueryFilters(["Company"])
            .Where(l => l.NextMomentUtc != null && l.NextMomentUtc <= nowUtc).Select(l => l.CompanyId).Distinct().ToListAsync(ct);
    }

    public async Task<TimeSpan> LatestWaitAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        DateTime? oldest = await db.CrewLegs.IgnoreQueryFilters(["Company"])
            .Where(l => l.NextMomentUtc != null && l.NextMomentUtc <= nowUtc).MinAsync(l => (DateTime?)l.NextMomentUtc, ct);
        // Example: now 12:00 and the oldest due moment at 11:50 gives ten minutes; with nothing
        // due the wait is zero.
        return oldest is null ? TimeSpan.Zero : nowUtc - (DateTime)oldest;
    }

    public async Task<int> RunDueAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // The history read count restarts with each run.
        _historyReads = 0;
        int ran = 0;
        // One call runs at most 2000 moments, even if due moments keep appearing.
        for (int guard = 0; guard < 2000; guard++)
        {
            Guid? failed = null;
            using (await _game.EnterAsync(ct))
            {
                await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
                // Due moments run oldest first, with Sequence breaking ties; here the context's
                // query filters stay on.
                CrewLeg? leg = await db.CrewLegs
                    .Where(l => l.NextMomentUtc != null && l.NextMomentUtc <= nowUtc)
                    .OrderBy(l => l.NextMomentUtc).ThenBy(l => l.Sequence).FirstOrDefaultAsync(ct);
                if (leg is null)
                    break;
                try
                {
                    await AdvanceAsync(db, leg, nowUtc, ct);
                }
                catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
                {
                    // A bug or a bad read must not starve the company's moments queued behind this
                    // one: this moment waits out its backoff and the next one in the queue runs.
                    // Re-read after the rollback — the leg's own save is gone.
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, e, "Crew leg {Leg} ({From}->{To}): its {Phase} moment failed; tried again in five minutes", leg.Id, leg.FromIcao, leg.ToIcao, leg.Phase);
                    // The leg's Id and fields still read from memory after the failure; its save
                    // is gone.
                    failed = leg.Id;
                }
            }

            if (failed is Guid id)
            {
                await using SaveDbContext db2 = await saveFactory.CreateDbContextAsync(ct);
                CrewLeg? again = await db2.CrewLegs.FirstOrDefaultAsync(l => l.Id == id, ct);
                if (again is not null)
                {
                    // Example: nowUtc 12:00 sets the leg to 12:05, past the due test above, so
                    // this call moves on to the next moment instead of repeating it.
                    again.NextMomentUtc = nowUtc.AddMinutes(5);
                    await db2.SaveChangesAsync(ct);
                }
            }
            // The count includes failed moments: it records moments attempted, not moments that
            // succeeded.
            ran++;
        }
        return ran;
    }
}
