/*
 * Builds arrival statistics for each FBO still owned, ordered by acquisition time: today's player
 * and NPC counts, this month's player total and the busiest logged day. Stations load first, then
 * all their day rows in one query, and the grouping and ranking run in memory.
 */
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// FBOs, fuel revenue and hangar rentals.
/// </summary>
public sealed partial class FacilityService : IFacilityService
{
    /// <inheritdoc/>
    public async Task<IReadOnlyList<FboArrivalStats>> ArrivalsAsync(CancellationToken ct = default)
    {
        // With arrivals disabled in the facility options, the log is empty and the database is
        // never opened.
        if (!_options.Arrivals.Enabled) return [];
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Only yours. FBOs sold off the books no longer show their logged traffic.
        var fbos = await db.OwnedFbos.AsNoTracking()
            .Where(o => o.SoldUtc == null).OrderBy(o => o.AcquiredUtc)
            .Select(o => new { o.Id, o.FboId, o.AirportIcao, o.Name }).ToListAsync(ct);
        if (fbos.Count == 0) return [];
        List<string> ids = [.. fbos.Select(o => o.FboId)];
        List<FboArrivalDay> days = await db.FboArrivalDays.AsNoTracking()
            .Where(d => ids.Contains(d.FboId)).ToListAsync(ct);
        DateOnly today = DateOnly.FromDateTime(Now);
        // First of the current month: on the 14th, days from the 1st through today count toward
        // the monthly player total.
        DateOnly month = new(today.Year, today.Month, 1);
        return [.. fbos.Select(o =>
        {
            List<FboArrivalDay> mine = days.Where(d => d.FboId == o.FboId).ToList();
            // The FboId and Day key allows at most one row per station per day, so t is today's
            // row or null.
            FboArrivalDay? t = mine.FirstOrDefault(d => d.Day == today);
            // Zero-traffic days are skipped and ties go to the later day. Totals of 3+2 and 4+1
            // both make 5, so the newer row wins. With no such rows, the peak is 0 and the day is
            // null.
            FboArrivalDay? last = mine.Where(d => d.Players + d.Npc > 0)
                .OrderByDescending(d => d.Players + d.Npc).ThenByDescending(d => d.Day).FirstOrDefault();
            return new FboArrivalStats(o.Id, o.FboId, o.AirportIcao, o.Name,
                t?.Players ?? 0, t?.Npc ?? 0, mine.Where(d => d.Day >= month).Sum(d => d.Players),
                last is null ? 0 : last.Players + last.Npc, last?.Day);
        })];
    }
}
