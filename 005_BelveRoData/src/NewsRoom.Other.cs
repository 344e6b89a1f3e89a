/*
 * Another version's busiest-board section, moved here from NewsRoom.WeeklySections.cs: it sums DailyDemand over
 * save tables of airports and scenery airports by TrafficRegion, which the save does not hold.
 * This version's "Busiest board" section is TopRegionsAsync in NewsRoom.EventsAndRegions.cs.
 */
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class NewsRoom
{
    private async Task<ReportSection> RegionsSectionAsync(SaveDbContext db, int top, CancellationToken ct)
    {
        // Region demand is the sum of DailyDemand over both airport tables. Rows with no
        // TrafficRegion are skipped.
        var busiest = await db.Airports.AsNoTracking()
            .Where(a => a.TrafficRegion != null)
            .GroupBy(a => a.TrafficRegion!)
            .Select(g => new { Region = g.Key, Trips = g.Sum(a => a.DailyDemand) })
            .ToListAsync(ct);
        var realWorld = await db.SceneryAirports.AsNoTracking()
            .Where(s => s.TrafficRegion != null)
            .GroupBy(s => s.TrafficRegion!)
            .Select(g => new { Region = g.Key, Trips = g.Sum(s => s.DailyDemand) })
            .ToListAsync(ct);
        // Totals for a region that appears in both tables are added together. A region at 300 in
        // one table and 200 in the other prints "about 500 trips a day".
        var total = busiest.Concat(realWorld).GroupBy(r => r.Region)
            .Select(g => new { g.Key, Trips = g.Sum(r => r.Trips) })
            .OrderByDescending(r => r.Trips).ThenBy(r => r.Key, StringComparer.Ordinal)
            .Take(top)
            .Select(r => $"{r.Key}: about {r.Trips} trips a day")
            .ToList();
        return new ReportSection("Busiest board", total);
    }
}
