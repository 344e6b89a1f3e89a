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
        // A leg counts for a member who holds any of its four seats, and cancelled or finished
        // legs are left out.
        var legs      = await db.CrewLegs.AsNoTracking()
            .Where(l => l.Phase != CrewLegPhase.Cancelled
                     && l.Phase != CrewLegPhase.Done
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

        // Each view is drawn by CrewViews.ToView over the duties and legs read above.
        var v = new CrewViews
        {
            ids = ids, since = since, cameFrom = cameFrom, duties = duties, legs = legs, now = now,
            dutyOptions = dutyOptions, service = this, types = types, operatorNames = operatorNames,
        };
        return hired.Select(v.ToView).ToList();
    }
}
