/*
 * Runs the rental part of the daily fleet pass against an EF Core context, leaving the save to the
 * caller. Rented aircraft are checked first: a past end time ends the rental, and a missing end
 * time sends the aircraft to the closed-renter reclaim. Only when rent-out and NPC renters are
 * both enabled does it go on to idle rentable aircraft at known airports, skipping those that are
 * busy, on a trip, blocked from flying or already rolled this NPC day. Each winning roll sets the
 * rental fields, drops pending fuel orders, and books revenue, plus a maintenance expense that
 * also feeds the aircraft's reserve. It then adds a news line and a log entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// The EF Core implementation of the aircraft-rental sweep. One pass over the fleet: end
/// NPC-finished rents, reclaim rented aircraft whose renter has closed, then roll the
/// band-scaled NPC-renter dice on idle for-rent aircraft. It never saves; the caller owns
/// the unit of work.
/// </summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>Ends each aircraft rented out to an NPC renter whose rent is up (record cleared,
    /// earnings stay), reclaims rented aircraft without an end time from a closed renter, and
    /// rolls the band-scaled NPC-renter dice on idle for-rent aircraft.</summary>
    private async Task NpcRentalPassAsync(
        SaveDbContext db,
        List<Aircraft> fleet,
        Dictionary<string, Airport> airports,
        DateTime now,
        CancellationToken ct)
    {
        // Managed aircraft are left out entirely. An aircraft counts if it has a rent-out
        // rate or is currently rented, so a rented aircraft whose rate was cleared is still ended
        // or reclaimed.
        var rentable = fleet
            .Where(a => a.Tenure != AircraftTenure.Managed && (a.RentOutHourlyRate.HasValue || a.RentedOutTo != null))
            .ToList();
        if (rentable.Count == 0)
            return;

        var company = await db.Companies.SingleAsync(ct);

        foreach (var rented in rentable.Where(a => a.RentedOutTo != null).ToList())
        {
            // An end time marks an NPC day rental, which ends once that time is at or before now;
            // an end of 18:00Z ends on a pass run at 18:00Z.
            if (rented.RentedOutUntilUtc is { } rentedUntil)
            {
                if (rentedUntil <= now)
                    NpcDayEnded(company, rented, now);
            }
            else
                await ReclaimFromClosedRenterAsync(db, rented, now, ct);
        }

        // Ending and reclaiming happen even when NPC renting is switched off; only new rentals
        // depend on these options.
        if (!_options.RentOutEnabled || !_options.RentOutNpcRenters)
            return;

        // Aircraft at airports missing from the dictionary are skipped, because the longitude
        // lookup below needs the entry.
        var idle = rentable
            .Where(a => a.RentedOutTo == null && a.RentOutHourlyRate.HasValue && airports.ContainsKey(a.LocationIcao))
            .ToList();
        if (idle.Count == 0)
            return;

        var typeIds = idle.Select(a => a.AircraftTypeId).Distinct().ToList();
        // Loads the types into the context so aircraft.Type can be read below without a query per
        // aircraft; an aircraft whose type is still null is skipped.
        await db.AircraftTypes
            .Where(t => typeIds.Contains(t.Id)).LoadAsync(ct);

        var ids = idle.Select(a => a.Id).ToList();
        var busy = await BusyAircraftAsync(db, ids, ct);
        // Any aircraft on a trip counts as busy too.
        busy.UnionWith(await AircraftOnTripsAsync(db, ct));
        var open = await OpenSquawksAsync(db, ids, ct);
        var random = new Random();

        foreach (var aircraft in idle)
        {
            if (busy.Contains(aircraft.Id))
                continue;

            var type = aircraft.Type;
            if (type is null ||
                _maintenance is not null && MaintenanceRules.FlyBlockers(aircraft, open, now, _maintenance).Count > 0)
                continue;

            var longitude = airports[aircraft.LocationIcao].Longitude;
            // Allows at most one roll per aircraft per NPC day: if the last check falls on the
            // same or a later NPC day for this longitude, the aircraft waits.
            if (aircraft.RentOutCheckedUtc is { } checkedUtc &&
                RentOutRules.NpcDay(checkedUtc, longitude, _options) >= RentOutRules.NpcDay(now, longitude, _options))
                continue;

            // Without an end time there is no rental today, and the check time stays unset, so a
            // later pass the same day can try again.
            if (RentOutRules.NpcDayEnds(now, longitude, _options) is not { } until)
                continue;

            // Marked as checked before the roll, so a lost roll, a missing game rate or a
            // zero-hour draw still uses up the day.
            aircraft.RentOutCheckedUtc = now;
            var rate = InBand(aircraft);

            var demand = _operatorBooks is { Enabled: true, Ties: { Enabled: true } }
                ? await RenterDemandAsync(db, aircraft.LocationIcao, _operatorBooks.Ties, ct)
                : 1d;

            if (GameRate(aircraft) is not { } gameRate)
                continue;

            // The chance is scaled by local demand, which is 1 when operator ties are off. A draw
            // at or above the product loses; chance 0.2 with demand 1.5 wins on draws below 0.3.
            if (random.NextDouble() >= RentOutRules.NpcChance(type.Class, gameRate, rate, _options) * demand)
                continue;

            var (hours, _) = RentOutRules.NpcFlying(random.NextDouble(), _options);
            if (hours <= 0)
                continue;

            var renter = await NpcRenterAsync(db, aircraft.LocationIcao, random, ct);
            aircraft.RentedOutTo = renter;
            aircraft.RentedOutSinceUtc = now;
            aircraft.RentedOutUntilUtc = until;
            aircraft.RentedOutHours = hours;

            // A rented aircraft drops its FBO nights and its pending fuel order.
            await FboDeals.EndNightsAsync(db, aircraft.Id, now, ct);
            aircraft.FuelOrderFboId = null;
            aircraft.FuelOrderGal = 0;
            aircraft.FuelOrderAirportIcao = null;

            // Pay bills at least the daily minimum hours: rate 400 with 2.5 h flown and a minimum
            // of 3 pays 1200. Maintenance uses the hours actually flown, and a type without a rate
            // card entry costs nothing.
            var payday = Math.Round(
                rate * (decimal)Math.Max(hours, _options.RentalDailyMinimumHours), 0, MidpointRounding.AwayFromZero);
            var maintenance = Math.Round(
                (_economy.CostsFor(type.JetCardName)?.NonFuelVariableCostPerBlockHour ?? 0m) * (decimal)hours,
                0, MidpointRounding.AwayFromZero);

            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = LedgerCategory.RentalIncome,
                Amount = payday,
                Description = string.Create(Inv,
                    $"Rented for the day by {renter}: {aircraft.Registration} at {aircraft.LocationIcao}, {hours:0.0} h at {Usd.Text(rate)} a flight hour"),
            });
            if (maintenance > 0)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = now,
                    Category = LedgerCategory.MaintenanceWork,
                    Amount = -maintenance,
                    Description = string.Create(Inv,
                        $"Maintenance and reserves, rented out: {aircraft.Registration}, {hours:0.0} h"),
                });
                // The maintenance charge goes into the aircraft's reserve as well as being booked
                // against the company.
                aircraft.MaintenanceReserve += maintenance;
            }

            aircraft.RentalEarned += payday;
            // News is written only when a rented-out news log is set.
            CompanyNewsLog? fbo = _news;
            if (fbo is not null)
            {
                fbo.Add(company.Id,
                    string.Create(Inv,
                        $"{aircraft.Registration} is rented for the day by {renter} at {aircraft.LocationIcao}: {hours:0.0} h for {Usd.Text(payday)}, back by {until:HH:mm}Z."),
                    now);
            }

            _logger.LogInformation(
                "{Registration} rented for the day by {Renter} at {Icao}: {Hours:0.0} h for {Pay:N0} USD",
                aircraft.Registration, renter, aircraft.LocationIcao, hours, payday);
        }
    }
}
