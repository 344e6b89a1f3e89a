/*
 * Reads two lists of positioning plans across all companies, then works through them in order:
 * first the plans stuck in "starting", passing each to SettleStuckAsync, then the due "planned"
 * ones, passing each to ProgressAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class PlannerService : IPlannerService
{
    public async Task<int> SweepAsync(DateTime now, CancellationToken ct)
    {
        var o = Positioning;
        // Without Positioning options the sweep returns 0 and never touches the database.
        if (o is null)
            return 0;

        var handled = 0;
        List<(Guid Id, Guid CompanyId)> stuck;
        List<(Guid Id, Guid CompanyId)> due;

        // Both lists are fully read into memory before this context is disposed, and the "Company"
        // filter is lifted so every company's plans appear.
        await using (var ign = await _saves.CreateDbContextAsync(ct))
        {
            // At 12:00 only plans last updated before 11:50 qualify, oldest first, capped at 200.
            stuck = (await ign.PositioningPlans.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(p => p.Status == "starting" && p.UpdatedUtc < now.AddMinutes(-10))
                .OrderBy(p => p.UpdatedUtc).Take(200).Select(p => new { p.Id, p.CompanyId }).ToListAsync(ct))
                .Select(p => (p.Id, p.CompanyId)).ToList();
            // With NoticeMinutes 15 and StartEarlyMinutes 5, plans due by 12:15 qualify.
            due = (await ign.PositioningPlans.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(p => p.Status == "planned" && (!o.Enabled ||
                    p.PlannedUtc <= now.AddMinutes(Math.Max(o.NoticeMinutes, o.StartEarlyMinutes))))
                .OrderBy(p => p.PlannedUtc).Take(200).Select(p => new { p.Id, p.CompanyId }).ToListAsync(ct))
                .Select(p => (p.Id, p.CompanyId)).ToList();
        }

        foreach (var (id, companyId) in stuck)
        {
            try
            {
                // The scope is disposed after each plan, so companyId applies only to this call.
                using (CompanyScope.For(companyId))
                    if (await SettleStuckAsync(id, now, ct)) handled++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation still propagates, but any other failure is logged and the loop
                // moves on.
                _logger?.LogError(ex, "The positioning plan {Plan} left starting couldn't be settled", id);
            }
        }
        foreach (var (id, companyId) in due)
        {
            try
            {
                using (CompanyScope.For(companyId))
                    if (await ProgressAsync(id, companyId, now, o, ct)) handled++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogError(ex, "The positioning plan {Plan} failed its pass", id);
            }
        }

        // Only calls that returned true are counted.
        return handled;
    }
}
