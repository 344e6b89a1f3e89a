/*
 * Settles a trip's late-arrival notices and sizes its legs. NoteLateAsync judges each late
 * contact, closes any left without a result, and books a capped goodwill debit. RealBlocksAsync
 * takes a leg's block time from the filed plan, else a type-based cost estimate, else itinerary
 * blocks. FlownDetoursAsync turns the posted fuel-stop chain into per-hop distances. Contact
 * results and ledger entries are only added to the given context here and not saved.
 */
using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
	/// <summary>Judge every late-arrival contact on record for this trip against what actually
	/// happened, and charge the goodwill discount where it was given and the trip earned
	/// revenue. Returns the softening drawn from those contacts, or <see langword="null"/>
	/// when there were none.</summary>
	private async Task<LateSoftening?> NoteLateAsync(Trip trip, SaveDbContext db, TripSettlement s, CancellationToken ct)
	{
		// Tracked contacts come first, of any kind, so unsaved ones count; stored "late" contacts
		// are then added unless already present.
		var contacts = db.ClientContacts.Local.Where(c => c.TripId == trip.Id).ToList();
		foreach (var c in await db.ClientContacts.Where(c => c.TripId == trip.Id && c.Kind == "late").ToListAsync(ct))
			if (!contacts.Contains(c))
				contacts.Add(c);
		// No contacts yields null rather than an empty softening.
		if (contacts.Count == 0)
			return null;
		var options = LateOptions;
		var completed = s.Outcome is TripOutcome.Delivered or TripOutcome.Diverted;
		foreach (var contact in contacts) {
			JudgeNotice(contact, trip, options, Now);
			// A contact the judging left without a result is closed as set-aside so none stays
			// open.
			if (contact.Result is null) {
				contact.Result = "set-aside";
				contact.JudgedUtc = Now;
			}
			// A goodwill discount that stood costs the trip's revenue, at most all of it.
			var goodwillStood = contact.Remedy == "discount" && contact.RemedyUsd > 0 && completed
				&& s.Revenue > 0m;
			// Trips with no company book nothing; a 1,500 discount on 1,200 revenue books -1,200.
			if (goodwillStood && trip.CompanyId is { } companyId)
				db.LedgerEntries.Add(new()
				{
					CompanyId = companyId,
					OccurredUtc = Now,
					Category = LedgerCategory.Penalty,
					Amount = -Math.Min(contact.RemedyUsd, s.Revenue),
					Description =
						$"Goodwill discount {Itinerary.Route(trip, "→")}, {trip.ClientName}: told they'd be late",
					TripId = trip.Id,
				});
		}
		// Softening applies only to completed, diverted or carried outcomes; an early-kept flag is
		// cleared in a copy when LateUntold holds.
		var soft = completed ? LateNotices.Softening(contacts, options) : null;
		return soft is { EarlyKept: true } && LateUntold(trip, contacts)
			? soft with { EarlyKept = false }
			: soft;
	}

	/// <summary>The block time a leg takes: the filed plan's blocks when there was one, else
	/// the aircraft type's estimate over the leg's distance, else the itinerary's blocks,
	/// never less than half an hour.</summary>
	private async Task<TimeSpan> RealBlocksAsync(TripLeg leg, Trip trip, ForecastPass pass, AircraftType? type, CancellationToken ct)
	{
		if (leg.OfpPlannedBlockMinutes is { } planned && planned > 0)
			return TimeSpan.FromMinutes(planned);
		var row = LateForecast.WholeLeg(trip, leg);
		// Distance comes from the forecast row, else the pass lookup, else 0.
		var nm = row is { DistanceNm: > 0 } ? row.DistanceNm : await PassDistanceAsync(leg.FromIcao, leg.ToIcao, pass, ct) ?? 0;
		if (type is not null
			&& FlightCosts.Estimate(nm, type, _money) is { } real)
			return TimeSpan.FromHours(real.Item1);
		// The itinerary stop, numbered from 1, is used only when there is no forecast row; a 400
		// nm, 3 h stop flown 200 nm gives 1.5 h.
		var stop = row is null && leg.Stop is { } n ? Itinerary.Of(trip).ElementAtOrDefault(n - 1) : null;
		var estimated = row?.BlockHours ?? stop?.BlockHours ?? trip.EstimatedBlockHours;
		// Partial proceeds (a divert or an en-route inflight) burn less than the whole leg,
		// in proportion to how far the airframe actually got.
		var blocks = row is null && stop is not null && stop.DistanceNm > 0 && nm > 0
			? stop.BlockHours * Math.Min(1, nm / stop.DistanceNm)
			: estimated;
		// A 0.2 h result is raised to the half-hour floor.
		return TimeSpan.FromHours(Math.Max(0.5, blocks));
	}

	/// <summary>The legs of the trip's flown route through its posted fuel stops, the trip's
	/// own distance when it posted none, or <see langword="null"/> when an airport on the
	/// route is unknown.</summary>
	private async Task<IReadOnlyList<double>?> FlownDetoursAsync(Trip t, CancellationToken ct)
	{
		// No posted stops means one direct leg of the trip's own distance.
		if (string.IsNullOrEmpty(t.PostedFuelStops))
			return [t.DistanceNm];
		var icaos = new[] { t.OriginIcao }.Concat(t.PostedFuelStops.Split(';')).Append(t.DestinationIcao).ToList();
		await using var world = await _world.CreateDbContextAsync(ct);
		var at = (await world.Airports.AsNoTracking().Where(a => icaos.Contains(a.Icao))
			.Select(a => new { a.Icao, a.Latitude, a.Longitude }).ToListAsync(ct))
			.ToDictionary(a => a.Icao, StringComparer.OrdinalIgnoreCase);
		// One unknown airport voids the whole route; the lookup ignores case.
		if (icaos.Any(i => !at.TryGetValue(i, out _)))
			return null;
		// Consecutive airports are paired, so origin;A;B;destination gives three hops.
		return [.. icaos.Zip(icaos.Skip(1),
			(a, b) => Core.Tracking.GeoMath.DistanceNm(at[a].Latitude, at[a].Longitude, at[b].Latitude, at[b].Longitude))];
	}
}
