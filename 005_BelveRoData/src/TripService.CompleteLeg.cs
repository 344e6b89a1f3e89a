/*
 * Settles logged flights against the fleet, the trips and the books under one game lock. Each
 * flight log is applied once, and its outcome is stored on the log as JSON so that a repeat call
 * replays it instead of charging again. A company aircraft's flight clears the in-flight mark,
 * burns fuel, raises squawks and books costs, while a crew flight stops there and leaves the trip
 * to the crew. A freelance flight advances the dispatched leg through TripRules and settles the
 * trip when it ends. Parking picks an FBO, hangars the aircraft and books its fuel, and a separate
 * sweep clears stale in-flight and block-out marks.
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

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Settles a checkride flown in the company's own aircraft: its fuel, squawks and costs are booked
    /// once. A flight already applied, one that never departed, or one whose aircraft isn't in the fleet
    /// is left alone.
    /// </summary>
    public async Task ApplyCheckrideFlightAsync(Guid flightLogId, CancellationToken ct = default)
    {
        FlightLog log;
        Aircraft? jet;

        // All reads and writes run inside the game lock, so a second settle of the same log waits
        // and then finds AppliedResultJson already set.
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            log = await db.FlightLogs.SingleAsync(f => f.Id == flightLogId, ct);
            // Unlike ApplyFlightAsync, this returns without storing a snapshot for a
            // never-departed or fleetless flight, so such a log can still be settled by a later
            // call.
            if (log.AppliedResultJson is not null || log.BlockOutUtc is null) return;

            jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == log.AircraftId, ct);
            if (jet is null) return;

            // ??= keeps an applied time that was already stamped.
            log.AppliedUtc ??= Now;
            jet.InFlightSinceUtc = null;
            BurnFuel(jet, log);
            await RaiseSquawksAsync(db, jet, log, pilot: null, ct);
            await AccrueFlightCostAsync(db, jet, log, null, ct);
            // A checkride belongs to no trip, so the stored result is ProgressNoChange with no
            // settlement.
            await SaveAppliedAsync(db, log,
                new LegCompletion(LegResult.Continue, null, "A checkride in the company's own aircraft: its fuel, squawks and costs."), ct);
        }
    }

    /// <summary>
    /// Clears the in-flight mark from aircraft no open crew leg holds, and the block-out from legs in
    /// progress that no crewed trip holds, for when no flight is being tracked.
    /// </summary>
    public async Task ClearInFlightMarksAsync(CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);

            // These two queries are never materialised: Contains below turns them into SQL
            // subqueries.
            var crewTrips = db.Trips.Where(t => t.Status == TripStatus.Accepted && t.CaptainId != null).Select(t => t.Id);
            // Any crew leg that is not completed or cancelled still holds its aircraft, even one
            // that is only planned.
            var crewAircraft = db.CrewLegs
                .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
                .Select(l => l.AircraftId);

            // Example: an aircraft marked in flight with a planned crew leg keeps its mark, while
            // one with only completed crew legs loses it.
            var marked = await db.Aircraft
                .Where(a => a.InFlightSinceUtc != null && !crewAircraft.Contains(a.Id)).ToListAsync(ct);
            // An in-progress leg keeps its block-out only while its trip is in progress with a
            // captain. The leg of an uncrewed trip is returned to not having departed.
            var legs = await db.TripLegs
                .Where(l => l.Status == LegStatus.Dispatched && l.BlockOutUtc != null && !crewTrips.Contains(l.TripId))
                .ToListAsync(ct);

            // Nothing to clear, so it returns without saving or logging.
            if (marked.Count == 0 && legs.Count == 0) return;

            foreach (var jet in marked) jet.InFlightSinceUtc = null;
            foreach (var leg in legs) leg.BlockOutUtc = null;
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Cleared the in-flight mark on {Count} aircraft and {Legs} legs (no flight is being tracked)",
                marked.Count, legs.Count);
        }
    }

    /// <summary>
    /// A null crewTripId files the flight against the active trip (ApplyFlightAsync).
    /// </summary>
    public Task<LegCompletion> CompleteLegAsync(Guid flightLogId, CancellationToken ct = default) =>
        ApplyFlightAsync(flightLogId, null, ct);

    /// <summary>
    /// Settles a flight a crew flew for the given trip.
    /// </summary>
    internal Task<LegCompletion> CompleteCrewLegAsync(Guid flightLogId, Guid tripId, CancellationToken ct = default) =>
        ApplyFlightAsync(flightLogId, tripId, ct);

    /// <summary>
    /// Stores the completion on the flight log as its applied snapshot and saves.
    /// </summary>
    private static async Task<LegCompletion> SaveAppliedAsync(SaveDbContext db, FlightLog log, LegCompletion completion, CancellationToken ct)
    {
        // AppliedBefore reads the snapshot back with the same AppliedJson options.
        log.AppliedResultJson = JsonSerializer.Serialize(completion, AppliedJson);
        await db.SaveChangesAsync(ct);
        return completion;
    }

    /// <summary>
    /// Replays a stored completion. A snapshot that fails to deserialize falls back to a generic
    /// already-applied message instead of throwing.
    /// </summary>
    private static LegCompletion AppliedBefore(FlightLog log)
    {
        if (log.AppliedResultJson is { } json)
        {
            try { return JsonSerializer.Deserialize<LegCompletion>(json, AppliedJson)!; }
            catch (JsonException) { /* unreadable snapshot: report it applied, nothing more to say */ }
        }

        return new LegCompletion(LegResult.Continue, null, "This flight was already applied to the trip and the aircraft.");
    }

    /// <summary>
    /// A flight that never lifted off: it counts as never departed, so the leg and the trip's
    /// departure marks come back and nothing is charged.
    /// </summary>
    private static LegCompletion Aborted(Trip trip, TripLeg leg, FlightLog log)
    {
        // The trip's first block-out is cleared only when this flight set it. For example, an
        // abort on the second leg leaves the first leg's departure time intact.
        if (trip.FirstBlockOutUtc == log.BlockOutUtc) trip.FirstBlockOutUtc = null;
        leg.BlockOutUtc = null;
        return new LegCompletion(LegResult.Continue, null,
            $"Flight aborted before touchdown: it counts as never having departed. Fly {leg.FromIcao} → {leg.ToIcao} again, or cancel the trip.");
    }

    /// <summary>
    /// Parks the aircraft at its arrival airport: at the leg's chosen FBO when the quote still offers it,
    /// else at the FBO an earlier fuel stop of the trip used, else at the default FBO for its fuel grade.
    /// Then hangars it and records the stop.
    /// </summary>
    private async Task ParkAsync(SaveDbContext db, Aircraft jet, FlightLog log, Trip? trip, TripLeg? leg, CancellationToken ct)
    {
        // Only an arrival at a known airport parks. Any other outcome leaves the parking, stand
        // and hangar fields as they were.
        if (log.Outcome is not FlightOutcome.Valid || log.ArrivalIcao is not { } at) return;

        // A leg that named its arrival FBO parks there.
        var chosen = leg is { ArrivalFboId: { } preferred, ToIcao: var toIcao } && toIcao == at ? preferred : null;
        // The quote is declared outside the try, so the checks after the catch see any quote
        // obtained before a failure.
        FuelQuote? quote = null;
        try
        {
            // With _fuel null there is no quote, and only the leg's own preference can survive.
            quote = _fuel is null ? null : await _fuel.QuoteAsync(at, ct);
            // The preference only holds where the quote still lists that FBO.
            if (chosen is not null && quote is not null && quote.Prices.All(p => p.Fbo.Id != chosen))
            {
                // Example: the leg prefers FBO X but the quote lists only Y and Z, so X is dropped
                // and the fuel-stop and default choices get their turn.
                chosen = null;
            }
            // A fuel stop earlier in the trip parks where that stop refuelled.
            if (chosen is null && quote is not null && trip is { IsFreelance: false }
                && leg is not null && leg.ToIcao == at
                && StopFboBefore(trip, leg) is { } stopFbo && quote.Prices.Any(p => p.Fbo.Id == stopFbo))
            {
                // Example: for leg 3 of stop S, where an earlier occupied leg of S named FBO A,
                // the aircraft parks at A if the quote still lists A.
                chosen = stopFbo;
            }
            // Otherwise the default FBO for the aircraft's fuel grade.
            chosen ??= quote is null ? null : FuelService.DefaultFbo(quote, null, FuelGrades.For(jet.Type, _money.Fuel));
        }
        catch (Exception ex)
        {
            // A failed lookup keeps whatever choice was made so far, and parking carries on.
            _log.LogWarning(ex, "No FBO found for {Registration} at {Icao}", jet.Registration, at);
        }
        // With no price list at the ramp, a leg that ends at a fuel stop isn't parked at an FBO.
        if (quote is null && chosen is not null && trip is not null && leg is not null && EndsAtFuelStop(trip, leg))
        {
            // Example: there is no quote, the leg preferred FBO B, and a later leg of the same
            // stop departs from here, so the aircraft is left without an FBO.
            chosen = null;
        }

        // ParkedAtIcao is set only together with an FBO, so an aircraft with no FBO has no parked
        // airport either.
        jet.ParkedFboId = chosen;
        jet.ParkedAtIcao = chosen is null ? null : at;
        // A stand is kept only when the leg named one for this airport and it parses and matches
        // the airport. Otherwise any old stand is cleared.
        jet.StandJson = leg is { ArrivalStandJson: { } stand, ToIcao: var standAt }
                        && standAt == at && ChosenStand.FromJson(stand)?.IsAt(at) == true ? stand : null;

        // The aircraft is recorded as parked at its FBO.
        ParkedOnly(db, jet, log, leg, at, chosen);
    }

    /// <summary>
    /// True when a later planned or in-progress leg of the same stop and occupancy departs from
    /// this leg's arrival airport.
    /// </summary>
    private static bool EndsAtFuelStop(Trip trip, TripLeg leg) =>
        leg.Stop is { } stop
        && trip.Legs.Any(l => l.Sequence > leg.Sequence && l.Stop == stop && l.IsOccupied == leg.IsOccupied
            && l.FromIcao == leg.ToIcao && l.Status is LegStatus.Pending or LegStatus.Dispatched);

    /// <summary>
    /// The arrival FBO of the first earlier occupied leg of the same stop; null where no stop preceded it.
    /// </summary>
    private static string? StopFboBefore(Trip trip, TripLeg leg) =>
        leg.IsOccupied && leg.Stop is { } stop
            ? trip.Legs.Where(l => l.IsOccupied && l.Stop == stop && l.Sequence < leg.Sequence
                && l.Status is LegStatus.Pending or LegStatus.Dispatched or LegStatus.Flown)
                  .MinBy(l => l.Sequence)?.ArrivalFboId
            : null;

    /// <summary>
    /// Adds a Parked use timed at block-in, falling back to now. Nothing is added without an FBO.
    /// </summary>
    private void ParkedOnly(SaveDbContext db, Aircraft jet, FlightLog log, TripLeg? leg, string at, string? fboId)
    {
        if (fboId is null) return;
        db.FboUses.Add(new FboUse
        {
            CompanyId = jet.CompanyId, AircraftId = jet.Id, AirportIcao = at, FboId = fboId,
            Kind = FboUseKind.Parked, AtUtc = log.BlockInUtc ?? Now, LegId = leg?.Id,
        });
    }

    /// <summary>The name a receipt carries for an FBO id (its display name when one is set).</summary>
    private static string FboName(FuelQuote quote, string fboId) =>
        quote.Prices.FirstOrDefault(p => p.Fbo.Id == fboId)?.Fbo is { } fbo
            ? fbo.DisplayNameOverride ?? fbo.Name
            : fboId;

    /// <summary>
    /// Marks the legs added to a trip since <paramref name="before"/> as new in the context.
    /// </summary>
    private static void InsertNewLegs(SaveDbContext db, Trip trip, IReadOnlySet<Guid> before)
    {
        // Legs present before keep their tracked state. Only new ids are forced to Added, so
        // SaveChanges inserts them instead of updating rows that don't exist.
        foreach (var added in trip.Legs.Where(l => !before.Contains(l.Id)))
            db.Entry(added).State = EntityState.Added;
    }

    /// <summary>
    /// Freelance flight: the dispatched leg was flown — mark it done, land it, and settle the trip if
    /// it was the last leg. A flight that isn't the dispatched leg is noted and left; an abort before
    /// touchdown returns the departure.
    /// </summary>
    private async Task<LegCompletion> CompleteFreelanceLegAsync(SaveDbContext db, FlightLog log, Trip? trip, CancellationToken ct)
    {
        // A logged flight in an operator's aircraft moves that aircraft to where it landed.
        if (log.Outcome == FlightOutcome.Valid && log.ArrivalIcao is { } arrival
            && await db.OperatorAircraft.FirstOrDefaultAsync(a => a.Id == log.AircraftId, ct) is { } operatorJet)
        {
            // The operator's aircraft moves even if the flight turns out not to count below.
            operatorJet.LocationIcao = arrival;
        }

        // The leg from TripRules.NextLeg must be in progress and must start where the log
        // departed; any other flight is stored as not counted.
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        if (trip is null || leg is null || leg.Status != LegStatus.Dispatched || log.DepartureIcao != leg.FromIcao)
            return await SaveAppliedAsync(db, log, new LegCompletion(LegResult.Continue, null,
                "This flight wasn't the dispatched freelance leg, so it wasn't counted."), ct);
        // An abort is stored as applied, with the leg's block-out returned by Aborted.
        if (log.Outcome == FlightOutcome.Aborted) return await SaveAppliedAsync(db, log, Aborted(trip, leg, log), ct);

        leg.FlightLogId = log.Id;
        // The block-out is recorded before Land so the landing sees the departure time.
        if (log.BlockOutUtc is { } departed) TripRules.RecordBlockOut(trip, leg, departed);
        // Leg ids are captured before Land so that InsertNewLegs can tell which legs Land added.
        var before = trip.Legs.Select(l => l.Id).ToHashSet();
        // flightValid is true only for an Arrived outcome.
        var (result, settlement) = TripRules.Land(trip, leg, log.ArrivalIcao ?? "????",
            flightValid: log.Outcome == FlightOutcome.Valid, log.VoidReason, log.BlockInUtc ?? Now, _money);
        // Flight numbers are assigned after Land, so any added legs get one before they are marked
        // Added.
        AssignFlightNumbers(trip);
        InsertNewLegs(db, trip, before);
        // Booking happens only when Land produced a settlement, and its note is appended to the
        // completion message.
        var note = settlement is null ? null : await SettleAsync(db, trip, settlement, log, false, null, ct);
        // Example: revenue 1,234.50 at a 40 percent share is 493.80, shown as a pilot share of
        // 494.
        var message = result switch
        {
            LegResult.Settled => settlement!.Note + $" Your share: {Usd.Text(PilotPay(trip, settlement))}." + (note is null ? "" : "\n" + note),
            LegResult.AwaitingDecision =>
                $"You landed at {trip.DivertedAtIcao}, not {leg.ToIcao}. Choose what happens next on the Trip page.",
            _ => "Leg done.",
        };
        var completion = await SaveAppliedAsync(db, log, new LegCompletion(result, settlement, message), ct);
        _log.LogInformation("Freelance leg {From}->{To} for {Operator}: {Result}. {Message}", leg.FromIcao, leg.ToIcao, trip.OperatorName, result, message);
        return completion;
    }

    /// <summary>
    /// Why the logged airframe doesn't count on the trip, or null when it does:
    /// always null with no trip, for a freelance trip, the company's own or an operator's aircraft.
    /// </summary>
    private static async Task<string?> WrongAircraftAsync(SaveDbContext db, FlightLog log, Trip? trip, Aircraft? jet, CancellationToken ct)
    {
        // Rejection applies only to a company charter flown in an airframe that is neither the
        // company's own nor an operator's aircraft.
        if (trip is null || trip.IsFreelance || jet is not null
            || await db.OperatorAircraft.AnyAsync(a => a.Id == log.AircraftId, ct)) return null;
        // The int? projection lets an absent row read as null, distinct from a sequence of 0. Any
        // leg of this trip in this airframe selects the impoundment message; no such leg selects
        // the wrong-aircraft message.
        return await db.TripLegs.Where(l => l.TripId == trip.Id && l.AircraftId == log.AircraftId).Select(l => (int?)l.Sequence).FirstOrDefaultAsync(ct) is null
            ? $"The flight from {log.DepartureIcao} was flown in {log.AircraftTypeName}, not one of {trip.OperatorName}'s aircraft, so it wasn't counted on this charter."
            : $"The flight from {log.DepartureIcao} was flown before its owner was impounded, so it wasn't counted on this charter.";
    }

    /// <summary>
    /// The distance in nautical miles from an airport to a position; null when the airport is unknown.
    /// </summary>
    private async Task<double?> DistanceToAsync(string icao, double latitude, double longitude, CancellationToken ct)
    {
        // Airport data comes from a separate context created through _world and disposed when the
        // method returns.
        await using var world = await _world.CreateDbContextAsync(ct);
        var airport = await world.Airports.AsNoTracking().FirstOrDefaultAsync(x => x.Icao == icao, ct);
        // An unknown ICAO gives null rather than a distance.
        return airport is null ? null : GeoMath.DistanceNm(airport.Latitude, airport.Longitude, latitude, longitude);
    }

    /// <summary>The pilot's share of a settlement's revenue, rounded to whole units and never negative.</summary>
    private static decimal PilotPay(Trip trip, TripSettlement s) =>
        Math.Max(0m, Math.Round(s.Revenue * trip.PilotSharePercent / 100m, 0, MidpointRounding.AwayFromZero));
}
