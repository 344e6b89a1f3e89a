/*
 * Another version's flight filing, moved out of TripService.CompleteLeg.cs and left out of the build: a
 * CompleteLegCoreAsync over LandOnTripAsync and crew reminders (TripService.ApplyFlight.cs's ApplyFlightAsync
 * files flights in this version), and a hangar-occupancy and fuel-stop receipt step at parking
 * (FinanceTransaction, OccupantKind, charter drums) this version has not.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Finance;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService
{
    /// <summary>
    /// After the lock and the log load, the order is: replay a stored result, settle a flight that
    /// never departed, then branch on whether the log names an aircraft and whether a crew trip was
    /// given. Every outcome decided in this method is stored through SaveAppliedAsync, so a later
    /// call for the same log replays it.
    /// </summary>
    private async Task<LegCompletion> CompleteLegCoreAsync(Guid flightLogId, Guid? crewTripId, CancellationToken ct)
    {
        // The lock is held through the save, so two calls for one log cannot both pass the applied
        // check.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        var log = await db.FlightLogs.SingleAsync(f => f.Id == flightLogId, ct);
        // Already applied: the stored completion is returned and nothing is charged again.
        if (log.AppliedResultJson is not null)
        {
            return AppliedBefore(log);
        }
        // Here a never-departed flight is marked applied, so it is not revisited.
        if (log.BlockOutUtc is null) return await SaveAppliedAsync(db, log, new LegCompletion(
                LegResult.Continue, null, "This flight never went wheels-up, so there's nothing to settle."), ct);

        Aircraft? jet;
        if (log.AircraftId is { } registered)
        {
            jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == registered, ct);
            if (jet is null) return await SaveAppliedAsync(db, log, new LegCompletion(
                    LegResult.Continue, null, "The aircraft this flight was flown in isn't in your fleet."), ct);
            if (crewTripId is null)
            {
                // Looks for a dispatched or in-progress trip with any leg in this aircraft. Legs
                // are included for the count check below and for LandOnTripAsync.
                var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t =>
                    (t.Status == TripStatus.Accepted || t.Status == TripStatus.Accepted)
                    && t.Legs.Any(l => l.AircraftId == registered), ct);
                // This jet belongs to a pilot mid-trip rather than a charter (or the crew-leg
                // hand-off didn't come through): the crew logs their own flight and settles up.
                if (trip is { CaptainId: not null, Legs.Count: > 1 }) return await SaveAppliedAsync(db, log, new LegCompletion(
                        LegResult.Continue, null, $"{jet.Registration} was crewed when this flight count ended: your pilot records the flight.")
                        { RemindCrew = true }, ct);
                // The trip can be null here, or a captained trip with a single leg; both cases go
                // to LandOnTripAsync.
                return await LandOnTripAsync(db, jet, log, trip, freelance: false, crewed: crewTripId is not null, ct);
            }
            // A null mark is taken to mean the aircraft was already settled, so fuel and costs are
            // not booked a second time.
            if (jet.InFlightSinceUtc is null) return await SaveAppliedAsync(db, log, new LegCompletion(
                    LegResult.Continue, null, "A crew flight whose aircraft is already settled: nothing to do."), ct);
            // This runs while the aircraft still carries its in-flight mark, before fuel, squawks
            // and costs.
            await ClearPlannedConflictsAsync(db, jet, log, ct);
            jet.InFlightSinceUtc = null;
            BurnFuel(jet, log);
            await RaiseSquawksAsync(db, jet, log, null, ct);
            // Costs carry the crew trip id, whereas the checkride passes null.
            await AccrueFlightCostAsync(db, jet, log, crewTripId, ct);
            var msg = $"{log.DepartureIcao} → {log.ArrivalIcao}: this flight counts on the company's books. Your pilot now brings the aircraft home.";
            return await SaveAppliedAsync(db, log,
                new LegCompletion(LegResult.Continue, null, msg) { RemindCrew = true }, ct);
        }
        // No aircraft and no dispatched trip: the log predates aircraft tracking.
        if (crewTripId is not null) return await SaveAppliedAsync(db, log, new LegCompletion(
                LegResult.Continue, null, "This sector predates aircraft tracking.") { RemindCrew = true }, ct);
        // No aircraft and no crew trip: the message names the call sign when the log has one.
        return await SaveAppliedAsync(db, log, new LegCompletion(
            LegResult.Continue, null, log.CallSign is { } cs
                ? $"Flight {cs} was flown without a company aircraft onboard: outside the charter's books."
                : "This flight wasn't tracked onto any aircraft."), ct);
    }

    /// <summary>
    /// Walks the aircraft into its arrival FBO's hangar when one is free, retiring any
    /// stay it still held here from a leg it was never collected for.
    /// </summary>
    private async Task HangarAtParkAsync(SaveDbContext db, Aircraft jet, FlightLog log,
        FacilityOptions facilities, FuelQuote? parkedQuote, CancellationToken ct)
    {
        // The aircraft leaves any current hangar before the arrival check, so a flight that didn't
        // arrive still ends the old stay.
        await LeaveHangarAsync(db, jet, log.BlockInUtc ?? Now, ct);
        if (log.Outcome is not FlightOutcome.Valid || log.ArrivalIcao is not { } at) return;

        var arrivalLeg = log.PlannedTripLegId is { } planned
            ? await db.TripLegs.FirstOrDefaultAsync(l => l.Id == planned, ct)
            : null;
        // Example: with no FBO named on the planned leg, the home FBO wins if the quote lists it,
        // otherwise the FBO whose display name sorts first.
        var hangarId = arrivalLeg is { ArrivalFboId: { } wanted, ToIcao: var toIcao } && toIcao == at
            ? wanted
            : parkedQuote?.Prices.OrderBy(p => p.Fbo.Id == jet.HomeFboId ? 0 : 1)
                .ThenBy(p => p.Fbo.DisplayNameOverride ?? p.Fbo.Name).First().Fbo.Id;
        if (hangarId is null) return;

        var when = log.BlockInUtc ?? Now;
        // The captain of the crew leg's trip sets the occupant kind: with a captain it is a crewed
        // flight, without one a charter.
        var crew = arrivalLeg?.CrewLeg is { } leg ? await db.Trips.AsNoTracking()
            .Where(t => t.Id == leg.TripId).Select(t => t.CaptainId).FirstOrDefaultAsync(ct) : null;
        new FacilityService(db, facilities) { HangarCapacitySkipsTaken = true }
            .EnterHangar(jet, hangarId, when, crew is not null ? OccupantKind.CrewedFlight : OccupantKind.Charter, arrivalLeg, crew);
    }

    /// <summary>
    /// Fuels the aircraft at the FBO it parked at: a pilot's own flight refuels the tank, a refusing FBO
    /// leaves a zero fuel entry with its reason, and a charter's leg tops up the charter's drum once per occupancy.
    /// </summary>
    private async Task RecordStopAsync(SaveDbContext db, Aircraft jet, FlightLog log, Trip? trip, TripLeg? leg,
        FuelQuote quote, string fboId, FacilityOptions facilities, CancellationToken ct)
    {
        var stoppedAt = log.BlockInUtc ?? Now;
        // A non-null refusal means this FBO won't fuel the aircraft.
        var refusal = FuelService.Refusal(quote, fboId);

        // A pilot's booking exists only to put fuel in the tank to fly home on — not to take
        // delivery of a load nobody will use.
        var provision = trip is null && quote.Prices.Count > 1
            ? FuelService.ProvisionFor(jet, quote, fboId) : null;
        // Three cases: a normal refuel, a booked zero entry for a refusal, or only a warning when
        // a provision reason exists. Example: with no trip and two priced FBOs, a returned
        // provision logs a warning and nothing is refuelled.
        if (refusal is null && provision is null)
        {
            await _fuel!.RefuelAsync(db, jet, quote, fboId, FuelSale.Kinds.Refuel, stoppedAt);
        }
        else if (refusal is not null)
        {
            // Nothing filled at a refusing FBO, but the refusal is still booked as a zero fuel entry.
            db.Transactions.Add(new FinanceTransaction
            {
                CompanyId = jet.CompanyId, Kind = TransactionKind.Fuel, Amount = Usd.Zero,
                OccurredAtUtc = stoppedAt, AircraftId = jet.Id, FboId = fboId, TripId = trip?.Id,
                CounterpartyKey = $"FBO:{fboId}", GameDate = GameCalendar.From(stoppedAt),
                Description = trip is { DispatcherName: var dispatcher and not null }
                    ? $"Fuel at {FboName(quote, fboId)} on {dispatcher}'s account: {refusal}"
                    : $"Fuel at {FboName(quote, fboId)}: {refusal}",
            });
        }
        else
        {
            _log.LogWarning("Pilot's fuel at {Icao} stopped short: {Reason}", quote.Airport.Icao, provision!.Reason);
        }

        // The charter drum is topped up once per occupied departure. FedBlockOutUtc remembers the
        // block-out already fed, so an occupied leg settled again with the same block-out is
        // skipped, while unoccupied legs always top up.
        if (trip is { IsFreelance: false } && leg is not null
            && (!leg.IsOccupied || leg.FedBlockOutUtc != log.BlockOutUtc))
        {
            if (leg.IsOccupied) leg.FedBlockOutUtc = log.BlockOutUtc;
            await _fuel!.TopUpCharterDrumAsync(db, jet, quote, fboId, stoppedAt,
                $"Refuelled at {FboName(quote, fboId)} for the flight on {trip.OperatorName}'s trip at {stoppedAt:yyyy-MM-dd}.",
                refusal, provision?.Reason);
        }
    }
}
