/*
 * Applies one finished tracked flight to the game state under a game-wide lock, using one database
 * context that SaveAppliedAsync saves on every normal exit. The log is stamped as applied first,
 * so a repeat call returns AppliedBefore instead of filing the flight twice. Control narrows step
 * by step. Flights that never left the stand, freelance flights, aircraft gone from the fleet,
 * flights outside an active leg and flights from the wrong airport each return early. Only a
 * flight on the trip's active leg reaches the trip rules, the long-wait split, settlement and the
 * pilot's message.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Files one tracked flight into the fleet and, when it flew the trip's
    /// active leg, into the trip: wear, parking, costs, crew and riders, the
    /// trip's timetable, a split for a long wait, and the settlement once the
    /// trip is done. A flight already applied returns its earlier result.
    /// </summary>
    public async Task<LegCompletion> ApplyFlightAsync(Guid flightLogId, Guid? crewTripId, CancellationToken ct)
    {
        // Held until the method returns, so concurrent calls for one flight can't both pass the
        // AppliedUtc check below.
        using var gameLock = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        var log = await db.FlightLogs.SingleAsync(f => f.Id == flightLogId, ct);
        // A flight already applied changes nothing and returns its earlier result, so retries are
        // harmless.
        if (log.AppliedUtc.HasValue)
        {
            return AppliedBefore(log);
        }

        // Set before any branch, so every early return below saves the flight as applied.
        log.AppliedUtc = Now;
        var company = await db.Companies.SingleAsync(ct);
        // An explicit crew trip takes precedence over the active trip; either lookup may yield
        // null, and a null trip means no trip leg is affected.
        var trip = crewTripId is { } crewTrip
            ? await CrewTripQuery(db, crewTrip).FirstOrDefaultAsync(ct)
            : await ActiveQuery(db).FirstOrDefaultAsync(ct);

        var delivery = log.Purpose == FlightPurpose.Delivery;
        // Freelance if the flight's purpose or its trip says so; freelance flights never load a
        // fleet aircraft, so aircraft stays null for them.
        var freelance = log.Purpose == FlightPurpose.Freelance || (trip?.IsFreelance ?? false);
        Aircraft? aircraft = freelance
            ? null
            : await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == log.AircraftId, ct);
        if (aircraft is not null)
        {
            // Cleared before the block-out check, so even a flight that never left the stand
            // releases the aircraft.
            aircraft.InFlightSinceUtc = null;
        }

        if (!log.BlockOutUtc.HasValue)
        {
            return await SaveAppliedAsync(db, log, new LegCompletion(LegResult.Continue, null,
                "Nothing was flown (tracking ended before the aircraft left the stand), so nothing changed."), ct);
        }

        // Only arrived flights are checked. A voided flight still runs the trip path below with
        // valid false: it skips wear, parking and costs, but its leg is linked and judged by the
        // trip rules.
        var voidReason = log.Outcome == FlightOutcome.Valid
            ? await WrongAircraftAsync(db, log, trip, aircraft, ct)
            : null;
        if (voidReason is not null)
        {
            log.Outcome = FlightOutcome.Voided;
            log.VoidReason = voidReason;
            _log.LogWarning("Flight {Id} voided: {Reason}", log.Id, voidReason);
        }

        // Voided and aborted flights don't move the pilot. A null pilot location stays null rather
        // than being set here.
        if (!delivery && log.Outcome == FlightOutcome.Valid)
        {
            var arrival = log.ArrivalIcao;
            if (arrival is not null && company.PilotLocationIcao is not null)
            {
                company.PilotLocationIcao = arrival;
            }
        }

        if (freelance)
        {
            return await CompleteFreelanceLegAsync(db, log, trip, ct);
        }

        if (aircraft is null)
        {
            _log.LogWarning("Flight {Id}: aircraft {AircraftId} isn't in the fleet any more; the flight wasn't applied",
                log.Id, log.AircraftId);

            return await SaveAppliedAsync(db, log, new LegCompletion(LegResult.Continue, null,
                "The aircraft flown isn't in the fleet any more, so the flight wasn't applied."), ct);
        }

        // The trip's copilot overrides the log's. The pilot is then the copilot if set, else the
        // captain, else null; that pilot is the one passed to wear and squawks.
        if (trip?.CopilotId is { } tripCopilotId && !trip.IsFreelance)
        {
            log.CopilotId = tripCopilotId;
        }

        var pilot = log.CopilotId is { } copilotId
            ? await db.Crew.FindAsync([copilotId], ct)
            : log.CaptainId is { } captainId
                ? await db.Crew.FindAsync([captainId], ct)
                : null;

        var valid = voidReason is null;
        if (valid)
        {
            UpdateJet(aircraft, log);
            var wear = ApplyWear(aircraft, log, pilot);
            await RaiseSquawksAsync(db, aircraft, log, pilot, ct);
            await FleetService.RentalDamageAsync(db, aircraft, wear, ct);
        }

        // Parking gets the leg only when it is active and this flight departed its origin airport.
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        if (valid)
        {
            await ParkAsync(db, aircraft, log, trip,
                leg is { Status: LegStatus.Dispatched } && log.DepartureIcao == leg.FromIcao ? leg : null, ct);
        }

        // A flight with no active trip leg books its costs against no trip. It returns a null
        // completion unless voided.
        if (trip is null || leg is not { Status: LegStatus.Dispatched })
        {
            if (valid)
            {
                await AccrueFlightCostAsync(db, aircraft, log, null, ct);
                if (_cabins is not null)
                {
                    await _cabins.LandedAsync(db, null, null, aircraft, log, ct);
                }
            }

            return await SaveAppliedAsync(db, log,
                voidReason is null ? null : new LegCompletion(LegResult.Continue, null, "Flight voided: " + voidReason), ct);
        }

        // A flight from the wrong airport books costs against no trip and leaves the leg
        // untouched.
        if (log.DepartureIcao != leg.FromIcao)
        {
            if (valid)
            {
                await AccrueFlightCostAsync(db, aircraft, log, null, ct);
            }

            return await SaveAppliedAsync(db, log, new LegCompletion(LegResult.Continue, null,
                $"This flight left {log.DepartureIcao}, but the leg departs {leg.FromIcao}; it wasn't counted for the trip."), ct);
        }

        // An aborted flight books costs to the trip, but the leg isn't linked to this log.
        if (log.Outcome == FlightOutcome.Aborted)
        {
            if (valid)
            {
                await AccrueFlightCostAsync(db, aircraft, log, trip.Id, ct);
            }

            return await SaveAppliedAsync(db, log, Aborted(trip, leg, log), ct);
        }

        // From here on the leg is tied to this log, even when the flight was voided.
        leg.FlightLogId = log.Id;
        if (valid)
        {
            await AccrueFlightCostAsync(db, aircraft, log, trip.Id, ct);
        }

        await CrewFlewAsync(db, trip, log, ct);
        await RidersFlewAsync(db, trip, leg, log, ct);
        if (valid && _cabins is not null)
        {
            await _cabins.LandedAsync(db, trip, leg, aircraft, log, ct);
            await _cabins.ServedAsync(db, trip, leg, aircraft, log, ct);
        }

        if (log.BlockOutUtc is { } blockOut)
        {
            TripRules.RecordBlockOut(trip, leg, blockOut);
        }

        if (log.Outcome == FlightOutcome.Valid && log.BlockOutUtc is { } departed)
        {
            // For example, if the client left 3 h early, each booked return trip of this trip is
            // moved 3 h earlier.
            var early = TripRules.FollowFirstLeg(trip, leg, departed);
            if (early > TimeSpan.Zero)
            {
                foreach (var returnTrip in await db.Trips.Include(t => t.Legs)
                             .Where(t => t.ReturnOfTripId == trip.Id && t.Status == TripStatus.Booked)
                             .ToListAsync(ct))
                {
                    TripRules.MoveEarlier(returnTrip, early, _money.Penalties);
                }

                _log.LogInformation("The client left {Hours:0.#} h early: the trip's later legs follow", early.TotalHours);
            }
        }

        if (log.Outcome == FlightOutcome.Valid && log.ArrivalIcao == leg.ToIcao && log.BlockInUtc is { } blockIn)
        {
            TripRules.FollowQuickStop(trip, leg, blockIn);
        }

        Trip? later = null;
        // When the rules find a wait at the leg's destination longer than MaxWaitHours, the
        // remaining legs are split off into a new booked trip.
        if (log.Outcome == FlightOutcome.Valid && log.ArrivalIcao == leg.ToIcao
            && TripRules.LongWaitAt(trip, leg, log.BlockInUtc ?? Now, _charter.Itineraries.MaxWaitHours) is { } splitAt)
        {
            later = Itinerary.Split(trip, splitAt);
            later.Status = TripStatus.Booked;
            later.CompanyId = company.Id;
            // The split trip has no captain, keeps the same aircraft unless freelance, and
            // inherits the original acceptance time.
            later.CaptainId = null;
            later.BookedAircraftId = trip.IsFreelance ? null : aircraft?.Id;
            later.PostedUtc = Now;
            later.ExpiresUtc = TripRules.NoShowLimitUtc(later, _money.Penalties);
            later.AcceptedUtc = trip.AcceptedUtc ?? Now;
            db.Trips.Add(later);
            if (_slots is not null)
            {
                await _slots.CarryOverAsync(db, trip, later, ct);
            }

            // The original trip's later legs are marked Rebooked, because they now belong to the
            // split trip.
            foreach (var moved in trip.Legs.Where(l => l.Sequence > leg.Sequence))
            {
                moved.Status = LegStatus.Voided;
            }

            // Example: block-in 10:00 and a window opening 16:00 the next day log a 30 h wait.
            _log.LogInformation("The client waits {Hours:0} h at {Stop}: the rest is booked for later, {Route}",
                (later.DepartureWindowStartUtc - (log.BlockInUtc ?? Now)).TotalHours,
                leg.ToIcao,
                Itinerary.Route(later, "->"));
        }

        // Taken before Land, so InsertNewLegs can add only the legs the rules create now.
        var legIds = trip.Legs.Select(l => l.Id).ToHashSet();
        // A missing arrival airport is passed as four question marks, and a missing block-in as
        // now.
        var (result, settlement) = TripRules.Land(trip, leg, log.ArrivalIcao ?? "????",
            log.Outcome == FlightOutcome.Valid, log.VoidReason, log.BlockInUtc ?? Now, _money);
        AssignFlightNumbers(trip);
        InsertNewLegs(db, trip, legIds);
        await JudgeLandedNoticesAsync(db, trip, ct);

        // The FBO is told of the arrival only when a valid flight landed at the leg's destination
        // and the aircraft is parked at an FBO there.
        if (_crew is not null && valid
            && log.Outcome == FlightOutcome.Valid && log.ArrivalIcao == leg.ToIcao
            && aircraft is not null
            && aircraft.ParkedFboId is { } fboId && aircraft.ParkedAtIcao == leg.ToIcao)
        {
            await _crew.PlayerAsync(db, fboId, leg.ToIcao, log.BlockInUtc ?? Now, ct);
        }

        string? booked = null;
        // A settlement exists only when the trip is settled; the booking and any return trip
        // follow it.
        if (settlement is not null)
        {
            booked = await SettleAsync(db, trip, settlement, log, false, null, ct);
            await BookReturnAsync(db, trip, ct);
        }

        // The split trip wins. Otherwise, on completion, a booked return trip is searched first
        // among tracked entities, so one added in this context is found before the database query
        // runs.
        var rest = later ?? (result == LegResult.Settled
            ? db.Trips.Local.FirstOrDefault(t => t.ReturnOfTripId == trip.Id && t.Status == TripStatus.Booked)
              ?? await db.Trips.AsNoTracking()
                  .FirstOrDefaultAsync(t => t.ReturnOfTripId == trip.Id && t.Status == TripStatus.Booked, ct)
            : null);

        // The ready time is shown, in UTC with invariant culture, only if it is still in the
        // future.
        var message = result switch
        {
            LegResult.Settled => settlement!.Note
                + (booked is null ? "" : "\n" + booked)
                + (rest is null ? "" : "\n" + RestNote(rest)),
            LegResult.AwaitingDecision =>
                $"You landed at {trip.DivertedAtIcao}, not {leg.ToIcao}. Choose what happens next on the Trip page.",
            _ => TripRules.NextLeg(trip) is { } next
                ? "Leg done. Next: " + next.FromIcao + " → " + next.ToIcao
                  + (TripRules.ReadyFromUtc(trip, next) is { } ready && ready > Now
                      ? $". The client is ready at {next.FromIcao} from {ready.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture)}Z: be there with the aircraft before then."
                      : ".")
                : "Leg done.",
        };

        // The single save for this path; logging happens after it succeeds.
        var completion = await SaveAppliedAsync(db, log, new LegCompletion(result, settlement, message), ct);
        _log.LogInformation("Trip leg {Seq} {From}->{To} landed at {Arrival}: {Result}. {Message}",
            leg.Sequence, leg.FromIcao, leg.ToIcao, leg.ArrivalIcao, result, message);

        return completion;
    }

    /// <summary>Raises what the leg's flying earned on the aircraft; the pilot's discipline weighs on
    /// wear's draw as it does on the wear itself. Nothing without maintenance and fleet options.</summary>
    private Task RaiseSquawksAsync(SaveDbContext db, Aircraft jet, FlightLog log, CrewMember? pilot, CancellationToken ct)
    {
        if (_maintenance is not null && _fleet is not null)
            db.Squawks.AddRange(MaintenanceService.RaiseAfterFlight(jet, log, _maintenance, _fleet, _random, Now, null,
                pilot is not null && _crewTime is { } crew ? BelveRo.Core.Crew.CrewRules.WearFactor(pilot.Discipline, crew) : 1));
        return Task.CompletedTask;
    }

    /// <summary>Credits a flown leg to the hired crew: the first officer beside the player, then the
    /// seated relief pilots; the pilot count decides which duty limit applies.</summary>
    private async Task CrewFlewAsync(SaveDbContext db, Trip trip, FlightLog log, CancellationToken ct)
    {
        var pilots = 2 + await db.TripReliefPilots.CountAsync(r => r.TripId == trip.Id, ct);
        if (log.CopilotId is { } copilotId && await db.Crew.FindAsync([copilotId], ct) is { } fo)
        {
            PilotFlew(db, trip, log, fo);
            if (log.Purpose != FlightPurpose.Company) BesidePlayer(db, trip, log, fo, pilots);
        }
        await ReliefFlewAsync(db, trip, log, pilots, ct);
    }
}
