/*
 * Ends an aircraft's lease early and explains why a rented aircraft can take no new work.
 * ReturnLeaseAsync runs a chain of refusal checks, and the first one that fails returns a list with a
 * single message; rented aircraft go to ReturnRentalAsync instead. Ledger and lease changes are
 * made only after every check passes, then saved once, so a refusal writes nothing.
 * RentalHandbackProblemAsync only reads the aircraft's open rental contract.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>EF Core implementation of <see cref="IFleetService"/>.</summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>End an aircraft's lease early. A rented aircraft goes back to its owner; early-returning a lease ends every contractual clock through EndLease.</summary>
    public async Task<IReadOnlyList<string>> ReturnLeaseAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // The game lock is held until the method returns, covering both the checks and the save.
        using var gameLock = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft
            .Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        // A missing aircraft gets past these early checks through their null tests and is refused
        // below as not leased.
        if (aircraft is not null && aircraft.InFlightSinceUtc is not null)
            return ["It's flying: land and park first."];

        if (aircraft?.Tenure == AircraftTenure.Rented)
            return await ReturnRentalAsync(db, aircraft, ct);

        if (aircraft?.Tenure == AircraftTenure.Managed)
            return ["It's its owner's aircraft, not a lease: ending the agreement hands it back."];

        if (aircraft is not null && RentedOutProblem(aircraft) is { } blocked) return [blocked];

        // Only an active Lease or LeaseToBuy loan counts, and SingleOrDefaultAsync throws if more
        // than one matches.
        var loan = aircraft is null ? null : await db.Loans.SingleOrDefaultAsync(
            l => l.AircraftId == aircraft.Id && (l.Kind == LoanKind.Lease || l.Kind == LoanKind.LeaseToBuy)
                 && l.Status == LoanStatus.Active, ct);
        if (aircraft is null || loan is null) return ["That isn't a leased aircraft."];
        if (InShopProblem(aircraft, Now) is { } laid) return [laid];

        // A wing on a trip can't be blocked and handed back in the same instant.
        var onTrips = await AircraftOnTripsAsync(db, ct);
        if (onTrips.Contains(aircraft.Id)) return ["It's on a trip."];

        // Any text from the cap check becomes the refusal message as it stands.
        if (await ManagementService.CapBlockerAsync(db, aircraft, _management, ct) is { } caps)
            return [caps];

        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        // The fee covers at most LeaseEarlyReturnMonths months. With 10 months remaining, a limit
        // of 3 and 2000 a month, the fee is 6000 and is booked as -6000. With only 2 months
        // remaining, it is 4000.
        var forfeit = Math.Min(loan.RemainingMonths, _options.LeaseEarlyReturnMonths) * loan.MonthlyPayment;
        // A zero fee, from no remaining months or no payment, adds no ledger entry.
        if (forfeit > 0)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.LeaseCharge,
                Amount = -forfeit, Description = $"Early lease return: {aircraft.Registration}",
            });
        await OpenSquawksAsync(db, company, aircraft, now,
            $"Open squawks billed at the hand-back: {aircraft.Registration}", LedgerCategory.MaintenanceWork, ct);
        EndLease(db, company, loan, aircraft, now, _options);
        // One save stores the fee, the squawk billing and the lease end together.
        await db.SaveChangesAsync(ct);

        return [];   // an ordinary outcome, not a refusal: there's nothing to say
    }

    /// <summary>Why a rented aircraft takes no new work, or null: its owner has recalled it, its rental has run past the longest allowed, or its renter can't pay its rental days.</summary>
    internal static async Task<string?> RentalHandbackProblemAsync(SaveDbContext db, Aircraft aircraft, string what,
        FleetOptions? options, DateTime now, CancellationToken ct)
    {
        // Any aircraft that isn't rented, or has no source aircraft recorded, never reports a
        // problem.
        if (aircraft.Tenure != AircraftTenure.Rented || aircraft.RentedFromAircraftId is null) return null;

        var contract = await db.AircraftRentals.AsNoTracking()
            .FirstOrDefaultAsync(r => r.AircraftId == aircraft.Id && r.EndedUtc == null, ct);
        if (contract is null) return null;

        // The checks run in order, so a recall message takes priority over the time and payment
        // reasons.
        if (contract.RecalledUtc is not null)
            return $"{aircraft.Registration}'s owner wants it back: it goes back as soon as it's parked, so it takes no new {what}.";
        // A RentalMaxDays of zero, or no options at all, turns this limit off. For a rental
        // started at noon on the 1st with a 30-day limit, this applies from noon on the 31st
        // onward.
        if (options is not null && options.RentalMaxDays > 0
            && contract.StartedUtc.AddDays(options.RentalMaxDays) <= now)
            return $"{aircraft.Registration}'s rental is past its {options.RentalMaxDays} days. It goes back to its owner once it's parked, so it takes no new {what}.";
        // This fails when the renter's cover is less than a single day's rate.
        if (await RenterCoverAsync(db, contract.CompanyId, contract, ct) < contract.DailyRate)
            return $"{aircraft.Registration}'s rental days can't be paid. It goes back to its owner once it's parked, so it takes no new {what}.";
        return null;
    }
}
