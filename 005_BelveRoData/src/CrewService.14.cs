/*
 * Turns the hired crew list into roster rows by reading duty periods, active flight legs and
 * operator names from the database with one query each, then computing the per-member figures in
 * memory. The same Now value feeds every calculation, so all rows share one reference instant.
 * Leaving dates still outside the notice window are cleared on the passed-in members themselves,
 * before the rows are built.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <inheritdoc cref="ICrewService"/>
public sealed partial class CrewService : ICrewService
{
    public async Task<IReadOnlyList<CrewView>> ListAsync(IReadOnlyList<CrewMember> hired, SaveDbContext db, CancellationToken ct)
    {
        // An empty list returns at once, so no query runs.
        if (hired.Count == 0)
        {
            return [];
        }

        var now       = Now;
        var types     = await TypesAsync(db, ct);
        var ids       = hired.Select(c => c.Id).ToList();
        // Only duties ending within the last 400 days are loaded, so older ones never reach the
        // fatigue calculations.
        var since     = now.AddDays(-400);
        var duties    = (await db.CrewDuties.AsNoTracking()
            .Where(d => ids.Contains(d.CrewMemberId) && d.EndUtc > since)
            .ToListAsync(ct)).ToLookup(d => d.CrewMemberId);
        // A leg counts for a member who holds any of its four seats, and cancelled or reported
        // legs are left out.
        var legs      = await db.CrewLegs.AsNoTracking()
            .Where(l => l.Phase != (int)FlightLegPhase.Cancelled
                     && l.Phase != (int)FlightLegPhase.Reported
                     && (ids.Contains(l.CaptainId)
                         || (l.FirstOfficerId != null && ids.Contains(l.FirstOfficerId.Value))
                         || (l.ReliefPilotId != null && ids.Contains(l.ReliefPilotId.Value))
                         || (l.ReliefPilot2Id != null && ids.Contains(l.ReliefPilot2Id.Value))))
            .OrderBy(l => l.PlannedReportUtc)
            .ToListAsync(ct);

        var dutyOptions = _crewOptions.Ai.Duty;

        // The names of the operators the hires came with, fetched in one query
        // rather than one lookup apiece.
        var cameFrom = hired.Select(c => c.CameWithOperatorId).OfType<Guid>().Distinct().ToList();
        var operatorNames = cameFrom.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Operators.AsNoTracking()
                .Where(o => cameFrom.Contains(o.Id))
                .ToDictionaryAsync(o => o.Id, o => o.Name, ct);

        // A missing crew setting falls back to a thirty-day notice period; a leaving date
        // further off than that is not shown yet.
        var noticeDays = _acquisitionOptions?.Crew.NoticeDays ?? 30;
        foreach (var c in hired)
        {
            // With a 30-day notice period, a leaving date 45 days away is cleared, while one 20
            // days away stays.
            if (c.LeavesUtc is DateTime leaves && now < leaves.AddDays(-noticeDays))
            {
                c.LeavesUtc = null;
            }
        }

        IReadOnlyList<CrewView> views = hired.Select(crew =>
        {
            var mine     = duties.Contains(crew.Id) ? duties[crew.Id] : [];
            var myLegs   = legs.Where(l => CrewService.Crews(l, crew.Id));
            var planned  = CrewFatigue.Duty(mine, now);

            // The unavailable flag is true only while now is before UnavailableUntilUtc. A null
            // operator name means either none was recorded or none matched.
            return CrewView.From(crew,
                CrewService.Station(crew, types, now),
                crew.CameWithOperatorId is Guid cameWith ? operatorNames.GetValueOrDefault(cameWith) : null,
                planned.Hours,
                CrewFatigue.Hours(mine, now, FlightHours.Forward),
                now < crew.UnavailableUntilUtc,
                CrewFatigue.Standing(planned, CrewService.Scheduled(myLegs, now)),
                CrewFatigue.Rest(mine, now) > 0,
                dutyOptions.ToMinutes(planned.Required));
        }).ToList();

        return views;
    }
}
