/*
 * Static EF Core helpers on the partial fleet service, each working on the caller's SaveDbContext.
 * The ferry check reads an aircraft's tenure and its management agreement's base without tracking,
 * then passes the normalized destination to the shared lock rule. Rental charging reads the
 * renter's cash, stages ledger entries for the owner company and changes the tracked owner
 * aircraft and rental, leaving the caller to call SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;

namespace BelveRo.Data;

/// <summary>Rating and aircraft EF queries used on session start, plus the EF-backed <see cref="IFleetService"/> for purchase, sale, and rental.</summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>Reason a flight to <paramref name="toIcao"/> by the given aircraft is blocked by rules, or null.
    /// Only a management-tenure aircraft is checked, against its management agreement's base; any other aircraft files freely.</summary>
    public static async Task<string?> FerryBlockerAsync(SaveDbContext db, Guid aircraftId, string toIcao, CancellationToken ct)
    {
        // Only tenure and management id are projected; an unknown aircraft id yields null here and
        // so no blocker.
        var group = await db.Aircraft.AsNoTracking().Where(x => x.Id == aircraftId)
            .Select(x => new { x.Tenure, x.ManagementId }).FirstOrDefaultAsync(ct);
        if (group is null || group.Tenure != AircraftTenure.Managed) return null;
        // The cast lets the query compare against the nullable ManagementId; with no id or no
        // matching agreement, managedBase is null and is still passed on.
        var managedBase = await db.ManagementAgreements.AsNoTracking()
            .Where(m => (Guid?)m.Id == group.ManagementId).Select(m => m.BaseIcao).FirstOrDefaultAsync(ct);
        // The destination is trimmed and upper-cased, so " kjfk " and "KJFK" are checked alike.
        return ManagedLocks.FerryBlocker(group.Tenure, managedBase, toIcao.Trim().ToUpperInvariant());
    }

    /// <summary>Every aircraft type in the fleet of an operator that has not folded, for rating search.</summary>
    public static async Task<IReadOnlyList<string>> OperatorFleetTypesAsync(SaveDbContext db, CancellationToken ct) =>
        await db.OperatorAircraft.AsNoTracking()
            .Where(a => db.Operators.Any(o => o.Id == a.OperatorId && o.FoldedUtc == null))
            .Select(a => a.TypeName).Distinct().ToListAsync(ct);

    /// <summary>Credit the owner for a block of rented flight time: the owner earns as much of the charge as the renter's cash
    /// plus deposit can cover, and the maintenance and reserves portion is booked against the owner and added to the aircraft's
    /// held reserve. Saves nothing; returns what was paid.</summary>
    public static async Task<decimal> ChargeRentalAsync(SaveDbContext db, AircraftRental rental, Aircraft copy, decimal charge,
        Guid flightLogId, string route, double blockHours, decimal maintenance, DateTime when, CancellationToken ct)
    {
        // Without an owner aircraft id, an owner company or a positive charge, nothing is credited
        // or booked and 0 is returned.
        if (rental.OwnerAircraftId is not { } ownedId || rental.OwnerCompanyId is not { } ownerCompany || charge <= 0m) return 0m;
        // Loaded tracked and with the Company filter skipped, so the changes to this aircraft
        // below persist when the caller saves.
        var owned = await db.Aircraft.IgnoreQueryFilters(["Company"]).SingleOrDefaultAsync(a => a.Id == ownedId, ct);
        if (owned is null) return 0m;
        var renterName = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(c => c.Id == rental.CompanyId)
            .Select(c => c.Name).FirstOrDefaultAsync(ct) ?? rental.OperatorName;
        // Example: charge 500, cash -100 and deposit 250 give min(500, 150) = 150 paid; if cash
        // plus deposit is below zero, paid is 0.
        decimal paid = Math.Min(charge, Math.Max(0m, await LedgerQueries.CashOfAsync(db, rental.CompanyId, ct) + rental.Deposit));
        if (paid > 0m)
        {
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = ownerCompany, OccurredUtc = when, Category = LedgerCategory.RentalIncome, Amount = paid,
                FlightLogId = flightLogId, Description = string.Create(Inv, $"Rental flight hours {route}: {copy.Registration}, {blockHours:0.00} block h by {renterName}{(paid < charge ? ", what it could cover" : "")}") });
        }
        // Maintenance is booked against the owner and added to the reserve even when paid is 0.
        if (maintenance > 0m)
        {
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = ownerCompany, OccurredUtc = when, Category = LedgerCategory.MaintenanceWork, Amount = -maintenance,
                FlightLogId = flightLogId, Description = string.Create(Inv, $"Maintenance and reserves, rented out {route}: {copy.Registration}, {blockHours:0.00} block h") });
            owned.MaintenanceReserve += maintenance;
        }
        // Both totals accumulate across rented blocks rather than being replaced.
        rental.Paid += paid;
        owned.RentalEarned += paid;
        return paid;
    }
}
