/*
 * Gathers per-company ranking inputs across every company in the given id list: on-time results of
 * settled trips and per-flight block-hour, landing and positioning data. Each method runs one
 * read-only query over a time window, projects only the columns it uses, then groups the rows in
 * memory into a dictionary keyed by company id. Companies with no qualifying rows are absent from
 * the result rather than mapped to empty lists.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>
/// <para>
/// Computes the CEO Ranking measures.
/// Reads every contributing entity UNFILTERED by tenant — the page is
/// conglomerate-wide — and groups by the owning company. Every query carries the
/// window clause: no filter when both edges are null; a bound edge uses its
/// own timestamp (settled/block-in) with its own half-open edge, the other
/// timestamp non-null by definition.
/// </para>
/// <para>
/// Each method issues one query (measure-relevant columns only) for the in-window
/// qualifying rows and returns a map per company id (absent → zeros), the shape
/// every rollup that composes rankings wants. A tenant-scoped caller filters the
/// returned map — the page's sanctioned act — while a composing rollup inherits
/// the global shape.
/// </para>
/// </summary>
public sealed partial class RankingService : IRankingService
{
    /// <summary>
    /// Cost performance: settled trips that are neither ferry, freelance
    /// nor subchartered; per trip its id and whether it was on time (neither
    /// departed late nor arrived late).
    /// </summary>
    public static async Task<Dictionary<Guid, List<(Guid TripId, bool OnTime)>>> CostPerformanceAsync(
        SaveDbContext db,
        List<Guid> ids,
        DateTime? from,
        DateTime? until,
        CancellationToken ct = default)
    {
        // The filter named "Company" is lifted so rows of every listed company are read. The
        // window is half-open on SettledUtc: a null edge is unbounded, a trip settled exactly at
        // until falls outside, and one settled exactly at from falls inside. Trips without a
        // company are excluded, and an empty ids list yields an empty map.
        var trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.CompanyId != null && ids.Contains(t.CompanyId.Value)
                     && t.Status == TripStatus.Completed && t.SettledUtc != null
                     && !t.IsFerry && !t.IsFreelance && t.SubcharterId == null
                     && (from == null || t.SettledUtc >= from)
                     && (until == null || t.SettledUtc < until))
            .Select(t => new
            {
                t.Id, t.CompanyId, t.DepartedLate, t.ArrivedLate
            }).ToListAsync(ct);

        // The null-forgiving CompanyId is sound because the query kept only non-null ids. A trip
        // counts as on time only when both late flags are false, so one that departed late but
        // arrived on time is false.
        return trips.GroupBy(t => t.CompanyId!.Value)
            .ToDictionary(g => g.Key,
                g => g.Select(t => (t.Id, !t.DepartedLate && !t.ArrivedLate)).ToList());
    }

    /// <summary>
    /// Fleet utilisation: completed, non-synthetic flights with both block
    /// times; per flight its active block hours, touchdown vertical speed,
    /// bounces and whether it was a positioning flight.
    /// </summary>
    public static async Task<Dictionary<Guid, List<(double BlockHours, double? Touchdown, int Bounces, bool Positioning)>>>
        FleetUtilisationAsync(
            SaveDbContext db,
            List<Guid> ids,
            DateTime? from,
            DateTime? until,
            CancellationToken ct = default)
    {
        // The window uses BlockInUtc, so a flight that blocked out before from but in after it
        // counts. Both block times must be present for the active-hours calculation below.
        var flights = await db.FlightLogs.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(f => ids.Contains(f.CompanyId)
                     && f.Outcome == FlightOutcome.Valid
                     && !f.IsSynthetic
                     && f.BlockOutUtc != null && f.BlockInUtc != null
                     && (from == null || f.BlockInUtc >= from)
                     && (until == null || f.BlockInUtc < until))
            .Select(f => new
            {
                f.CompanyId, f.BlockOutUtc, f.BlockInUtc, f.PausedSeconds, f.InterruptedSeconds,
                f.TouchdownVerticalSpeedFpm, f.Bounces, f.Purpose
            }).ToListAsync(ct);

        // A detached FlightLog carrying only the projected block times and paused and interrupted
        // seconds lets the shared ActiveBlockHours calculation run without loading full rows;
        // positioning is true only for that purpose value.
        return flights.GroupBy(f => f.CompanyId)
            .ToDictionary(g => g.Key,
                g => g.Select(f => (
                    FlightCosts.ActiveBlockHours(new FlightLog
                    {
                        DepartureIcao = "",
                        BlockOutUtc = f.BlockOutUtc,
                        BlockInUtc = f.BlockInUtc,
                        PausedSeconds = f.PausedSeconds,
                        InterruptedSeconds = f.InterruptedSeconds
                    }),
                    f.TouchdownVerticalSpeedFpm, f.Bounces, f.Purpose == FlightPurpose.Delivery)).ToList());
    }
}
