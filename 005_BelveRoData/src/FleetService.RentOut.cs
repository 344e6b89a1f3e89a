/*
 * Completes a rental by copying the owner's airframe state onto the renter's aircraft, linking the
 * rental and the owned aircraft to each other, and clearing the owner's ramp and fuel commitments.
 * The owned aircraft and its open squawks are loaded from db with the Company filter bypassed and
 * are edited as tracked entities, alongside the aircraft and rental passed in.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task RentOutAsync(SaveDbContext db, RentalOffer offer, Aircraft aircraft, AircraftRental rental,
        Company company, DateTime now, CancellationToken ct)
    {
        // SingleAsync throws when no aircraft has the offer's id, so the owner's aircraft must
        // still exist; bypassing the Company filter lets another company's aircraft be found.
        Aircraft owned = await db.Aircraft.IgnoreQueryFilters(["Company"])
            .SingleAsync(x => x.Id == offer.OperatorAircraftId, ct);

        // The rented copy carries the owner's airframe: the same hours, cycles, condition and
        // fuel, the same cabin and the same cleaning state.
        aircraft.YearBuilt = owned.YearBuilt;
        aircraft.AirframeHours = owned.AirframeHours;
        aircraft.Cycles = owned.Cycles;
        aircraft.ConditionPercent = owned.ConditionPercent;
        aircraft.FuelOnBoardGal = owned.FuelOnBoardGal;
        aircraft.RentedFromAircraftId = owned.Id;
        aircraft.ExecutiveLayout = owned.ExecutiveLayout;
        aircraft.FlightsSinceClean = owned.FlightsSinceClean;
        aircraft.CleanWhenDue = owned.CleanWhenDue;

        // The rental records its owner and takes the owner's home base.
        rental.OwnerCompanyId = owned.CompanyId;
        rental.OwnerAircraftId = owned.Id;
        rental.HomeIcao = owned.LocationIcao;
        // Marks the owner's side as rented with no end time and a rented-hours count starting from
        // zero.
        owned.RentedOutTo = company.Name;
        owned.RentedOutSinceUtc = now;
        owned.RentedOutUntilUtc = null;
        owned.RentedOutHours = 0;

        // The airframe leaves the owner's ramp: its nights at the FBO end.
        await FboDeals.EndNightsAsync(db, owned.Id, now, ct);
        // A pending fuel order is dropped while she's rented out.
        owned.FuelOrderFboId = null;
        owned.FuelOrderGal = 0;
        owned.FuelOrderAirportIcao = null;

        // The squawks still open on the airframe ride along with the rented copy.
        // (On a playthrough without the squawk layer there's nothing to ride along.)
        MaintenanceOptions? opt = _maintenance;
        // The pattern is false when opt or its Squawks is null, so squawks stay with the owner in
        // that case too.
        if (opt is { Squawks.Enabled: true })
        {
            List<Squawk> open = await db.Squawks.IgnoreQueryFilters(["Company"])
                .Where(s => s.AircraftId == owned.Id && s.FixedUtc == null).ToListAsync(ct);
            // Each open squawk moves to both the renting company and the rented copy.
            foreach (Squawk squawk in open) { squawk.CompanyId = company.Id; squawk.AircraftId = aircraft.Id; }
        }

        // Skipped when news is null; the notice goes to the owning company, not the renter.
        _news?.Add(owned.CompanyId,
            $"{owned.Registration} is rented out to {company.Name} at {owned.LocationIcao}, at " +
            $"{Usd.Text(offer.HourlyRate)} a flight hour.", now);
    }
}
