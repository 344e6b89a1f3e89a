/*
 * Settles contract trips that lapsed or were cancelled, pairing the ContractRules settlement with
 * an occurrence status and loyalty or reputation changes. MarkAsync then copies a settled trip's
 * status, time, penalty and note onto the occurrence that spawned it, and leaves saving to the
 * caller.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

internal static class ContractTrips
{
	public static ContractSettlement Lapsed(
		Trip trip,
		ContractOptions o,
		EconomyOptions economy,
		ReputationOptions reputation)
	{
		// A weather hold is checked first: the trip is then waived with no standing change rather
		// than counted as missed.
		if (ContractRules.WeatherHeld(trip, economy.Penalties))
		{
			TripSettlement held = ContractRules.Waived(trip, "the weather kept it on the ground past its time");
			return new(held, OccurrenceStatus.Waived, null);
		}

		TripSettlement missed = ContractRules.Missed(trip, o);
		return new(missed, OccurrenceStatus.Missed, new ContractStanding(o.MissedLoyalty, null));
	}

	public static ContractSettlement Cancelled(
		Trip trip,
		DateTime nowUtc,
		ContractOptions o,
		EconomyOptions economy,
		ReputationOptions reputation)
	{
		// Notice is judged at the same nowUtc. A waived outcome takes precedence over it;
		// otherwise a cancellation without notice counts as a miss with missed loyalty.
		bool noticed = ContractRules.HasNotice(trip, nowUtc, o);
		TripSettlement settled = ContractRules.Cancel(trip, nowUtc, o, economy);

		if (settled.Outcome == TripOutcome.ContractWaived)
			return new(settled, OccurrenceStatus.Waived, new ContractStanding(null, null));

		if (!noticed)
			return new(settled, OccurrenceStatus.Missed, new ContractStanding(o.MissedLoyalty, null));

		return new(settled, OccurrenceStatus.Cancelled,new ContractStanding(o.NoticedCancelLoyalty, reputation?.FreeCancellationDelta));
	}

	/// <summary>
	/// Stamp the occurrence that scheduled a settled trip with how it settled. When no occurrence
	/// spawned the trip there is nothing to stamp.
	/// </summary>
	public static async Task MarkAsync(
		SaveDbContext db,
		Trip trip,
		OccurrenceStatus status,
		DateTime nowUtc,
		CancellationToken ct)
	{
		// Local is searched first, so an occurrence added in this context but not yet saved is
		// still found.
		var occurrence = db.ContractOccurrences.Local.FirstOrDefault(o => o.TripId == trip.Id) ?? await db.ContractOccurrences.FirstOrDefaultAsync(o => o.TripId == trip.Id, ct);
		if (occurrence is null)
			return;

		occurrence.Status = status;
		occurrence.SettledUtc = nowUtc;
		occurrence.Penalty = trip.PenaltyAmount;
		occurrence.Note = trip.OutcomeNote;
	}
}
