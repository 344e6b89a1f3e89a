/*
 * Moves one crew leg forward at its due moment. It loads the leg's trip (with legs and client) and
 * aircraft (with type), then ends the leg if the trip is not running, has no captain, or the
 * aircraft or its type is missing. It also releases the leg if it is gone from the trip. A leg
 * still on the ground past the trip cutoff settles the trip early. Otherwise the phase picks the
 * next step, and most steps share the save at the end.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Advances the leg a non-player captain flies, one due moment at a time.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
	public async Task AdvanceAsync(
		SaveDbContext db,
		CrewLeg leg,
		DateTime now,
		CancellationToken ct)
	{
		// Callers must pass a leg with a scheduled moment; a null NextMomentUtc throws here.
		var due = leg.NextMomentUtc!.Value;
		var trip = await db.Trips
			.Include(t => t.Legs)
			.Include(t => t.Client)
			.FirstOrDefaultAsync(t => t.Id == leg.TripId, ct);

		// An aircraft sold away out from under its captain's leg sets the
		// leg aside rather than leaving mission steps to be deducted for an
		// airframe that is not there.
		var aircraft = await db.Aircraft
			.Include(a => a.Type)
			.FirstOrDefaultAsync(a => a.Id == leg.AircraftId, ct);
		if (trip is null || trip.Status != TripStatus.Accepted
			|| trip.CaptainId is null || aircraft?.Type is null)
		{
			// A leg that already has a flight log ends as Reported, one without ends as Released;
			// a null moment stops further advances.
			leg.Phase = leg.FlightLogId is null
				? CrewLegPhase.Done : CrewLegPhase.Reported;
			leg.NextMomentUtc = null;
			await db.SaveChangesAsync(ct);
			return;
		}

		var current = trip.Legs.FirstOrDefault(x => x.Id == leg.TripLegId);
		// Also released when the trip no longer counts this leg as Pending or Dispatched but no
		// flight log exists.
		if (current is null
			|| (current.Status is not (LegStatus.Pending or LegStatus.Dispatched)
				&& leg.FlightLogId is null))
		{
			leg.Phase = CrewLegPhase.Done;
			leg.NextMomentUtc = null;
			await db.SaveChangesAsync(ct);
			return;
		}

		// Once the aircraft is airborne the leg runs to its end; only a leg
		// still on the ground is settled when the cutoff has passed.
		if (leg.Phase is not (CrewLegPhase.Airborne or CrewLegPhase.Airborne
			or CrewLegPhase.Landed)
			&& leg.Phase != CrewLegPhase.Landed
			&& TripRules.IsPastCutoff(trip, due, economy.Penalties, false))
		{
			// Settlement is timed at the due moment, not at now.
			await SettleEarlyAsync(
				db, trip, TripRules.Cutoff(trip, economy), due, ct);
			return;
		}

		switch (leg.Phase)
		{
			case CrewLegPhase.Planned:
				await HoldAsync(db, leg, due, ct);
				break;
			case CrewLegPhase.Reported:
				await BlockOutAsync(db, trip, current, leg, aircraft, due, now, ct);
				break;
			case CrewLegPhase.Taxiing:
				leg.TakeoffUtc = due;
				leg.Phase = CrewLegPhase.Airborne;
				// Landing is due plus airborne time, and the next moment is the top of descent
				// before it.
				leg.LandingUtc = due + CrewLegRules.Airborne(leg, Ai);
				leg.NextMomentUtc = CrewLegRules.TopOfDescent(due, leg.LandingUtc.Value, Ai);
				break;
			// This guarded case must stay ahead of the plain Cruise case: without an arrival
			// airport the leg goes to top of descent, with one it lands.
			case CrewLegPhase.Airborne when leg.ArrivalIcao is null:
				await FlyBackCorrectionsLegAsync(leg, current, trip, due, now, ct);
				break;
			case CrewLegPhase.Airborne:
				await LandAsync(db, leg, aircraft, due, now, ct);
				break;
			case CrewLegPhase.Landed:
				await BlockInAsync(db, leg, trip, aircraft, due, ct);
				// Landed and BlockedIn return here, skipping the shared save below.
				return;
			case CrewLegPhase.Waiting when leg.LandingUtc is not null:
				await DecisionDueAsync(db, leg, trip, due, now, ct);
				return;
			default:
				// Any other phase has no moment of its own here; a stray
				// moment is folded.
				leg.NextMomentUtc = null;
				break;
		}

		await db.SaveChangesAsync(ct);
	}
}
