/*
 * Completes training courses whose end time has passed, then restores normal pay for active crew
 * whose pay hold has expired. Each due course is marked completed, and the trainee gains its
 * qualification and may receive a pay hold measured from the course end. The second pass
 * recomputes salary and day rate for expired holds and clears them. No save is made here; changes
 * stay tracked in db.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Hires and training, arriving, for SQLite. See <see cref="ICrewService"/>.</summary>
public sealed partial class CrewService : ICrewService
{
    /// <inheritdoc />
    public async Task CompleteTrainingAsync(SaveDbContext db, DateTime now,
        CancellationToken ct)
    {
        List<CrewTraining> arrived = await db.CrewTrainings
            .Where(t => t.Status == CrewTrainingStatus.Booked && t.EndsUtc <= now)
            .ToListAsync(ct);
        foreach (CrewTraining t in arrived)
        {
            t.Status = CrewTrainingStatus.Done;
            // Uses the scheduled end rather than now, so a late run still records the true
            // completion time.
            t.CompletedUtc = t.EndsUtc;
            CrewMember? member = await db.Crew.SingleOrDefaultAsync(x => x.Id == t.CrewMemberId, ct);
            // The course stays completed even when its member no longer exists.
            if (member is null)
                continue;
            CrewTrainingRules.Complete(member, t.Kind, t.Code);
            member.TrainingUntilUtc = null;
            // An existing hold reaching past the course end is kept. A negative PayHoldMonths
            // counts as zero, giving a hold that ends at EndsUtc, so the pass below restores pay
            // in this same call.
            if (member.Status == CrewStatus.Hired
                && !(member.PayHeldUntilUtc > t.EndsUtc))
                member.PayHeldUntilUtc =
                    t.EndsUtc.AddMonths(Math.Max(0, _crewOptions.Training.PayHoldMonths));
            _log.LogInformation("Crew training done: {Name}, {Course}", member.Name, t.Name);
        }

        // A member whose pay-hold ran out resumes here with the wage their experience earns.
        List<CrewMember> due = await db.Crew
            .Where(c => c.Status == CrewStatus.Hired && c.PayHeldUntilUtc != null
                        && c.PayHeldUntilUtc <= now)
            .ToListAsync(ct);
        if (due.Count > 0)
        {
            // Aircraft types are loaded once, and only when someone is due.
            IReadOnlyList<AircraftType> types = await TypesAsync(db, ct);
            foreach (CrewMember c in due)
            {
                (c.MonthlySalary, c.DayRate) = PayFor(CrewRules.Ratings(c.Ratings),
                    c.TotalHours, c.Service, c.Discipline, Handling(c), RoleOf(c, types), types);
                c.PayHeldUntilUtc = null;
                _log.LogInformation("{Name}'s pay after training: {Monthly:N0} USD a month",
                    c.Name, c.MonthlySalary);
            }
        }
    }
}
