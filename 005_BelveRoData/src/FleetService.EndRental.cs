/*
 * Ends an aircraft rental in a fixed order. First it settles rent from the paid-through time to
 * the hand-back, and it charges a return ferry when the aircraft is away from the rental's home
 * field and is not kept where it is. An owned airframe then takes back its open squawks and the
 * repairs the company paid for. The deposit is refunded and the rental is stamped ended before its
 * source is released: a listing gets a rescaled ask and current hours, cycles and condition, and
 * an operator airframe is freed at the aircraft's field. The aircraft goes to Remove only after
 * every step has read its state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService
{
    /// <summary>
    /// Ends a rental. It settles the rent still owing and ferries the aircraft home unless it
    /// stays where it is. An owned airframe is handed back. The deposit is refunded, and the
    /// listing or operator airframe it was hired from is freed.
    /// </summary>
    public async Task EndRentalAsync(SaveDbContext db, Company company, Aircraft a, AircraftRental rental, DateTime when, bool whereItIs, CancellationToken ct)
    {
        // Settle the rent owed up to the hand-back.
        if (when > rental.PaidThroughUtc)
        {
            // Moving PaidThroughUtc to the hand-back time afterwards keeps any later settlement
            // from billing this span a second time.
            await DrainRentalMinimum(db, company, a, rental, rental.PaidThroughUtc, when, ct);
            rental.PaidThroughUtc = when;
        }

        // Ferry it home unless the rental ends where the aircraft is.
        (decimal Cost, double Miles, double Hours)? ferry = null;
        // No ferry is flown when the aircraft already sits at home or the caller keeps it in
        // place.
        if (a.LocationIcao != rental.HomeIcao && !whereItIs)
        {
            var ports = await AirportsAsync([a.LocationIcao, rental.HomeIcao], ct);
            // If either airport is missing from the lookup, nothing is charged and ferry stays
            // null for HandBack.
            if (ports.TryGetValue(a.LocationIcao, out var there) &&
                ports.TryGetValue(rental.HomeIcao, out var home))
            {
                // The type is loaded from the database when the navigation is not populated, and
                // SingleAsync throws if that row is missing.
                var type = a.Type ?? await db.AircraftTypes.AsNoTracking()
                    .SingleAsync(t => t.Id == a.AircraftTypeId, ct);
                var costs = _economy.CostsFor(type.JetCardName);
                var miles = GeoMath.DistanceNm(there.Latitude, there.Longitude, home.Latitude, home.Longitude);
                var speed = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
                // A null cost profile makes the non-fuel and fuel-burn rates zero. Only cost,
                // hours and miles are kept.
                var (cost, _, h, mi) = AircraftMarket.Ferry(
                    miles, speed,
                    costs?.NonFuelVariableCostPerBlockHour ?? 0m,
                    costs?.FuelBurnGalPerBlockHour ?? 0,
                    _economy.Fuel.PricePerUsGallon, _options);
                // The charge is booked as a negative amount and only when positive, but the tuple
                // is always recorded so HandBack still gets miles and hours.
                if (cost > 0)
                    Charge(db, company, LedgerCategory.AircraftFerry, -cost,
                        $"Return ferry {a.LocationIcao}→{rental.HomeIcao}: {a.Registration}");
                ferry = (cost, mi, h);
            }
        }

        // An owned airframe takes back its open squawks, its hours and its condition.
        if (rental.OwnerAircraftId is { } ownedId &&
            await db.Aircraft.IgnoreQueryFilters(["Company"]).Include(x => x.Type)
                .SingleOrDefaultAsync(x => x.Id == ownedId, ct) is { } owned)
        {
            // Open squawks are tracked so that HandBack's changes to them persist. The damage list
            // holds only fixed squawks paid for by this company.
            var history = await db.Squawks
                .Where(s => s.AircraftId == a.Id && s.FixedUtc == null)
                .ToListAsync(ct);
            var damage = await db.Squawks.AsNoTracking()
                .Where(s => s.AircraftId == a.Id && s.FixedUtc != null && s.PaidByCompanyId == company.Id)
                .ToListAsync(ct);
            HandBack(db, company, rental, a, owned, history, damage, when, ferry,
                await RenterCoverAsync(db, company.Id, rental, ct));
        }

        // The refund is a positive LeaseDeposit entry, and a deposit of zero or less books
        // nothing.
        if (rental.Deposit > 0)
            Charge(db, company, LedgerCategory.LeaseDeposit, rental.Deposit, $"Rental deposit refunded: {a.Registration}");
        rental.EndedUtc = when;

        // A rental off a listing goes back on it: the ask moves with what the airframe is worth
        // now against what it was posted at, and its hours, cycles and condition carry over.
        if (rental.ListingId is { } listingId)
        {
            var listing = await db.AircraftListings.SingleOrDefaultAsync(l => l.Id == listingId, ct);
            if (listing is not null)
            {
                var type = a.Type ?? await db.AircraftTypes.AsNoTracking()
                    .SingleAsync(t => t.Id == a.AircraftTypeId, ct);
                // Example: posted 1,000,000, worth now 900,000, ask 1,100,000 gives 990,000 before
                // ListingPrice rounds it. The guard avoids a zero divisor and needless rewrites.
                var posted = ValueOf(type, listing.YearBuilt, listing.AirframeHours, listing.ConditionPercent);
                var worth = ValueOf(type, listing.YearBuilt, a.AirframeHours,
                    a.ConditionPercent);
                if (posted > 0 && worth > 0 && worth != posted)
                    listing.AskingPrice = ListingPrice(listing.AskingPrice * worth / posted);

                (listing.RentedByCompanyId, listing.AirframeHours, listing.Cycles, listing.ConditionPercent)
                    = (null, a.AirframeHours, a.Cycles, a.ConditionPercent);
            }
        }
        else if (rental.OwnerAircraftId is null)
        {
            // Hired from an operator: its airframe comes off hire where it now stands.
            var hired = await db.OperatorAircraft.SingleOrDefaultAsync(x => x.Id == rental.OperatorAircraftId, ct);
            // This branch is reached only when the rental had neither a listing nor an owned
            // airframe.
            if (hired is not null)
            {
                (hired.RentedByCompanyId, hired.LocationIcao) = (null, a.LocationIcao);

                // The operator notes whether its airframe came back damaged.
                if (_standings is not null && rental.OperatorId != Guid.Empty)
                {
                    // The database query misses squawks added but not yet saved, so tracked
                    // entries in Local are checked too.
                    var damaged = await db.Squawks.AnyAsync(s =>
                        s.AircraftId == a.Id && s.RaisedUtc >= rental.StartedUtc &&
                        s.Cause != null && s.Cause != default(SquawkCause), ct)
                        || db.Squawks.Local.Any(s =>
                            s.AircraftId == a.Id && s.Cause is not null &&
                            s.RaisedUtc >= rental.StartedUtc);

                    // The event is keyed by the rental id as 32 hex digits without hyphens.
                    await _standings.RecordAsync(
                        db, company.Id, rental.OperatorId,
                        damaged ? "rental.damaged" : "rental.returned",
                        rental.Id.ToString("N"), a.Registration, when, ct: ct);
                }
            }
        }
        // Remove runs last because the steps above still read the aircraft's location, hours and
        // condition.
        Remove(db, company, a, when);
        _logger.LogInformation("Rental of {Registration} ended at {Icao}", a.Registration, a.LocationIcao);
    }
}
