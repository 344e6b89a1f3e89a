/*
 * Holds the fleet operations that move money and aircraft between a player's company and the
 * companies that rent from or to it. Reclaiming from a closed renter finds the open rental across
 * company filters, moves the copy's open squawks onto the owner's hull, hands state back with
 * WriteBack, soft-deletes the copy and ends the hire. Rental damage, owner payouts and squawk
 * billing only add or change tracked rows; BuyOutAsync is the one method here that calls
 * SaveChangesAsync, inside the game scope. InShopProblem and SaleShiftAsync are read-only checks
 * that other methods consult.
 */
using System.Globalization;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    private async Task ReclaimFromClosedRenterAsync(
        SaveDbContext db, Aircraft owned, DateTime now, CancellationToken ct)
    {
        // The rental and the copy belong to the renter's company, so the "Company" filter is
        // lifted to see them; SingleOrDefaultAsync throws if the owned aircraft has two open
        // hires.
        var rental = await db.AircraftRentals.IgnoreQueryFilters(["Company"])
            .SingleOrDefaultAsync(
                r => r.OwnerAircraftId == owned.Id && r.EndedUtc == null, ct);
        // False when there is no open rental, or the renter's company row is gone or has
        // DeletedUtc set.
        var renterAlive = rental is not null && await db.Companies.IgnoreQueryFilters(["Company"])
            .AnyAsync(c => c.Id == rental.CompanyId && c.DeletedUtc == null, ct);

        // A live renter keeps the aircraft, and nothing is changed.
        if (renterAlive)
        {
            return;
        }

        // With no open rental the method still falls through, logs and clears the rented-out
        // marker.
        if (rental is not null)
        {
            var copy = await db.Aircraft.IgnoreQueryFilters(["Company"])
                .SingleOrDefaultAsync(x => x.Id == rental.AircraftId, ct);
            if (copy is not null)
            {
                // Its open squawks lodge against the owner's hull; those raised
                // during the hire no longer point at a flight. The copy is
                // destroyed when it comes back.
                foreach (var open in await db.Squawks.IgnoreQueryFilters(["Company"]).Where(s
                    => s.AircraftId == copy.Id && s.FixedUtc == null).ToListAsync(ct))
                {
                    open.CompanyId = owned.CompanyId;
                    open.AircraftId = owned.Id;
                    // Squawks raised before the hire started keep their flight link.
                    if (open.RaisedUtc >= rental.StartedUtc)
                    {
                        open.FlightLogId = null;
                    }
                }

                // WriteBack gets the copy's current location, so the reclaim uses wherever the
                // copy was last.
                WriteBack(owned, copy, copy.LocationIcao, now);
                // A soft delete: the copy row stays, stamped with DeletedUtc.
                copy.DeletedUtc = now;
            }

            rental.EndedUtc = now;
        }

        // Logged before ClearRentedOut, while RentedOutTo still names the renter; nothing here
        // saves, so the caller must save the tracked changes.
        _logger.LogInformation("{Registration} is back from {Renter}, whose company closed",
            owned.Registration, owned.RentedOutTo);
        ClearRentedOut(owned);
    }

    /// <summary>The demand around a stranded renter's airport.</summary>
    private async Task<double> RenterDemandAsync(
        SaveDbContext db, string icao, TieOptions ties, CancellationToken ct)
    {
        // With no region near the airport the demand is a flat 1.
        var region = await RegionNearAsync(icao, ct);
        return region is null ? 1 : Ties.RenterDemand(
            await db.Operators.AsNoTracking()
                .Where(o => o.RegionId == region.Id && o.FoldedUtc == null)
                .Select(o => o.UtilizationPercent).ToListAsync(ct), ties);
    }

    /// <summary>A flying club at the stranded renter's airport.</summary>
    private async Task<string> NpcRenterAsync(
        SaveDbContext db, string icao, Random random, CancellationToken ct)
    {
        var region = await RegionNearAsync(icao, ct);
        // Only operators in the region that have not folded are candidates.
        List<string> named = region is null ? [] : await db.Operators.AsNoTracking()
            .Where(o => o.RegionId == region.Id && o.FoldedUtc == null).Select(o => o.Name).ToListAsync(ct);
        // Random.Next(count) picks an index from 0 to count - 1; an empty list falls back to a
        // generic club name at the airport.
        return named.Count > 0 ? named[random.Next(named.Count)] : "a flying club at " + icao;
    }

    /// <summary>
    /// Adds an assignment's damage points to the rented copy's open hire.
    /// </summary>
    internal static async Task RentalDamageAsync(
        SaveDbContext db, Aircraft copy, double points, CancellationToken ct)
    {
        // Only rented copies carry damage, and zero or negative points are ignored.
        if (copy.RentedFromAircraftId is null || points <= 0)
        {
            return;
        }

        var rental = await db.AircraftRentals.SingleOrDefaultAsync(
            r => r.AircraftId == copy.Id && r.EndedUtc == null, ct);
        if (rental is not null)
        {
            // Rounding to three places keeps float error from piling up: 0.1 + 0.2 gives
            // 0.30000000000000004, stored as 0.3.
            rental.DamagePoints = Math.Round(rental.DamagePoints + points, 3);
        }
    }

    private static async Task PayOwnerAsync(
        SaveDbContext db, AircraftRental rental, decimal amount, string text,
        DateTime when, CancellationToken ct)
    {
        var ownerCompanyId = rental.OwnerCompanyId;
        // No owner company, or an amount of zero or less, writes nothing and leaves Paid
        // unchanged.
        if (ownerCompanyId is not Guid id || amount <= 0)
        {
            return;
        }

        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = id,
            OccurredUtc = when,
            Category = LedgerCategory.RentalIncome,
            Amount = amount,
            Description = text,
        });
        // Paid totals what this hire has paid; RentalEarned, raised only if the owner's aircraft
        // is found, totals it for the airframe.
        rental.Paid += amount;
        var asset = await db.Aircraft.IgnoreQueryFilters(["Company"]).SingleOrDefaultAsync(
            a => a.Id == rental.OwnerAircraftId, ct);
        if (asset is not null)
        {
            asset.RentalEarned += amount;
        }
    }

    /// <summary>The fleet trade is on, and the drift is too.</summary>
    private bool Drifting => _operatorBooks is { Enabled: true, Trade: true, Drift.Enabled: true };

    /// <summary>The drift the market holds for this type, or 0 when drift is off or the type has no market.</summary>
    private async Task<double> SaleShiftAsync(SaveDbContext db, string? typeName, CancellationToken ct)
    {
        // held is the market's AskingShiftPoints; no market row for the type, or drift off, leaves
        // shift null. SingleOrDefaultAsync throws if the type has two market rows.
        var shift = Drifting && typeName is not null
            && await db.TypeMarkets.AsNoTracking().Where(m => m.TypeName == typeName)
                .Select(m => (double?)m.AskingShiftPoints).SingleOrDefaultAsync(ct) is { } held
                    ? held : (double?)null;
        // The null-forgiving operators rest on Drifting, which has already matched a non-null
        // Drift with Enabled true.
        return shift is { } found ? PriceDrift.SaleShift(found, _operatorBooks!.Drift!) : 0;
    }

    /// <summary>
    /// Refuses flight while the airframe is locked out, and names the clock.
    /// <see langword="null"/> when it may fly.
    /// </summary>
    internal static string? InShopProblem(Aircraft a, DateTime nowUtc)
    {
        // Flight is allowed from the exact instant the lockout ends, since until <= nowUtc counts
        // as done.
        if (a.InMaintenanceUntilUtc is not { } until || until <= nowUtc)
        {
            return null;
        }

        // The invariant culture keeps the month abbreviation the same on every machine, and the
        // trailing Z marks the time as UTC.
        return a.Registration + " is in the shop until "
            + until.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture) + "Z: wait until the work is done.";
    }

    /// <summary>Bills the open squawks on one airframe under the given category.</summary>
    private async Task OpenSquawksAsync(
        SaveDbContext db, Company company, Aircraft a, DateTime now,
        string text, LedgerCategory category, CancellationToken ct)
    {
        // Nothing is billed when squawks are off or the aircraft's Type navigation is null.
        if (_maintenance is not { Squawks.Enabled: true } || a.Type is not { } type)
        {
            return;
        }

        var open = await db.Squawks.Where(s => s.AircraftId == a.Id && s.FixedUtc == null)
            .ToListAsync(ct);
        BillOpenSquawks(db, company, type, open, now, text, category, _maintenance, _economy);
    }

    /// <summary>
    /// Closes the open squawks on one airframe and writes the ledger entry.
    /// </summary>
    internal static void BillOpenSquawks(
        SaveDbContext db, Company company, AircraftType type, IReadOnlyCollection<Squawk> open,
        DateTime now, string text, LedgerCategory category, MaintenanceOptions? maintenance,
        EconomyOptions economy)
    {
        // A cost of 0 writes no ledger entry, but any squawks CloseOpenSquawks marked fixed stay
        // fixed.
        var cost = CloseOpenSquawks(company, type, open, now, maintenance, economy);
        if (cost > 0)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = category,
                Amount = -cost,
                Description = SquawksText(text, open.Count),
            });
        }
    }

    /// <summary>
    /// Marks the open squawks closed and returns what the fixes cost. No ledger
    /// entry; the settlement writes one.
    /// </summary>
    internal static decimal CloseOpenSquawks(
        Company company, AircraftType type, IReadOnlyCollection<Squawk> open,
        DateTime now, MaintenanceOptions? maintenance, EconomyOptions economy)
    {
        // This check repeats the caller's, so a direct call also honours the squawk switch.
        if (maintenance is not { Squawks.Enabled: true } || open.Count == 0)
        {
            return 0;
        }

        // A type with no cost entry prices its squawks with a rate of 0.
        var rate = economy.CostsFor(type.JetCardName)?.NonFuelVariableCostPerBlockHour ?? 0;
        // Materialised once, so each squawk's RepairPaidUsd and the returned sum come from the
        // same price.
        var priced = open.Select(s => (Squawk: s,
            Price: SquawkRules.Price(s, rate, type.Class, maintenance.Squawks))).ToList();
        foreach (var (s, price) in priced)
        {
            s.FixedUtc = now;
            s.RepairPaidUsd = price;
            s.PaidByCompanyId = company.Id;
        }

        return priced.Sum(p => p.Price);
    }

    /// <summary>
    /// One squawk reads "text (1 squawk)"; three read "text (3 squawks)".
    /// </summary>
    internal static string SquawksText(string text, int count)
        => $"{text} ({count} squawk{(count == 1 ? "" : "s")})";

    /// <summary>Pays off a lease-to-buy aircraft, refunding its deposit.</summary>
    public async Task<IReadOnlyList<string>> BuyOutAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // The game scope is held for the whole check-and-write, so cash and loan state cannot
        // shift between the test and the save.
        using (await _game.EnterAsync(ct))
        {
            var db = await _saveFactory.CreateDbContextAsync(ct);
            await using (db)
            {
                var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
                var loan = a is null ? null : await db.Loans.SingleOrDefaultAsync(l
                    => l.AircraftId == a.Id && l.Kind == LoanKind.LeaseToBuy
                        && l.Status == LoanStatus.Active, ct);
                // A missing aircraft and an aircraft with no active lease-to-buy loan get the same
                // refusal.
                if (a is null || loan is null)
                {
                    return ["That isn't a lease-to-buy aircraft."];
                }

                var held = InShopProblem(a, Now);
                if (held is not null)
                {
                    return [held];
                }

                var cash = (await CashAndCreditAsync(db, ct)).Cash;
                // The refunded deposit counts toward the price: balance 50,000, deposit 10,000 and
                // cash 40,000 pass exactly; cash 39,000 is refused.
                if (cash + loan.Deposit < loan.Balance)
                {
                    return [$"The buyout is {Usd.Text(loan.Balance)}, {Usd.Text(loan.Deposit)} of it "
                        + $"from the deposit refunded; you have {Usd.Text(cash)}."];
                }

                // SingleAsync expects exactly one company under the current filters and throws
                // otherwise.
                var company = await db.Companies.SingleAsync(ct);
                // One timestamp is shared by both ledger entries and the loan's ClosedUtc.
                var at = Now;
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = at,
                    Category = LedgerCategory.LoanPrincipal,
                    Amount = -loan.Balance,
                    Description = "Lease-to-buy buyout: " + a.Registration + " is yours",
                });
                // The two entries net to the cash check above: -50,000 financing plus 10,000
                // refund leaves -40,000.
                if (loan.Deposit > 0)
                {
                    db.LedgerEntries.Add(new LedgerEntry
                    {
                        CompanyId = company.Id,
                        OccurredUtc = at,
                        Category = LedgerCategory.LeaseDeposit,
                        Amount = loan.Deposit,
                        Description = "Lease-to-buy deposit refunded: " + a.Registration,
                    });
                }

                a.Tenure = AircraftTenure.Owned;
                loan.Status = LoanStatus.PaidOff;
                loan.ClosedUtc = at;
                // Balance is zeroed only after the ledger entry has taken its value.
                loan.Balance = 0;
                await db.SaveChangesAsync(ct);
                _logger.LogInformation("Lease-to-buy bought out: {Registration}", a.Registration);
                // An empty list means success; any other result lists why the buyout was refused.
                return [];
            }
        }
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
