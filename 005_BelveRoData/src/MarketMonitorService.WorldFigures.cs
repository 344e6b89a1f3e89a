/*
 * Reads market totals for a window of recent days and passes them to WorldFigures.Of to build the
 * report. The window end is today and the start is days minus one earlier. The method sums day
 * totals per region, source and outcome, and take-up totals per money band, price band and
 * outcome. It also reads each region's demand percent. Each call opens its own context and closes
 * it when the method returns.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// SQLite-backed market rollups feeding the pure view-model builder
/// (BelveRo.Core.Market.WorldFigures). A fresh read context per call.
/// </summary>
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    /// <summary>
    /// The world figures for the last <paramref name="days"/> days, read from
    /// the save's market day totals, take-up totals and market regions.
    /// </summary>
    public async Task<WorldFiguresReport> FiguresAsync(
        int days, string[]? regions = null, CancellationToken ct = default)
    {
        // Keeps days between 1 and KeepDays, or 180 when options or KeepDays is null, so 0 becomes
        // 1 and 400 becomes 180.
        days = Math.Clamp(days, 1, Math.Max(1, _worldFigures?.KeepDays ?? 180));
        var now = (_time ?? TimeProvider.System).GetUtcNow();
        var to = WorldFigures.Day(now.UtcDateTime);
        // Both ends are inclusive, so days = 7 covers today and the six days before it.
        var from = WorldFigures.Day(now.UtcDateTime.AddDays(1 - days));

        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // In-window totals per (region, source, outcome).
        var totals = await db.MarketDayTotals.AsNoTracking()
            .Where(d => d.Day >= from && d.Day <= to)
            .GroupBy(d => new { d.RegionId, d.Source, d.Outcome })
            .Select(g => new
            {
                g.Key.RegionId,
                g.Key.Source,
                g.Key.Outcome,
                Jobs = g.Sum(d => d.Jobs),
                RevenueUsd = g.Sum(d => d.RevenueUsd),
                RepeatJobs = g.Sum(d => d.RepeatJobs),
                RepeatRevenueUsd = g.Sum(d => d.RepeatRevenueUsd)
            }).ToListAsync(ct);
        // Class is set to an empty string because class is not a grouping key.
        var marketTotals = totals.Select(r => new MarketDayTotal
        {
            RegionId = r.RegionId, Class = "", Source = r.Source, Outcome = r.Outcome,
            Jobs = r.Jobs, RevenueUsd = r.RevenueUsd,
            RepeatJobs = r.RepeatJobs, RepeatRevenueUsd = r.RepeatRevenueUsd
        }).ToList();

        // In-window take-up totals per (money band, price band, outcome).
        var all = db.MarketTakeUpTotals.AsNoTracking()
            .Where(d => d.Day >= from && d.Day <= to);
        // The grouping and sums run in the database query, and only the summed rows are loaded.
        var takeUpTotals = await all
            .GroupBy(d => new { d.MoneyBand, d.PriceBand, d.Outcome })
            .Select(g => new
            {
                g.Key.MoneyBand,
                g.Key.PriceBand,
                g.Key.Outcome,
                Jobs = g.Sum(d => d.Jobs)
            }).ToListAsync(ct);
        var takeUpRows = takeUpTotals.Select(r => new MarketTakeUpTotal
        {
            MoneyBand = r.MoneyBand, PriceBand = r.PriceBand,
            Outcome = r.Outcome, Jobs = r.Jobs
        }).ToList();

        // Each region's demand percent; the first row wins on a duplicate id.
        var end = db.MarketRegions.AsNoTracking()
            .Select(r => new { r.RegionId, r.DemandPercent });
        var demand = await end.ToListAsync(ct);
        var demandPercents = demand.GroupBy(r => r.RegionId)
            .ToDictionary(g => g.Key, g => (double)g.First().DemandPercent);

        // A null bands value or null BandWords gives an empty list. A null regions value stays
        // null, while given regions lose empty names and duplicates.
        return WorldFigures.Of(marketTotals, takeUpRows, from, to, _worldFigures,
            _money?.BandWords ?? new List<string>(),
            RegionNames(), demandPercents, regions?.Where(r => r.Length > 0).Distinct().ToList());
    }
}
