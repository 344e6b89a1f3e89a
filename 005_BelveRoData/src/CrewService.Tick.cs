/*
 * Runs one crew tick inside a game scope held until the tick ends, against one company. Contract
 * crew are paid for every overdue month, and the set of crew on duty is built from dispatched
 * trips and unfinished crew legs. Quick hires off duty and past their end time are marked
 * departed, and their queued work and copilot seats are cleared. All changes are saved together,
 * and the collected notes are journalled only after that save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// One crew tick: monthly pay for contract crew, release of quick hires whose
/// time is up and who are not on duty, then the journal entries for the tick.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    public async Task TickAsync(CancellationToken ct)
    {
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saves.CreateDbContextAsync(ct);

        // SingleOrDefault throws if there is more than one company; with none, the tick does
        // nothing.
        var co = await db.Companies.SingleOrDefaultAsync(ct);
        if (co is null)
        {
            return;
        }

        // Taken once so that pay, release and catch-up all judge against the same instant.
        var now = Now;

        // 1) Monthly pay.
        var monthlyCrew = await db.Crew
            .Where(c => c.Status == CrewStatus.Hired
                     && c.Contract == CrewContract.Monthly
                     && c.NextPayUtc <= now)
            .ToListAsync(ct);

        foreach (var c in monthlyCrew)
        {
            // Each pay rolls the slip forward by a month; at most 120 slips per tick.
            var guard = 0;
            // Example: with NextPayUtc Jan 15 and now Mar 20, pay runs for Jan 15, Feb 15 and Mar
            // 15, leaving Apr 15. AddMonths clamps the day, so Jan 31 becomes Feb 28 and then
            // stays on the 28th. Slips beyond 120 stay overdue and are picked up again on the next
            // tick.
            while (c.NextPayUtc!.Value <= now && guard++ < 120)
            {
                Pay(db, co, c, c.NextPayUtc.Value, $"Salary: {c.Name}, month from {c.NextPayUtc:MMM d}");
                c.NextPayUtc = c.NextPayUtc.Value.AddMonths(1);
            }
        }

        // 2) Who is on duty: co-pilots of assigned trips with scheduled legs,
        //    relief pilots of those trips, and everyone on an active crew leg.
        var onDuty = (await db.Trips
            .Where(t => t.Status == TripStatus.Booked
                     && t.CopilotId != null
                     && t.Legs.Any(l => l.Status == LegStatus.Pending))
            .Select(t => t.CopilotId!.Value)
            .ToListAsync(ct))
            .ToHashSet();

        // Same trip filter as above, but without needing a copilot, so relief pilots of
        // copilot-less trips also count.
        var dispatched = await db.Trips
            .Where(t => t.Status == TripStatus.Booked && t.Legs.Any(l => l.Status == LegStatus.Pending))
            .Select(t => t.Id)
            .ToListAsync(ct);

        onDuty.UnionWith(await db.TripReliefPilots
            .Where(r => dispatched.Contains(r.TripId))
            .Select(r => r.CrewMemberId)
            .ToListAsync(ct));

        var activeLegs = db.CrewLegs.Where(l =>
            l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled);
        var legCrews = await activeLegs
            .Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .ToListAsync(ct);
        // Nullable seats are flattened, and OfType drops the empty ones.
        onDuty.UnionWith(legCrews
            .SelectMany(l => new[] { (Guid?)l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .OfType<Guid>());

        // 3) Quick hires whose hours are up and who are not on duty leave.
        var quickHires = await db.Crew
            .Where(c => c.Status == CrewStatus.Hired
                     && c.Contract == CrewContract.QuickHire)
            .ToListAsync(ct);

        var leavers = quickHires
            .Where(c => !onDuty.Contains(c.Id) && CrewRules.QuickHireEndsUtc(c, _crewOptions) <= now)
            .ToList();

        var payday = new List<string>();
        foreach (var c in leavers)
        {
            // The release time is the end of the hire, not now, even when the tick runs late.
            var releasedUtc = CrewRules.QuickHireEndsUtc(c, _crewOptions);
            c.Status = CrewStatus.Released;
            c.ReleasedUtc = releasedUtc;

            // Whatever notes ClearPilotAsync returns join the memo list.
            payday.AddRange(await CrewQueues.ClearPilotAsync(db, c, ct));

            _log.LogInformation("Quick hire {Name}'s {Hours} hours are up: gone",
                c.Name, _crewOptions.QuickHireHours);
        }

        // A trip left on a departed pilot is unassigned for the dispatcher to re-crew.
        if (leavers.Count > 0)
        {
            var leaverIds = leavers.Select(c => c.Id).ToList();
            // Leavers are never on duty, so only assigned trips without scheduled legs can match
            // here.
            var orphaned = await db.Trips
                .Where(t => t.Status == TripStatus.Booked && t.CopilotId != null && leaverIds.Contains(t.CopilotId.Value))
                .ToListAsync(ct);
            foreach (var t in orphaned)
            {
                t.CopilotId = null;
            }
        }

        var memos = payday.Concat(await RunAsync(db, co, now, ct)).ToList();
        await CatchUpAsync(db, co, now, ct);

        // Saving is skipped when nothing changed.
        if (db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync(ct);
        }

        // Notes are journalled only after the save succeeds. If there is no journal, the notes are
        // dropped.
        foreach (var m in memos)
        {
            _companyNews?.Add(co.Id, m, now);
        }
    }
}
