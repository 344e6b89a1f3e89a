/*
 * Works out a company's loyalty tier at fuelling bases by counting the distinct days with
 * qualifying arrivals, merging rows already saved with FboUse entities added to the change tracker
 * but not yet saved. Every tier or arrival count goes through CountedAsync, which queries
 * committed uses joined to their legs and flight logs, then appends Added entries that pass the
 * same filters, using only locally tracked legs and logs. Days then collapses that list to one
 * entry per calendar date, keyed to that date's latest arrival, and the tier comes from the number
 * of days. Queries skip the "Company" query filter and match companyId explicitly instead.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

/// <summary>
/// Reads shared by <see cref="FboLoyaltyService"/> and the committed arrivals report, lifted
/// here so the two can't drift apart.
/// </summary>
internal static class FboLoyaltyReads
{
    /// <summary>
    /// Arrivals this company has at this FBO up to <paramref name="atUtc"/>, grouped by day.
    /// The first count includes arrivals at <paramref name="atUtc"/> itself; the second counts
    /// only those before it.
    /// </summary>
    internal static async Task<((int Arrivals, int TiersAs) With, (int Arrivals, int TiersAs) Before)> ArrivalsAtAsync(
        SaveDbContext db, Guid companyId, string fboId, DateTime atUtc, FboLoyaltyOptions o, CancellationToken ct, string? icao = null)
    {
        // No lower bound is passed, so all history up to atUtc is loaded; the loyalty window is
        // applied later in Count, using each day's latest arrival.
        var counted = await CountedAsync(db, companyId, fboId, icao, null, atUtc, inclusive: true, ct);
        // If the only arrival on a date is exactly at atUtc, With counts that date and Before does
        // not; an earlier arrival on the same date keeps the date in both.
        return (Count(Days(counted), atUtc, o), Count(Days(counted.Where(c => c.AtUtc < atUtc)), atUtc, o));
    }

    /// <summary>What this business has at this FBO as of <paramref name="atUtc"/>.</summary>
    internal static async Task<FboLoyaltyTier> TierWithAsync(
        SaveDbContext db, Guid companyId, string fboId, DateTime atUtc, bool counts, FboLoyaltyOptions o, CancellationToken ct, string? icao = null)
    {
        // The exclusive bound leaves out an arrival stamped exactly at atUtc; the counts flag
        // decides whether that arrival's date is added instead.
        var counted = Days(await CountedAsync(
            db, companyId, fboId, icao, FboLoyalty.WindowFrom(atUtc, o), atUtc, inclusive: false, ct));
        // With 3 earlier distinct days and none on atUtc's date, counts=true gives TierOf(4); if
        // that date is already present it stays TierOf(3), since a second arrival on one date adds
        // no day.
        return FboLoyalty.TierOf(counted.Count + (counts && !counted.ContainsKey(atUtc.Date) ? 1 : 0), o);
    }

    /// <summary>The same count for everything a business files at this airport, grouped by FBO.</summary>
    internal static async Task<Dictionary<string, FboLoyaltyTier>> TiersAtAsync(
        SaveDbContext db, Guid companyId, string? icao, DateTime now, FboLoyaltyOptions o, CancellationToken ct)
    {
        // Disabled or missing options give an empty map, not Standard entries, so callers find no
        // FBO keys at all.
        if (o is null || !o.Enabled)
        {
            return new Dictionary<string, FboLoyaltyTier>();
        }
        // Passing no fboId spans every FBO at the airport; grouping by FboId then counts distinct
        // days for each FBO on its own.
        return (await CountedAsync(db, companyId, null, icao, FboLoyalty.WindowFrom(now, o), now, inclusive: true, ct))
            .GroupBy(c => c.FboId)
            .ToDictionary(g => g.Key, g => FboLoyalty.TierOf(Days(g).Count, o));
    }

    /// <summary>
    /// The tier from the distinct days on which this business counted at this stop within the
    /// loyalty window.
    /// </summary>
    internal static async Task<FboLoyaltyTier> TierAsync(
        SaveDbContext db, Guid companyId, string fboId, DateTime now, FboLoyaltyOptions o, CancellationToken ct, string? icao = null)
    {
        // Returns Standard without touching the database when loyalty is off or no FBO is given.
        if (o is null || !o.Enabled || fboId is null)
        {
            return FboLoyaltyTier.Regular;
        }
        var counted = await CountedAsync(db, companyId, fboId, icao, FboLoyalty.WindowFrom(now, o), now, inclusive: true, ct);
        return FboLoyalty.TierOf(Days(counted).Count, o);
    }

    /// <summary>
    /// The stored arrival stand of the latest fuel use at this FBO whose leg recorded one.
    /// </summary>
    internal static Task<string?> LastStandAsync(
        SaveDbContext db, Guid companyId, string fboId, CancellationToken ct) =>
        (from u in db.FboUses.IgnoreQueryFilters(["Company"])
         where u.CompanyId == companyId && u.FboId == fboId
             && u.Kind == FboUseKind.Fuel && u.LegId != null
         join l in db.TripLegs.IgnoreQueryFilters(["Company"]).Where(l => l.ArrivalStandJson != null)
             on u.LegId equals (Guid?)l.Id
         select new { u.AtUtc, l.ArrivalStandJson })
            .OrderByDescending(x => x.AtUtc)
            .Select(x => x.ArrivalStandJson)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// This month's uses at this FBO that were waived outside a contract, committed and about
    /// to be saved.
    /// </summary>
    internal static async Task<int> FreeCleansThisMonthAsync(
        SaveDbContext db, Guid companyId, string fboId, DateTime now, CancellationToken ct)
    {
        // The month start is built in UTC from now's year and month, whatever now's Kind is.
        var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // The upper bound is exclusive, and AddMonths carries December over into January of the
        // next year.
        var next = month.AddMonths(1);
        // Waived here means nothing paid, Saved above zero and no contract, for Other uses only.
        var committed = await db.FboUses.IgnoreQueryFilters(["Company"])
            .CountAsync(u =>
                u.CompanyId == companyId && u.FboId == fboId
                && u.Kind == FboUseKind.Service
                && u.AtUtc >= month && u.AtUtc < next
                && u.Paid == 0 && u.Saved > 0 && u.ContractId == null, ct);
        // Added entities are not in the database yet, so the same predicate applied in memory
        // counts them without overlapping the saved count.
        return committed + Unsaved(db).Count(u =>
            u.CompanyId == companyId && u.FboId == fboId
            && u.Kind == FboUseKind.Service && u.AtUtc >= month && u.AtUtc < next
            && u.Paid == 0 && u.Saved > 0 && u.ContractId == null);
    }

    /// <summary>
    /// Committed arrivals first, then the ones the commit is about to save. Both count only
    /// flown legs that did not arrive where they departed.
    /// </summary>
    private static async Task<List<(string FboId, DateTime AtUtc)>> CountedAsync(
        SaveDbContext db, Guid companyId, string? fboId, string? icao, DateTime? fromUtc, DateTime atUtc, bool inclusive, CancellationToken ct)
    {
        // Only JetA uses tied to a leg can count as arrivals.
        var uses = db.FboUses.IgnoreQueryFilters(["Company"])
            .Where(u => u.CompanyId == companyId && u.Kind == FboUseKind.Fuel && u.LegId != null);
        // inclusive chooses whether a use stamped exactly at atUtc is kept.
        uses = inclusive ? uses.Where(u => u.AtUtc <= atUtc) : uses.Where(u => u.AtUtc < atUtc);
        if (fboId != null)
        {
            uses = uses.Where(u => u.FboId == fboId);
        }
        if (icao != null)
        {
            uses = uses.Where(u => u.AirportIcao == icao);
        }
        // The lower bound is exclusive, so an arrival exactly at the window start is left out.
        if (fromUtc is { } bound)
        {
            uses = uses.Where(u => u.AtUtc > bound);
        }

        // Both joins are inner, so a use whose leg or flight log is missing drops out; the filter
        // keeps flown legs only, and only where the use's airport differs from the departure
        // airport.
        var committed = (await (
            from u in uses
            join l in db.TripLegs.IgnoreQueryFilters(["Company"])
                on u.LegId equals (Guid?)l.Id
            select new { u.FboId, u.AtUtc, u.AirportIcao, l.FlightLogId }
            into x
            join f in db.FlightLogs.IgnoreQueryFilters(["Company"])
                on x.FlightLogId equals (Guid?)f.Id
            select new { x.FboId, x.AtUtc, x.AirportIcao, f.DepartureIcao, f.Outcome }
            into y
            where y.Outcome == FlightOutcome.Valid && y.DepartureIcao != y.AirportIcao
            select new { y.FboId, y.AtUtc })
            .ToListAsync(ct))
            .Select(s => (s.FboId, s.AtUtc))
            .ToList();

        // Unsaved takes a list of the Added entries first, so the loop works on that list rather
        // than on the live tracker.
        foreach (var u in Unsaved(db))
        {
            if (u.CompanyId != companyId || u.Kind != FboUseKind.Fuel || u.LegId is null)
            {
                continue;
            }
            // Every scope below is the same one the `committed` pass applies — the FBO, the
            // airport, the day, the lower bound.
            if ((inclusive ? !(u.AtUtc <= atUtc) : !(u.AtUtc < atUtc))
                || (fromUtc is not null && !(u.AtUtc > fromUtc))
                || (fboId != null && u.FboId != fboId)
                || (icao != null && u.AirportIcao != icao))
            {
                continue;
            }
            // A tracked leg with no flight log is still planning. The committed query excludes
            // those outcomes; the saved delta must use the same availability rule.
            var leg = Tracked(db, () => db.TripLegs.Local.FindEntry(u.LegId.Value)?.Entity);
            // Only locally tracked legs are looked up; a leg that is not tracked, or one without a
            // flight log, is skipped even if the database holds it.
            if (leg?.FlightLogId is not { } logId)
            {
                continue;
            }
            var log = Tracked(db, () => db.FlightLogs.Local.FindEntry(logId)?.Entity);
            if (log is not null
                && log.Outcome == FlightOutcome.Valid
                && FboLoyalty.ArrivalCounts(counts: true, departureIcao: log.DepartureIcao, arrivalIcao: u.AirportIcao))
            {
                // Pending arrivals go after the committed ones; several on one date collapse later
                // in Days.
                committed.Add((u.FboId, u.AtUtc));
            }
        }
        return committed;
    }

    /// <summary>
    /// For arrivals at 09:00 and 17:30 on the same date, the key is that date and the value is
    /// 17:30.
    /// </summary>
    private static Dictionary<DateTime, DateTime> Days(IEnumerable<(string FboId, DateTime AtUtc)> counted) =>
        counted.GroupBy(c => c.AtUtc.Date)
            .ToDictionary(g => g.Key, g => g.Max(c => c.AtUtc));

    private static (int Arrivals, int TiersAs) Count(
        Dictionary<DateTime, DateTime> days, DateTime atUtc, FboLoyaltyOptions o)
    {
        var from = FboLoyalty.WindowFrom(atUtc, o);
        // A day counts toward TiersAs when its latest arrival falls after the window start, even
        // if earlier arrivals that day fall before it.
        return (days.Count, days.Values.Count(latest => latest > from));
    }

    /// <summary>
    /// Only Added entries are read; tracked uses in other states are not folded in here.
    /// </summary>
    private static List<FboUse> Unsaved(SaveDbContext db) =>
        Tracked(db, () => db.ChangeTracker.Entries<FboUse>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity)
            .ToList());

    private static T Tracked<T>(SaveDbContext db, Func<T> read)
    {
        // Reading tracked entries must not run change detection.
        var auto = db.ChangeTracker.AutoDetectChangesEnabled;
        // With automatic detection on, ChangeTracker.Entries would run DetectChanges first;
        // switching it off keeps these reads from scanning every tracked entity.
        db.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            return read();
        }
        finally
        {
            // The earlier setting is restored even when the read throws.
            db.ChangeTracker.AutoDetectChangesEnabled = auto;
        }
    }
}
