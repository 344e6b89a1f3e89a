/*
 * Posts a flight's costs and a freelance trip's settlement as ledger entries.
 * AccrueFlightCostAsync takes one flight log and splits on tenure: a reliability-program jet pays
 * rental hours against its open rental, and the owner is paid out of them. Any other jet accrues
 * its variable cost into the maintenance reserve. The same method then adds landing fees with any
 * event surcharge, overflow parking and ground power. SettleTripAsync stamps the trip settled,
 * records it flown, charges the pilot's share of a refusal penalty, then credits the pilot's share
 * of the pay.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Posts what a flight log cost the jet: rental hours (and the owner's payout) for a
    /// rented aircraft or the maintenance reserve otherwise, landing and handling fees with
    /// any event-crowd surcharge, overflow parking when the trip holds no FBO slot, and
    /// ground power when an open squawk grounds the jet.</summary>
    private async Task AccrueFlightCostAsync(SaveDbContext db, Aircraft jet,
        FlightLog log, Guid? tripId, CancellationToken ct)
    {
        // A jet with no type passes an empty card name and a null class, so the computation must
        // handle both.
        var costs = Core.Economy.FlightCosts.Compute(log,
            jet.Type?.JetCardName ?? "", _money, jet.Type?.Class);
        var route = $"{log.DepartureIcao}→{log.ArrivalIcao ?? "?"}";
        // Each cost goes on the ledger as a line against the jet and the flight's trip, at
        // block-in unless a time is given.
        void Post(LedgerCategory category, decimal usd, string what, DateTime? at = null) =>
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = jet.CompanyId, OccurredUtc = at ?? log.BlockInUtc ?? Now, Category = category,
                Amount = -usd, TripId = tripId, AircraftId = jet.Id, Description = what,
            });

        if (jet.Tenure == AircraftTenure.ReliabilityProgram)
        {
            // Only a rental with no end date counts. With none, the rate is zero, but a zero
            // charge is still posted.
            var rental = await db.AircraftRentals.FirstOrDefaultAsync(r =>
                r.AircraftId == jet.Id && r.EndedUtc == null, ct);
            var hourly = rental?.HourlyRate ?? 0m;
            // The charge is rounded to whole dollars, with halves going up: 333 an hour over 1.5
            // block h is 499.5, which becomes 500.
            var hourlyCharge = Math.Round(hourly * (decimal)costs.BlockHours,
                0, MidpointRounding.AwayFromZero);
            Post(LedgerCategory.MaintenanceWork, hourlyCharge,
                string.Create(CultureInfo.InvariantCulture,
                    $"Rental flight hours {route}: {costs.BlockHours:0.00} block h"),
                log.BlockInUtc ?? Now);
            if (rental is not null)
            {
                var paid = await FleetService.ChargeRentalAsync(db, rental, jet, hourlyCharge,
                    log.Id, route, costs.BlockHours, costs.Variable,
                    log.BlockInUtc ?? Now, ct);
                // The owner's late-hours step runs only when block-in is known. It gets the full
                // charge if the rental has no owner company, or otherwise what was actually paid
                // out.
                if (log.BlockInUtc is { } rentalBlockIn)
                    await FleetService.RefundCharterTimeAsync(jet, rental,
                        rental.OwnerCompanyId is null ? hourlyCharge : paid, rentalBlockIn, db, ct);
            }
        }
        else
        {
            // The ledger always gets this line, but the jet's reserve only grows when the variable
            // cost is positive.
            Post(LedgerCategory.MaintenanceWork, costs.Variable,
                string.Create(CultureInfo.InvariantCulture,
                    $"Maintenance and reserves {route}: {costs.BlockHours:0.00} block h"));
            if (costs.Variable > 0)
                jet.MaintenanceReserve += costs.Variable;
        }

        // There is an event crowd only when the service exists and a landing time is recorded. The
        // arrival ICAO is assumed present once landed.
        var airport = _crowds is not null && log.LandingUtc is { } landingUtc
            ? await _crowds.AtAsync(log.ArrivalIcao!, landingUtc, ct)
            : null;
        var fbo = EventCrowds.Fee(costs.Fees, airport);
        Post(LedgerCategory.FboCosts, fbo,
            airport is null ? $"Landing and handling at {log.ArrivalIcao ?? "?"}"
                : $"Landing and handling at {log.ArrivalIcao} during {airport.Name}");

        // Overflow parking is charged during an event when the trip holds no slot that day. A
        // flight with no trip id always pays it.
        if (airport is not null && _slots is not null && jet.Type is { } type
            && (tripId is not { } ownTrip || !await _slots.HoldsAsync(db, ownTrip,
                log.ArrivalIcao!, EventSlots.Day(log.LandingUtc!.Value), ct)))
        {
            var overflow = _slots.OverflowFee(type.Class, airport);
            Post(LedgerCategory.FboCosts, overflow,
                $"Overflow parking at {log.ArrivalIcao} during {airport.Name}: no FBO slot");
            // The running total includes overflow so that the log line below reports it. Ground
            // power is not added.
            fbo += overflow;
        }

        // Ground power needs squawks enabled, a known type and arrival, and a positive class
        // charge. The squawk query only runs after all of those pass, and it looks for an unfixed,
        // severity-0 squawk that grounds the jet.
        var gpu = _maintenance?.Squawks is { Enabled: true } ? jet.Type is not { } gt
            ? null : log.ArrivalIcao is null ? (decimal?)null : SquawkRules.GroundPower(gt.Class, _maintenance.Squawks)
                is > 0 and var charge && await db.Squawks.AnyAsync(s => s.AircraftId == jet.Id
                    && s.FixedUtc == null && s.Severity == 0
                    && s.Limit == SquawkLimit.Apu, ct)
                ? charge : (decimal?)null : null;
        if (gpu is { } charge2)
            Post(LedgerCategory.FboCosts, charge2,
                $"Ground power at {log.ArrivalIcao}: {jet.Registration}'s APU is out");

        _log.LogInformation(
            "Flight costs {Route}: variable {Variable:N0}, fees {Fees:N0} USD ({Hours:0.00} block h, burned {Burn:N0} lb)",
            route, costs.Variable, fbo, costs.BlockHours, costs.FuelBurnLb);
    }

    /// <summary>Records a settled trip in the market totals once its save goes through: flown, with the
    /// revenue it paid (a repeat when the client had flown with the company before), or called off.</summary>
    private async Task RecordFlownAsync(SaveDbContext db, Trip trip, TripSettlement s, CancellationToken ct)
    {
        if (_market is null) return;
        if (s.Outcome is TripOutcome.Cancelled or TripOutcome.NoShow)
        {
            _market.OnSaved(db, b => b.Cancelled(trip, Now));
            return;
        }
        var repeat = trip.ClientId is { } clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == trip.CompanyId && r.TripsFlown > 0, ct);
        _market.OnSaved(db, b => b.Flown(trip, s.Revenue, repeat, Now));
    }

    /// <summary>Close the books on a freelance trip: the missed-job fee for a refusal, and the
    /// pilot's agreed share of what the trip settled for.</summary>
    private async Task SettleTripAsync(SaveDbContext db, Trip trip,
        TripSettlement s, CancellationToken ct)
    {
        // The trip is stamped settled before it is recorded as flown.
        trip.SettledUtc = Now;
        await RecordFlownAsync(db, trip, s, ct);
        if (s.Outcome == TripOutcome.Cancelled)
        {
            // The fee is the pilot's share of the penalty: a 10,000 penalty at 35% posts -3,500. A
            // missing company id throws.
            var fee = Math.Round(s.Penalty * trip.PilotSharePercent / 100m,
                0, MidpointRounding.AwayFromZero);
            if (fee > 0)
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now,
                    Category = LedgerCategory.Penalty, Amount = -fee,
                    TripId = trip.Id,
                    Description = string.Create(CultureInfo.InvariantCulture,
                        $"Missed freelance job {Itinerary.Route(trip, "→")} "
                        + $"for {trip.OperatorName}: your {trip.PilotSharePercent:0.#}% "
                        + $"of its {s.Penalty:N0} fee"),
                });
        }
        // Only positive pay is posted, so a trip that earns nothing leaves no credit line.
        var take = PilotPay(trip, s);
        if (take > 0)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value, OccurredUtc = Now,
                Category = LedgerCategory.PilotPay, Amount = take,
                TripId = trip.Id,
                Description = string.Create(CultureInfo.InvariantCulture,
                    $"Freelance pay {Itinerary.Route(trip, "→")} "
                    + $"for {trip.OperatorName} ({trip.PilotSharePercent:0.#}% of {s.Revenue:N0})"),
            });
        // The operator is credited with the leg flown in its aircraft, less the pilot's share.
        if (s.Outcome is not (TripOutcome.Cancelled or TripOutcome.NoShow) && trip.OperatorId is { } operatorId
            && await db.Operators.FindAsync([operatorId], ct) is { } op)
            OperatorBooksService.Flew(op, s.Revenue - take, trip.EstimatedBlockHours);
    }
}
