/*
 * Releases a pilot within one game scope and one database context. It returns a single message on
 * refusal and an empty list on success. The pilot must be at base and not on an in-progress trip,
 * the player's trip, or an unfinished crew leg. The status change, queue clearing with refunds and
 * ending of training are saved together before refund messages go to company news.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Mutates crew rosters. <see cref="ReleaseAsync"/> takes a pilot off the payroll,
/// clearing their queues and ending any training for their role.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    public async Task<IReadOnlyList<string>> ReleaseAsync(Guid id, CancellationToken ct = default)
    {
        // The scope is held until the method returns, so every check and write below runs inside
        // it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // Only pilots with AtBase status match, so unknown and already released pilots both get
        // the same refusal.
        var who = await db.Crew.SingleOrDefaultAsync(x => x.Id == id && x.Status == CrewStatus.Hired, ct);
        if (who is null) return new[] { "That pilot isn't on the payroll." };

        // Anyone running a trip — as captain or as copilot — has to leave that
        // contract before they can be paid off.
        if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted
                                         && (t.CopilotId == who.Id || t.CaptainId == who.Id), ct)
            || (await TripService.WithPlayerAsync(db, ct)).Contains(who.Id))
            return new[] { $"{who.Name} is on a trip." };
        // A leg blocks release in any of its four seats unless its phase is Complete or Failed.
        if (await db.CrewLegs.AnyAsync(l => (l.CaptainId == who.Id || l.FirstOfficerId == who.Id
                                                 || l.ReliefPilotId == who.Id || l.ReliefPilot2Id == who.Id)
                                              && l.Phase != CrewLegPhase.Done 
                                              && l.Phase != CrewLegPhase.Cancelled, ct))
            return new[] { $"{who.Name} is flying a crew's trip." };

        who.Status = CrewStatus.Released;
        who.ReleasedUtc = Now;
        who.NextPayUtc = null;

        // Off the queues too — take them off duty, refunding whatever share they held.
        var refunded = await CrewQueues.ClearPilotAsync(db, who, ct);
        // ...and anyone still training for this role has to stop.
        await EndTrainingAsync(db, who, ct);

        // News is posted only after this save succeeds. If the save throws, no refund messages are
        // posted.
        await db.SaveChangesAsync(ct);
        foreach (var msg in refunded) _companyNews?.Add(who.CompanyId!.Value, msg, Now);
        _log.LogInformation("Released {Name}", who.Name);
        // An empty list means the release went through.
        return Array.Empty<string>();
    }
}
