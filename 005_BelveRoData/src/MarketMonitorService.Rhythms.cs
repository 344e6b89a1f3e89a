/*
 * Builds the market monitor's rhythm view from the board's per-region rhythms and the open board
 * trips read from the database. Trips are kept only if their region has a rhythm. Their departure
 * and posting times, at the region's solar time, are then counted by weekday and by hour. It also
 * makes headline figures from the rhythms and ranks regions by busy factor to pick the busiest and
 * quietest.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>The monitor's rhythm view: each region's season, demand and busyness, and when the open board jobs depart and were posted.</summary>
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    public static async Task<MonitorRhythm?> RhythmsAsync(CharterBoardService board, CancellationToken ct, SaveDbContext db)
    {
        var rhythms = await board.RhythmsAsync(ct);
        // With no rhythms there is nothing to show, so null is returned before the trips are
        // queried.
        if (rhythms.Count == 0) return null;
        var byId = rhythms.ToDictionary(r => r.Region.Id);
        var open = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Open && t.RegionId != null && !t.IsFreelance
                && !t.DirectToPlayer && t.TenderKind == TenderKind.None)
            .Select(t => new { RegionId = t.RegionId!, t.PostedUtc, t.DepartureWindowStartUtc })
            .ToListAsync(ct);
        // Drops open trips whose region has no rhythm, so jobs and the "Open jobs placed" count
        // cover only regions shown elsewhere.
        var jobs = open
            .Where(j => byId.TryGetValue(j.RegionId, out _))
            .Select(j => (Posted: WorldRhythm.Local(j.PostedUtc, byId[j.RegionId].Longitude),
                Departure: WorldRhythm.Local(j.DepartureWindowStartUtc, byId[j.RegionId].Longitude))).ToList();

        var dayOrder = new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        };
        var hourOrder = Enumerable.Range(0, 24).ToList();
        // Regions are grouped by shade. A shade no region has is read as zero, and shade 2 falls
        // in neither the busier nor the quieter count.
        var shadeCounts = rhythms.GroupBy(r => r.Busy.Shade).ToDictionary(g => g.Key, g => g.Count());

        var figures = new List<MonitorFigure>
        {
            new("Season", Spread(rhythms.Select(r => r.Season)),
                $"{rhythms.Count(r => r.Season >= 1.03):N0} regions in season, {rhythms.Count(r => r.Season <= 0.97):N0} out of it"),
            new("Demand index", Spread(rhythms.Select(r => r.Index)), "worldwide × each region's own, within its bounds"),
            new("Today's postings", Spread(rhythms.Select(r => r.Day)), "each region's working day and holidays, at its solar time"),
            new("Busy this month", $"{shadeCounts.GetValueOrDefault(3) + shadeCounts.GetValueOrDefault(4):N0} busier, {shadeCounts.GetValueOrDefault(0) + shadeCounts.GetValueOrDefault(1):N0} quieter",
                $"of {rhythms.Count:N0} regions, the map's five shades"),
            new("Open jobs placed", jobs.Count.ToString("N0", Us), "the departures and postings below, at their region's solar time")
        };

        var ranked = rhythms.OrderByDescending(r => r.Busy.Factor).ToList();
        // The tail starts at index 8 or later, so no region is listed twice. With 20 regions the
        // rows are indices 0–7 and 12–19. With 10 they are 0–9. With 5 there are only the five
        // from the top.
        var extremes = ranked.Take(8).Concat(ranked.Skip(Math.Max(8, ranked.Count - 8))).ToList();

        return new MonitorRhythm(
            figures,
            Bars(jobs.Select(j => j.Departure.DayOfWeek), dayOrder, DayName),
            Bars(jobs.Select(j => j.Departure.Hour), hourOrder, HourName),
            Bars(jobs.Select(j => j.Posted.DayOfWeek), dayOrder, DayName),
            Bars(jobs.Select(j => j.Posted.Hour), hourOrder, HourName),
            [.. extremes
                .Select(r => new MonitorRegionRow(r.Region.Name, r.Season, r.Index, r.Day, r.Busy.Factor, string.Join("; ", r.Busy.Reasons)))]);
    }
}
