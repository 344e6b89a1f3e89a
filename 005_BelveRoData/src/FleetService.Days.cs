/*
 * Computes, for the single company's aircraft, a day-by-day record of hours flown, maintenance and
 * absence across a window ending today. One context loads the company and its aircraft, then the
 * flights, maintenance works, rentals and repositioning charges that can touch the window, all
 * without tracking. Each list is then filtered in memory per aircraft and per day, so every day
 * rescans those lists.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The Company Fleet panel's occupancy: one state per aircraft per day, over a window ending today.
/// </summary>
public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<FleetDays>> DaysAsync(int days = 30, CancellationToken ct = default)
    {
        // Days is kept between 1 and MostDays; with 7, from is today minus 6, giving seven dates
        // including today.
        days = Math.Clamp(days, 1, MostDays);
        var today = Now.Date;
        var from = today.AddDays(-(days - 1));
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        var aircraft = await db.Aircraft.AsNoTracking()
            .Where(a => a.CompanyId == company.Id)
            .Select(a => new { a.Id, a.Registration, a.RentedOutSinceUtc, a.RentedOutUntilUtc, a.RentedOutTo })
            .ToListAsync(ct);
        // With no aircraft, the remaining queries are skipped.
        if (aircraft.Count == 0) return [];
        var ids = aircraft.Select(a => a.Id).ToList();

        // Only finished flights (both block times set) count; diverted and rejected ones don't.
        var flights = await db.FlightLogs.AsNoTracking()
                .Where(f => ids.Contains(f.AircraftId)
                         && f.BlockOutUtc != null && f.BlockInUtc != null
                         && f.BlockOutUtc >= from
                         && f.Outcome != FlightOutcome.Aborted
                         && f.Outcome != FlightOutcome.Voided)
                .Select(f => new { f.AircraftId, Out = f.BlockOutUtc!.Value, In = f.BlockInUtc!.Value })
                .ToListAsync(ct);
        // Keeps works that overlap the window: finished on or after from and started by now.
        var work = await db.MaintenanceWorks.AsNoTracking()
            .Where(w => ids.Contains(w.AircraftId) && w.DoneUtc >= from && w.StartedUtc <= Now)
            .Select(w => new { w.AircraftId, w.StartedUtc, w.DoneUtc })
            .ToListAsync(ct);
        // Drops the query filter named Company, so rentals are matched on owner aircraft alone;
        // open-ended rentals are kept.
        var rentals = await db.AircraftRentals.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.OwnerAircraftId != null && ids.Contains(r.OwnerAircraftId.Value)
                     && (r.EndedUtc == null || r.EndedUtc >= from))
            .Select(r => new { AircraftId = r.OwnerAircraftId!.Value, r.StartedUtc, r.EndedUtc })
            .ToListAsync(ct);
        // Every repositioning leg charges a ledger entry in its own category; those days count as away.
        var moved = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == company.Id && e.Category == LedgerCategory.AircraftFerry && e.OccurredUtc >= from)
            .Select(e => new { e.OccurredUtc, e.Description })
            .ToListAsync(ct);

        var result = new List<FleetDays>();
        foreach (var a in aircraft)
        {
            // Away days come from the aircraft's rentals, its live rented-out span and its
            // repositioning charges.
            var off = rentals.Where(r => r.AircraftId == a.Id)
                             .Select(r => (From: r.StartedUtc, To: r.EndedUtc ?? Now))
                             .ToList();
            // The live span ends at RentedOutUntilUtc when that time has already passed, otherwise
            // at now.
            if (a.RentedOutTo != null && a.RentedOutSinceUtc is { } s)
                off.Add((s, a.RentedOutUntilUtc is { } u && u < Now ? u : Now));
            // Charges are tied to an aircraft only by its id appearing in the description text,
            // compared ordinally.
            var moves = moved.Where(e => e.Description.Contains(a.Id.ToString(), StringComparison.Ordinal))
                             .Select(e => e.OccurredUtc.Date).ToHashSet();
            var byDay = new List<FleetDay>(days);
            for (var d = from; d <= today; d = d.AddDays(1))
            {
                var end = d.AddDays(1);
                // A flight's whole duration goes to its block-out day, so out at 23:00 and in at
                // 01:30 gives 2.5 hours on the first day; negative durations count as zero.
                var hours = flights.Where(f => f.AircraftId == a.Id && f.Out >= d && f.Out < end)
                                   .Sum(f => Math.Max(0, (f.In - f.Out).TotalHours));
                // The overlap test is half-open, so work done exactly at the midnight that starts
                // d does not mark d.
                var isWork = work.Any(w => w.AircraftId == a.Id && w.DoneUtc > d && w.StartedUtc < end);
                var isGone = moves.Contains(d) || off.Any(o => o.From < end && o.To > d);
                // Hours are rounded to one decimal after summing.
                byDay.Add(new FleetDay(d, Math.Round(hours, 1), isWork, isGone));
            }
            result.Add(new FleetDays(a.Id, byDay));
        }
        return result;
    }
}
