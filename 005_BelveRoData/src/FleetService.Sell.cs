/*
 * Sells a company-owned aircraft while holding the scope returned by _game.EnterAsync for the
 * whole call. It loads the aircraft and runs a fixed chain of checks, each returning a one-message
 * list that stops the sale. Once every check passes, it prices the resale, books the proceeds and
 * any open squawks, pays off an active loan, removes the aircraft and saves everything in a single
 * SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

/// <inheritdoc cref="IFleetService" />
public sealed partial class FleetService : IFleetService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> SellAsync(Guid aircraftId, CancellationToken ct = default)
    {
        using IDisposable _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Type is included because its jet card name and display name are read when pricing and
        // describing the sale.
        Aircraft? aircraft = await db.Aircraft.Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (aircraft is null)
        {
            return new[] { "That aircraft isn't in the fleet." };
        }
        // Only the first failing check is reported, so this order decides which message the caller
        // sees when several apply.
        if (aircraft.Tenure == AircraftTenure.Leased)
        {
            return new[] { "A leased aircraft is returned, not sold." };
        }
        if (aircraft.Tenure == AircraftTenure.LeaseToBuy)
        {
            return new[] { "Buy it out first; then it's yours to sell." };
        }
        if (aircraft.Tenure == AircraftTenure.Rented)
        {
            return new[] { "A rented aircraft goes back to its operator: return it." };
        }
        if (aircraft.Tenure == AircraftTenure.Managed)
        {
            return new[]
            {
                "It's its owner's aircraft: the company manages it, so it can't sell it. Ending the agreement hands it back."
            };
        }
        if (aircraft.DeliveryDueUtc is not null)
        {
            return new[] { "Wait until it's delivered." };
        }
        string? shop = InShopProblem(aircraft, Now);
        if (shop is not null)
        {
            return new[] { shop };
        }
        if (aircraft.InFlightSinceUtc is not null)
        {
            return new[] { "It's flying: land and park first." };
        }
        string? pool = RentedOutProblem(aircraft);
        if (pool is not null)
        {
            return new[] { pool };
        }
        // Membership is tested against the ids that AircraftOnTripsAsync returns.
        if ((await AircraftOnTripsAsync(db, ct)).Contains(aircraft.Id))
        {
            return new[] { "It's on a trip." };
        }
        string? blocker = await ManagementService.CapBlockerAsync(db, aircraft, _management, ct);
        if (blocker is not null)
        {
            return new[] { blocker };
        }
        Company company = await db.Companies.SingleAsync(ct);
        DateTime now = Now;
        Dictionary<Guid, decimal> fitted = await FleetQueries.FittedValuesAsync(
            db, now, _cabin, _options, ct);
        // An aircraft with no fitted value is priced from zero, since GetValueOrDefault yields 0m.
        decimal value = fitted.GetValueOrDefault(aircraft.Id);
        // With no Type, a null jet card name is passed to SaleShiftAsync.
        double adjust = _options.SalePercentOfValue
            + await SaleShiftAsync(db, aircraft.Type?.JetCardName, ct);
        decimal proceeds = ResaleGuard.Proceeds(
            ValueOf(aircraft), value, adjust, aircraft.PaidUsd,
            aircraft.GuardFromUtc ?? aircraft.CreatedUtc, now, _options);
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Category = LedgerCategory.AircraftSale,
            Amount = proceeds,
            Description = $"Sold {aircraft.Type?.DisplayName} {aircraft.Registration}"
        });
        await OpenSquawksAsync(db, company, aircraft, now,
            $"Open squawks a buyer's inspection found: {aircraft.Registration}",
            LedgerCategory.AircraftSale, ct);
        // SingleOrDefaultAsync throws if the aircraft has more than one active loan.
        Loan? loan = await db.Loans.SingleOrDefaultAsync(
            l => l.AircraftId == aircraft.Id && l.Status == LoanStatus.Active, ct);
        if (loan is not null)
        {
            // The balance is negated so the repayment books as an outflow, and it is read here
            // before being set to zero below.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = LedgerCategory.LoanPrincipal,
                Amount = -loan.Balance,
                Description = $"Aircraft loan repaid from the sale of {aircraft.Registration}"
            });
            loan.Status = LoanStatus.PaidOff;
            loan.ClosedUtc = now;
            loan.Balance = 0m;
        }
        Remove(db, company, aircraft, now);
        // Nothing is persisted until this call, so an early return above leaves the save
        // unchanged.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Sold {Registration} for {Proceeds:N0} USD", aircraft.Registration, proceeds);
        // An empty list tells the caller the sale succeeded.
        return Array.Empty<string>();
    }
}
