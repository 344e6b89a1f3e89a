/*
 * Runs the operators' answers for each market region at most once per month. MonthAsync first
 * calls ExpireOverdueAsync, then reads every region's id and last answered month without tracking. It
 * passes each region that is still behind to RegenerateAsync and collects the runs that come back. A
 * failure in expiry or in one region is logged and skipped, but cancellation still propagates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// The operators' answers to the month's turn of the world, one region at a time.
///
/// <para>One region's failure is logged as a warning, and the rest carry on.</para>
/// </summary>
public sealed partial class OperatorReactionService : IOperatorReactionService
{
    public async Task<List<ReactionMonthRun>> MonthAsync(CancellationToken ct)
    {
        var ran = new List<ReactionMonthRun>();
        // When On is false, nothing runs and an empty list is returned.
        if (!On) return ran;

        // Now is read once, so expiry and every region's target month use the same instant.
        var now = Now;
        try { await ExpireOverdueAsync(now, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        { _logger.LogWarning(e, "The operators' answers' expiry failed"); }

        List<(string RegionId, DateTime? ReactionsMonthUtc)> pending;
        await using (var db = await _saves.CreateDbContextAsync(ct))
            pending = (await db.MarketRegions.AsNoTracking()
                    .Select(r => new { r.RegionId, r.ReactionsMonthUtc })
                    .ToListAsync(ct))
                .Select(r => (r.RegionId, r.ReactionsMonthUtc))
                .OrderBy(r => r.Item1, StringComparer.Ordinal).ToList();

        foreach (var (RegionId, ReactionsMonthUtc) in pending)
        {
            // Cancellation is checked between regions, so a region already started runs to its own
            // end.
            ct.ThrowIfCancellationRequested();

            // A null month means the region was never answered, so it always runs.
            if (ReactionsMonthUtc is { } month
                && OperatorLife.MonthStart(month) >= OperatorLife.TargetMonth(RegionId, now))
                continue; // answered already

            try
            {
                ran.Add(await RegenerateAsync(RegionId, now, ct));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogWarning(e, "The operators' answers failed for {Region}", RegionId);
            }
        }
        return ran;
    }
}
