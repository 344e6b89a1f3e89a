/*
 * Builds the post-flight digest by reading six untracked slices of the database over the window
 * from just after takeoff up to and including block-in. It then hands the raw sums, route strings,
 * counts and headline lists to WhileYouFlewRules.Compose for wording. The leg's trip id is read
 * first because the ledger and trip queries need it to leave the leg's own trip out. The queries
 * run one after another on the same context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// The "while you flew" ticker digest: a computation — running aggregates over the
/// company's ledger, flights, trips, and news between two log stamps — not a stored fact.
/// </summary>
internal static class CompanySince
{
    /// <summary>Whatever happened between takeoff and block-in, one pass each. <c>null</c> when
    /// either stamp is missing, block-in isn't after takeoff, or the leg reads nothing (Delivery).</summary>
    internal static async Task<WhileYouFlew?> ReadAsync(SaveDbContext db,
        FlightLog log, string? regionId, CancellationToken ct)
    {
        // Delivery legs and missing or backwards windows get no digest, and so does a leg whose
        // takeoff and block-in fall on the same instant.
        if (log.TakeoffUtc is not { } from || log.BlockInUtc is not { } to
            || to <= from || log.Purpose == FlightPurpose.Delivery)
            return null;

        var company = log.CompanyId;

        // What the company earned and spent meanwhile, split for the digest's two leads. This
        // leg's own entries, the entries of the trip it belongs to, and flight pay are left out.
        var tripId = await db.TripLegs.AsNoTracking()
            .Where(l => l.FlightLogId == log.Id).Select(l => l.TripId).FirstOrDefaultAsync(ct);
        // The window is exclusive at takeoff and inclusive at block-in. With takeoff at 10:00 and
        // block-in at 12:00, an entry at 10:00 is skipped and one at 12:00 counts. When the leg
        // belongs to no trip, tripId is null and the trip test is dropped.
        var cash = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == company
                && e.OccurredUtc > from && e.OccurredUtc <= to
                && e.FlightLogId != log.Id
                && (tripId == null || e.TripId != tripId)
                && e.Category != LedgerCategory.PilotPay
                && e.Category != LedgerCategory.PilotPay)
            .Select(e => e.Amount)
            .ToListAsync(ct);

        // Other landings inside the window, earliest first, each reduced to its two airport codes.
        var flights = await db.FlightLogs.AsNoTracking()
            .Where(f => f.CompanyId == company
                && f.Purpose != FlightPurpose.Delivery && f.Id != log.Id
                && f.BlockInUtc > from && f.BlockInUtc <= to)
            .OrderBy(f => f.BlockInUtc)
            .Select(f => new { f.DepartureIcao, f.ArrivalIcao })   // the cause chips
            .ToListAsync(ct);

        var startedTrips = await db.Trips.AsNoTracking()
            .CountAsync(t => t.CompanyId == company
                && t.AcceptedUtc > from && t.AcceptedUtc <= to
                && t.Id != tripId, ct);
        // Only trips settled as Delivered or Stranded count, so trips settled in the window with
        // any other outcome are ignored.
        var settlement = await db.Trips.AsNoTracking()
            .CountAsync(t => t.CompanyId == company
                && t.SettledUtc > from && t.SettledUtc <= to
                && t.Id != tripId
                && (t.Outcome == TripOutcome.Delivered || t.Outcome == TripOutcome.Stranded), ct);
        // The company's own news from the window, heaviest first. Detail notes (the
        // ".detail" kind suffix) are excluded.
        var headlines = await db.NewsItems.AsNoTracking()
            .Where(n => n.Scope == NewsScope.Company && n.CompanyId == company
                && n.AtUtc > from && n.AtUtc <= to
                && !n.Kind.EndsWith(".detail"))
            .OrderByDescending(n => n.Weight).ThenByDescending(n => n.Id)
            .Take(7)
            .Select(n => new { n.Headline, n.Tone })
            .ToListAsync(ct);
        // World news, and the given region's news, from the same window, heaviest first, with
        // the company filter lifted.
        var economy = await db.NewsItems.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(n => n.Scope != NewsScope.Company
                && n.AtUtc > from && n.AtUtc <= to
                && !n.Kind.EndsWith(".detail")
                && (n.Scope == NewsScope.World || (regionId != null && n.RegionId == regionId)))
            .OrderByDescending(n => n.Weight).ThenByDescending(n => n.Id)
            .Take(3)
            .Select(n => new { n.Headline, n.Tone })
            .ToListAsync(ct);

        // Ledger amounts are split by sign. For example, 500, -120 and -30 give 500 earned and 150
        // spent, and zero amounts fall in neither. A missing arrival shows as "?", and a missing
        // tone becomes an empty string.
        var whileLines = WhileYouFlewRules.Compose(
            cash.Where(a => a > 0).Sum(),
            -cash.Where(a => a < 0).Sum(),
            flights.Select(c => c.DepartureIcao + " → " + (c.ArrivalIcao ?? "?")).ToList(),
            startedTrips, settlement,
            headlines.Select(n => (n.Headline, n.Tone ?? "")).ToList(),
            economy.Select(n => (n.Headline, n.Tone ?? "")).ToList());
        // The digest carries the same takeoff and block-in stamps that bounded every query.
        return new WhileYouFlew(from, to, whileLines);
    }
}
