/*
 * Finds which rental day the landing falls in, reads that day's per-flight and day-end rental
 * ledger lines, and works out how much of the day-end minimum the flights covered. That amount is
 * credited to the renter and debited to the owner at the day's end. Changes are only added to the
 * context and never saved here.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <inheritdoc cref="IFleetService" />
public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// Gives back the part of the current day's minimum rental charge that the hours flown that day
    /// already covered, and takes it back from the owning company.
    /// </summary>
    internal static async Task RefundCharterTimeAsync(Aircraft a, AircraftRental r, decimal charge, DateTime landed, SaveDbContext db, CancellationToken ct)
    {
        if (charge <= decimal.Zero || landed < r.StartedUtc)
            return;

        // Example: a rental started 08:00 and landed two days and six hours later gives day 2,
        // which spans start plus 2 days to start plus 3 days.
        var day = (int)Math.Floor((landed - r.StartedUtc).TotalDays);
        var from = r.StartedUtc.AddDays(day);
        var to = r.StartedUtc.AddDays(day + 1);
        // Only days inside the paid-through period are handled.
        if (to > r.PaidThroughUtc)
            return;

        var prefix = DayLine(day + 1, a.Registration);
        var flights = db.FlightLogs.Where(l => l.AircraftId == a.Id).Select(l => l.Id);
        // This takes the aircraft's flight lines within the day and the prefixed lines stamped at
        // the day's end. Earlier refunds count among the day-end lines, so a repeat call gives
        // nothing back twice.
        var already = await db.LedgerEntries
            .Where(e => e.CompanyId == r.CompanyId && e.Category == LedgerCategory.AircraftRental
                && ((e.OccurredUtc >= from && e.OccurredUtc < to
                        && e.FlightLogId != null && flights.Contains(e.FlightLogId.Value))
                    || (e.OccurredUtc == to && e.FlightLogId == null
                        && e.Description.StartsWith(prefix))))
            .Select(e => new { e.OccurredUtc, e.Amount })
            .ToListAsync(ct);

        var flown = charge - already.Where(e => e.OccurredUtc != to).Sum(e => e.Amount);
        var back = -already.Where(e => e.OccurredUtc == to).Sum(e => e.Amount);
        // The Min never picks back, so the refund is back less the uncovered shortfall: rate 500,
        // flown 450 and back 200 give 150.
        var refund = Math.Min(back, back - Math.Max(decimal.Zero, r.DailyRate - flown));
        if (refund <= decimal.Zero)
            return;

        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = r.CompanyId,
            OccurredUtc = to,
            Category = LedgerCategory.AircraftRental,
            Amount = refund,
            Description = prefix + " the daily minimum given back for hours flown that day (" + Usd.Text(refund) + ")",
        });
        // Without an owning company, only the renter's credit is added.
        if (r.OwnerCompanyId is not { } owner)
            return;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = owner,
            OccurredUtc = to,
            Category = LedgerCategory.RentalIncome,
            Amount = -refund,
            Description = prefix + " the daily minimum given back for hours flown that day",
        });
        r.Paid -= refund;

        // Only the Company filter is skipped, so an aircraft belonging to another company is still
        // found.
        var hulk = await db.Aircraft.IgnoreQueryFilters(["Company"])
                .SingleOrDefaultAsync(x => x.Id == r.OwnerAircraftId, ct);
        if (hulk is not null)
            hulk.RentalEarned -= refund;
    }
}
