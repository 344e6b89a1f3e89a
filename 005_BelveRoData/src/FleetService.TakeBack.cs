/*
 * Recalls an aircraft rented out to another company, returning refusal messages or an empty list
 * on success. One context clears the rent offer, marks any open-ended rental recalled, notifies
 * the renter and saves; only then does a second context, scoped to the renter, rerun its
 * rental-day accounting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<string>> TakeBackAsync(Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        Guid? renterId = null;
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var aircraft = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
            if (aircraft is null) return new[] { "That aircraft isn't in the fleet." };
            if (aircraft.RentedOutTo is null) return new[] { $"{aircraft.Registration} isn't rented out." };
            // An open-ended rental, with no until date, is refused unless the books allow owner
            // recall; a dated rental always passes here.
            if (aircraft.RentedOutUntilUtc is null && !_options.RentOutOwnerCanRecall)
                return new[] { $"{aircraft.Registration} is back when {aircraft.RentedOutTo} returns it, or when the rental's {_options.RentalMaxDays} days are up." };
            aircraft.RentOutHourlyRate = null;
            if (aircraft.RentedOutUntilUtc is null)
            {
                // The rental row belongs to the renter, so the Company filter is bypassed to find
                // the one still open.
                var rental = await db.AircraftRentals.IgnoreQueryFilters(["Company"])
                    .SingleOrDefaultAsync(r => r.OwnerAircraftId == aircraft.Id && r.EndedUtc == null, ct);
                if (rental is not null)
                {
                    // The ??= keeps an earlier recall time if this rental was already recalled.
                    rental.RecalledUtc ??= Now;
                    renterId = rental.CompanyId;
                    var company = await db.Companies.SingleAsync(ct);
                    _news?.Add(rental.CompanyId, $"{company.Name} wants {aircraft.Registration} back: it goes back as soon as it's parked and off its trip.", Now);
                }
            }
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("{Registration} taken back from {Renter}", aircraft.Registration, aircraft.RentedOutTo);
        }
        // renterId is set only when an open rental was found, so dated rentals skip the renter's
        // re-accounting.
        if (renterId is Guid companyId)
        {
            using (CompanyScope.For(companyId))
            {
                await using var db = await _saveFactory.CreateDbContextAsync(ct);
                await RentalDaysAsync(db, Now, ct);
                await db.SaveChangesAsync(ct);
            }
        }
        return Array.Empty<string>();
    }
}
