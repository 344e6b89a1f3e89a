/*
 * Advances the fleet to the given time in one pass. It loads every aircraft, the airports they sit
 * at, recent flight legs, open hangar rentals and unsold FBOs, then walks each aircraft to finish
 * due deliveries and charge wear for unsheltered nights since its last check. Each aircraft's
 * WearCheckedUtc marks how far it has been accounted for. Rent-out days and rental days are then
 * settled over the same loaded fleet and airports.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Logging;

using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task TickAsync(
        SaveDbContext db,
        DateTime now,
        CancellationToken ct)
    {
        // The whole fleet is loaded tracked, so the changes made in the loop stay on the context's
        // entities.
        var fleet = await db.Aircraft.ToListAsync(ct);
        var airports = await AirportsAsync(fleet.Select(a => a.LocationIcao), ct);

        // When the fleet was last looked in on; everything before that was
        // already accounted for.
        var since = fleet.Select(a => a.WearCheckedUtc ?? now).DefaultIfEmpty(now).Min();

        // Only legs that ended after the earliest check can overlap any aircraft's unaccounted
        // window. Unfinished legs are left out, so the non-null assertions below always hold.
        var legs = await db.FlightLogs.AsNoTracking()
            .Where(f => f.BlockOutUtc != null && f.BlockInUtc != null
                        && f.BlockInUtc > since)
            .Select(f => new { f.AircraftId, f.BlockOutUtc, f.BlockInUtc })
            .ToListAsync(ct);

        var rentals = await db.HangarRentals.AsNoTracking()
            .Where(h => h.EndedUtc == default).ToListAsync(ct);
        var hangared = await db.OwnedFbos.AsNoTracking()
            .Where(f => f.SoldUtc == default).Select(f => new { f.CompanyId, f.AirportIcao }).ToListAsync(ct);

        foreach (var aircraft in fleet)
        {
            // A plane with a projected delivery date is still en route - not lurking at its start airport.
            if (aircraft.DeliveryDueUtc is { } due && due <= now)
            {
                aircraft.DeliveryDueUtc = null;
                _logger.LogInformation("{Registration} delivered at {Icao}", aircraft.Registration, aircraft.LocationIcao);
            }
            // A delivery still in the future skips the aircraft without moving its WearCheckedUtc.
            if (aircraft.DeliveryDueUtc != null)
                continue;

            // A plane out on a long-term lease is the lessee's to run, not the tick's to wear down - same reasoning as the private
            // ownership: nobody here is flying it, and there's nothing of the charter's to repair.
            if (aircraft.RentedOutTo != null)
            {
                aircraft.WearCheckedUtc = now;
                continue;
            }

            // A plane that's still airborne (plan accepted, not alighted) is busy being flown right now - its daily checks will
            // happen on the other side of it - so we don't nibble at its condition or age its maintenance here.
            if (aircraft.InFlightSinceUtc != null)
                continue;

            // An aircraft that was never checked counts from now, so its first tick charges no
            // nights.
            var checkedUpTo = aircraft.WearCheckedUtc ?? now;
            if (checkedUpTo < now
                && airports.TryGetValue(aircraft.LocationIcao, out var airport)
                && !FacilityService.Sheltered(aircraft, rentals,
                    hangared.Where(f => f.CompanyId == aircraft.CompanyId).Select(f => f.AirportIcao)))
            {
                var nights = AircraftMarket.NightsOutside(checkedUpTo, now, airport.Longitude,
                    legs.Where(f => f.AircraftId == aircraft.Id)
                        .Select(f => (f.BlockOutUtc!.Value, f.BlockInUtc!.Value)));

                // Condition is clamped at zero and rounded to three places. For example, 2 nights
                // at 0.5 per night takes 80 to 79.
                if (nights > 0)
                    aircraft.ConditionPercent = Math.Max(0,
                        Math.Round(aircraft.ConditionPercent
                            - nights * _options.WearPerNightOutside, 3));
            }

            // This is advanced even when the airport is unknown or the plane is sheltered, so
            // those nights are never charged later. An airborne plane never reaches this line and
            // keeps its older mark.
            aircraft.WearCheckedUtc = now;
        }

        await NpcRentalPassAsync(db, fleet, airports, now, ct);
        await RentalDaysAsync(db, now, ct);
    }
}
