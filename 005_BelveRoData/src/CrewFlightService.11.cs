/*
 * Queues a booked trip onto an aircraft with an optional captain and first officer, all inside a
 * per-save gate so concurrent callers are handled one at a time. The trip and aircraft are loaded
 * from one context, checked by QueueFitAsync, and any blockers end the call before anything is
 * written. On success the aircraft and crew are stamped on the trip, relief is held, everything is
 * saved together, and a status line is built from the crew names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>The outcome of <see cref="ICrewFlightService.QueueAircraftAsync"/>.</summary>
/// <param name="Blockers">Checks and faults — nothing has been recorded.</param>
/// <param name="Scheduled">The status line for the queued booking.</param>
/// <param name="Problems">Problems reported by the crew fit.</param>
public sealed record CrewQueueResult(
    bool                    Ok,
    IReadOnlyList<string>   Blockers,
    string?                 Scheduled  = null,
    IReadOnlyList<string>?  Problems   = null);

/// <summary>The queueing protocol: put a flight on the board when booked.</summary>
public sealed partial class CrewFlightService(
    IDbContextFactory<SaveDbContext>    factory,
    RequoteService                      requote,
    CrewRosterService                   crewRoster,
    SimulationSettings                  ai,
    CrewFlightOutcomeSink               outcomeSink,
    ILogger<CrewFlightService>          log) : ICrewFlightService
{
    /// <summary>Serializes queueing per save: two tabs can't both take the same crew.</summary>
    private readonly SaveGameGate _game = new();   // gate the protocol so two tabs can't both take the same crew

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public async Task<CrewQueueResult> QueueAircraftAsync(
        Guid             tripId,
        Guid             aircraftId,
        Guid?            captainId,
        Guid?            firstOfficerId,
        CancellationToken ct = default)
    {
        // The gate stays held until the method returns, so loading, fit checks and saving run as
        // one step per save.
        using var _ = await _game.EnterAsync(ct);
        await using var modCtx = await factory.CreateDbContextAsync(ct);

        var modTrip = await modCtx.Trips
                .Include(t => t.Legs)
                .FirstOrDefaultAsync(t => t.Id == tripId, ct);

        if (modTrip is null)
        {
            return new CrewQueueResult(
                Ok:       false,
                Blockers: ["That booking is no longer there."]);
        }

        var modFrame = await modCtx.Aircraft
                .Include(a => a.Type)
                .FirstOrDefaultAsync(a => a.Id == aircraftId, ct);

        // A missing aircraft and an aircraft without its loaded Type both give the same blocker,
        // because the fit check needs the type.
        if (modFrame?.Type is null)
        {
            return new CrewQueueResult(
                Ok:       false,
                Blockers: ["That aircraft isn't in the fleet."]);
        }

        var (blockers, problems, relief) = await QueueFitAsync(
            modCtx, modTrip, modFrame, captainId, firstOfficerId, ct);

        // Any blocker returns before the trip is touched, and the fit problems are still passed
        // back; on success, problems may also be non-empty.
        if (blockers.Count > 0)
        {
            return new CrewQueueResult(
                Ok:       false,
                Blockers: blockers,
                Problems: problems);
        }

        // Requote when the aircraft changes, then record the booked aircraft and crew.
        var bmRequote = modTrip.BookedAircraftId != modFrame.Id
            ? await requote.RequoteBookingAsync(modCtx, modTrip, modFrame, ct, true)
            : null;
        // With no captain the trip becomes self-flown: the first officer is cleared and no relief
        // is held, even if the fit returned some.
        var tmast              = captainId is null;
        modTrip.BookedAircraftId     = modFrame.Id;
        modTrip.BookedCaptainId      = captainId;
        modTrip.BookedFirstOfficerId = tmast ? null : firstOfficerId;
        modTrip.QueueProblem = null;

        // Relief is held on the same context so it is saved together with the crew fields in one
        // SaveChangesAsync.
        await HoldReliefAsync(modCtx, modTrip, tmast ? [] : relief, ct);
        await modCtx.SaveChangesAsync(ct);

        // Cleanup and the QueueChanged notice run only after the save succeeds.
        _queueTries.TryRemove(modTrip.Id, out var tlte);
        QueueChanged(modTrip.CompanyId);

        var tqueued = Itinerary.Route(modTrip, " → ");
        // The requote text is appended only when the aircraft changed; otherwise nothing is added.
        var tcaught = bmRequote is null ? "" : $" {bmRequote}";

        if (tmast)
        {
            return new CrewQueueResult(Ok: true, Blockers: [],
                Scheduled: $"{tqueued} is yours to fly in {modFrame.Registration}.{tcaught}",
                Problems: problems);
        }

        // A single query loads the names of the captain, first officer and relief.
        var tnames = await modCtx.Crew.AsNoTracking()
               .Where(c => (c.Id == captainId) || (c.Id == firstOfficerId)
                   || relief.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // IDs with no matching crew row are left out, so a captain "Ann" and first officer "Bo"
        // read "Ann and Bo".
        var tis       = new[] { captainId, firstOfficerId }
                .OfType<Guid>().Where(tnames.ContainsKey).Select(n => tnames[n]).ToList();
        var tcaptures = relief.Where(tnames.ContainsKey).Select(n => tnames[n]).ToList();
        log.LogInformation(
            "Queued {Route} for {Crew} in {Registration}",
            tqueued, string.Join(" and ", tis), modFrame.Registration);

        // No relief adds nothing; relief "Cy" adds ", Cy as relief".
        var tmoving = tcaptures.Count == 0 ? "" : $", {string.Join(" and ", tcaptures)} as relief";

        return new CrewQueueResult(Ok: true, Blockers: [],
            Problems:  problems,
            Scheduled: string.Create(QueueInv,
                $"{tqueued} is queued for {string.Join(" and ", tis)}{tmoving} in {modFrame.Registration}. " +
                $"They take it once free, up to {Ai.QueueLeadHours:0} h before.{tcaught}"));
    }
}
