/*
 * Runs one region's monthly operator pass in a single short-lived context. It loads the region and
 * its unfolded operators, lets the rules pick at most one company share to answer, adds the
 * resulting reaction, and stamps the region with the target month. A region with no stamp yet is
 * only stamped. CrewApproachAsync separately returns a company's eligible crew member with the
 * most hours, or null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>The EF implementation of <see cref="IOperatorReactionService"/>: one model month in one region, one short
/// transaction.</summary>
public sealed partial class OperatorReactionService : IOperatorReactionService
{
    /// <summary>The company's crew member an operator could approach: working, salaried, hired long enough ago, and
    /// not already approached (pending, or declined or blocked within the past year).</summary>
    private async Task<CrewMember?> CrewApproachAsync(
        SaveDbContext db, Guid companyId, DateTime now, CancellationToken ct)
    {
        // With MinHiredDays of 90, anyone hired in the last 90 days is left out.
        DateTime hiredBefore = now.AddDays(-_options.Poach.MinHiredDays);
        // Declined or blocked approaches answered more than 365 days ago no longer exclude a crew
        // member.
        DateTime yearAgo = now.AddDays(-365);
        // Not run here: it stays a query and is folded into the crew query below as a subquery, so
        // both execute in one round trip.
        var approached = Rows(db)
            .Where(r => r.CompanyId == companyId
                && r.Kind == OperatorReactionKind.Poach
                && r.CrewMemberId != null
                && (r.Status == OperatorReactionStatus.Offered
                    || ((r.Status == OperatorReactionStatus.Declined || r.Status == OperatorReactionStatus.LetGo)
                        && r.AnsweredUtc > yearAgo)))
            .Select(r => r.CrewMemberId!.Value); // one per row, not a HashSet: Contains translates to SQL from this
        // Returns null when nobody passes every condition; equal hours fall back to the lowest Id,
        // so repeated calls return the same person.
        return await db.Crew.IgnoreQueryFilters(["Company"]) // the company is in the filter's chain
            .Where(c => c.CompanyId == companyId && c.Status == CrewStatus.Hired
                && c.LeavesUtc == null && c.MonthlySalary > 0 // hourly people were hired by the hour, and carry no contract to offer terms against
                && c.HiredUtc != null && c.HiredUtc <= hiredBefore
                && !approached.Contains(c.Id))
            .OrderByDescending(c => c.TotalHours).ThenBy(c => c.Id) // the most experienced come first
            .FirstOrDefaultAsync(ct);
    }

    public async Task<ReactionMonthRun> RegenerateAsync(string regionId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Throws when no region has this id, before anything is stamped.
        var region = await db.MarketRegions.SingleAsync(r => r.RegionId == regionId, ct);
        var month = OperatorLife.TargetMonth(regionId, now);

        // A region without a stamp yet is only stamped: no operator moves in its first month.
        if (region.ReactionsMonthUtc is null)
        {
            region.ReactionsMonthUtc = month;
            await db.SaveChangesAsync(ct);
            return new(regionId, null, null); // no operator moved
        }

        // Ordering by Id hands the rules the operators in the same order on every run.
        var operators = await db.Operators.Include(o => o.Fleet)
            .Where(o => o.RegionId == regionId && o.FoldedUtc == null).OrderBy(o => o.Id).ToListAsync(ct);
        ReactionMonthRun result = new(regionId, null, null);

        if (operators.Count > 0)
        {
            var shares = await CompanySharesAsync(db, regionId, operators, now, ct);
            long seed = await _seeds.SeedAsync(ct);
            // Either step may yield null, and then nothing is added and the result stays empty.
            if (OperatorReactionRules.Pick(shares, regionId, month, seed, _options) is { } pick
                && await RollAsync(db, pick.Item1, region, operators, month, pick.Item2, seed, now, ct) is { } reaction)
            {
                db.OperatorReactions.Add(reaction);
                result = new(regionId, reaction.Kind, reaction.CompanyId);
                _logger.LogInformation("{Operator} answers a company's {Share}% share in {Region}: {Kind}",
                    reaction.OperatorName, reaction.SharePercent, regionId, reaction.Kind);
            }
        }

        // Stamped whether or not a reaction was added, including when the region has no operators.
        region.ReactionsMonthUtc = month; // the month's pass is done
        // The reaction and the stamp go in one save, so neither is stored without the other.
        await db.SaveChangesAsync(ct);
        return result;
    }
}
