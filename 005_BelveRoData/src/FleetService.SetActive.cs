/*
 * Lets the player switch the company's active aircraft, and settles a rented aircraft's daily
 * minimum. Choose holds the scope from _game.EnterAsync and opens its own store context. It runs
 * its checks in order and returns the first refusal, and only when all pass does it write the
 * company's ActiveAircraftId. DrainRentalMinimum sums the aircraft's hire charges in a time window
 * and books any shortfall against the daily rate as the renter's charge. It then pays the owner
 * through PayOwnerAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    /// <summary>Makes the given aircraft the company's active one. Returns why it
    /// can't be chosen, or null when it was made active: it must be delivered, not
    /// leased out, not with a crew, and no trip may be in hand and no other
    /// aircraft in flight.</summary>
    public async Task<string?> SetActiveAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // The scope is held until Choose returns, so the checks and the write all happen inside
        // it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft.SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        if (aircraft is null) return "That aircraft isn't in the fleet.";
        if (aircraft.DeliveryDueUtc is not null)
            return aircraft.Registration + " hasn't been delivered yet.";
        if (RentedOutProblem(aircraft) is { } lent) return lent;
        // An accepted, non-freelance trip without a captain counts as the trip in hand, and any such
        // trip blocks the switch, whatever aircraft it uses.
        if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && !t.IsFreelance
                && t.CaptainId == null, ct))
            return "Finish your trip in hand first. Or send it back to bookings, or cancel it (Trip page).";
        // Legs that are Done or Failed no longer tie up an aircraft.
        var withCrews = db.CrewLegs
            .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => l.AircraftId);
        if (await withCrews.ContainsAsync(aircraftId, ct))
            return aircraft.Registration + " is with a crew on its trip.";
        // An aircraft flying with an open crew leg is skipped here, so only one in flight without
        // such a leg blocks the switch.
        if (await db.Aircraft.AnyAsync(a => a.InFlightSinceUtc != null
                && !withCrews.Contains(a.Id), ct))
            return "An aircraft is flying: land and park first.";
        var company = await db.Companies.SingleAsync(ct);
        company.ActiveAircraftId = aircraftId;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Active aircraft: {Registration}", aircraft.Registration);
        return null;
    }

    /// <summary>Charges the renter the part of the day's minimum that the day's hire
    /// charges fell short of, and pays the owner what the renter could cover.
    /// Returns whether the shortfall, if any, was paid in full.</summary>
    private static async Task<bool> DrainRentalMinimum(SaveDbContext db, Company company,
        Aircraft a, AircraftRental r, DateTime from, DateTime to, CancellationToken ct)
    {
        // EF cannot translate the aggregated query, so read the figures out instead
        var flights = db.FlightLogs.Where(l => l.AircraftId == a.Id).Select(l => l.Id);
        // Counts only hire charges tied to this aircraft's flight logs that fall in the window
        // from inclusive to exclusive.
        var drawn = await db.LedgerEntries.Where(e => e.Category == LedgerCategory.AircraftRental
                    && e.FlightLogId != null && flights.Contains(e.FlightLogId.Value)
                    && e.OccurredUtc >= from && e.OccurredUtc < to)
                .Select(e => e.Amount).ToListAsync(ct);
        // Hire charges are stored as negative amounts, so negating the sum gives the cover; e.g.
        // -120 and -80 give 200, and a rate of 500 leaves a shortfall of 300.
        var cover = -drawn.Sum();
        var shortfall = r.DailyRate - cover;
        if (shortfall <= 0) return true;
        var forOwner = r.OwnerCompanyId is { } renterId
            ? await RenterCoverAsync(db, company.Id, r, ct) : shortfall;
        // Days count from 1: a window opening 1.5 days after StartedUtc gives floor(1.5) + 1 = 2.
        var day = (int)Math.Floor((from - r.StartedUtc).TotalDays) + 1;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id, OccurredUtc = to,
            Category = LedgerCategory.AircraftRental, Amount = -shortfall,
            Description = cover > 0
                ? $"{DayLine(day, a.Registration)} the daily minimum ({Usd.Text(cover)} of hours flown)"
                : $"{DayLine(day, a.Registration)} the daily minimum (not flown)",
        });
        // The renter is always charged the full shortfall, but the owner gets at most forOwner;
        // e.g. a shortfall of 300 with 120 covered pays 120 and returns false.
        var paid = Math.Min(shortfall, forOwner);
        await PayOwnerAsync(db, r, paid,
            $"Rental day {day}: {a.Registration} by {company.Name}, the daily minimum{(paid < shortfall ? ", what the renter could cover" : "")}",
            to, ct);
        return paid >= shortfall;
    }
}
