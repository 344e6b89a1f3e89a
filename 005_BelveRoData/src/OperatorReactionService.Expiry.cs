/*
 * Runs periodic cleanup of operator reactions. It first bulk-withdraws open reactions of folded
 * operators, then loads the remaining overdue open ones and marks them expired or lapsed. A lapsed
 * crew counter-offer also starts the crew member's notice. Tracked edits are saved together at the
 * end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using BelveRo.Core.Domain;
namespace BelveRo.Data;
public sealed partial class OperatorReactionService : IOperatorReactionService
{
    public async Task ExpireOverdueAsync(DateTime now, CancellationToken ct)
    {
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        var gone = db.Operators.Where((Operator o) => o.FoldedUtc != null).Select((Operator o) => o.Id);
        // ExecuteUpdateAsync runs straight in the database, so these rows are already Withdrawn
        // when the next query runs and are never also expired or lapsed.
        await Rows(db).Where((OperatorReaction r) => gone.Contains(r.OperatorId) && (r.Status == OperatorReactionStatus.Active || r.Status == OperatorReactionStatus.Offered)).ExecuteUpdateAsync(delegate(UpdateSettersBuilder<OperatorReaction> set)
        {
            set.SetProperty((OperatorReaction r) => r.Status, OperatorReactionStatus.Ended);
            set.SetProperty((OperatorReaction r) => r.AnsweredUtc, now);
        }, ct);
        List<OperatorReaction> list = await Rows(db).Where((OperatorReaction r) => (r.Status == OperatorReactionStatus.Active && r.UntilUtc < now) || (r.Status == OperatorReactionStatus.Offered && r.ExpiresUtc < now)).ToListAsync(ct);
        // The withdrawal is already stored, so returning early loses nothing.
        if (list.Count == 0)
        {
            return;
        }
        foreach (OperatorReaction item in list)
        {
            OperatorReactionStatus status = item.Status;
            if (status == OperatorReactionStatus.Active)
            {
                item.Status = OperatorReactionStatus.Ended;
                continue;
            }
            // Only Offered reactions reach here, overdue by ExpiresUtc rather than UntilUtc.
            item.Status = OperatorReactionStatus.Lapsed;
            if (item.Kind != OperatorReactionKind.Poach || !item.CrewMemberId.HasValue)
            {
                continue;
            }
            Guid crewId = item.CrewMemberId.Value;
            // The company query filter is bypassed, but CompanyId is still matched to the
            // reaction's company.
            CrewMember? e = await db.Crew.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync((CrewMember x) => x.Id == crewId && x.CompanyId == item.CompanyId, ct);
            // An existing leaving date is kept. With NoticeDays of 14, the crew member leaves 14
            // days after now.
            if (e != null && e.Status == CrewStatus.Hired && !e.LeavesUtc.HasValue)
            {
                e.LeavesUtc = now.AddDays(_options.Poach.NoticeDays);
            }
        }
        await db.SaveChangesAsync(ct);
    }
}
