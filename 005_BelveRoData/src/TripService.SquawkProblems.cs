/*
 * Collects facts about one trip leg and hands them to SquawkRules, which turns the open closure
 * squawks into problems tagged with the aircraft registration. The facts come from the departure
 * and destination airports in the database, recent METARs, the flight plan summary and the
 * aircraft type.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
	/// <summary>Maintenance problems that the open squawks raise for this leg.</summary>
	public async Task<IReadOnlyList<SquawkProblem>> LegSquawkProblems(
		Trip trip, TripLeg leg, Aircraft jet, IReadOnlyList<Squawk> squawks, OfpSummary? ofp, CancellationToken ct = default)
	{
		// No problems are returned when squawk checks are disabled, the trip is freelance or the
		// aircraft has no type.
		if (_maintenance?.Squawks is not { Enabled: true } || trip.IsFreelance || jet.Type is not { } type)
			return [];

		// Only unfixed closure squawks with a non-default limit are checked.
		var active = squawks.Where(s => s is { FixedUtc: null, Severity: SquawkSeverity.Grounding, Limit: { } limit } && limit != default).ToList();
		if (active.Count == 0)
			return [];

		await using var db = await _world.CreateDbContextAsync(ct);
		var airports = await db.Airports.AsNoTracking().Include(a => a.Runways).Where(a => a.Icao == leg.FromIcao || a.Icao == leg.ToIcao).ToListAsync(ct);
		var destination = airports.FirstOrDefault(a => a.Icao == leg.ToIcao);
		DateTime? eta = ofp?.Details?.EstimatedOnUtc;
		// Without an estimated arrival, the ETA is now plus the planned block minutes; for
		// example, 90 gives now+90.
		if (eta is null && ofp?.PlannedBlockMinutes is { } minutes)
			eta = Now.AddMinutes(minutes);
		// Daylight stays unknown when either the destination or the ETA is missing.
		bool? daylight = destination is not null && eta is { } on ? SquawkRules.InDaylight(on, destination.Latitude, destination.Longitude) : null;
		string? stormIcao = null;
		// Departure is checked before destination, and the first airport whose latest METAR is
		// stormy is reported.
		if (_history is not null && active.Any(s => s.Limit == SquawkLimit.Thunderstorms))
			foreach (var airport in airports.OrderBy(a => a.Icao == leg.FromIcao ? 0 : 1))
			{
				var metars = await _history.MetarsBeforeAsync(new AirportPoint(airport.Icao, airport.Latitude, airport.Longitude), Now, 2.0, ct);
				var metar = metars.MaxBy(m => m.ObservedUtc);
				if (metar is not null && SquawkRules.Stormy(metar))
				{
					stormIcao = airport.Icao;
					break;
				}
			}
		// Only hard-surface runways count, and an airport with no runways yields 0, which is passed
		// on below as null.
		double? longestRunway = destination?.Runways.Where(r => _charter.HardSurfaceCodes.Contains(r.Surface)).Select(r => r.LengthFt).DefaultIfEmpty(0.0).Max();
		int? seats = _cabinRules is { Enabled: true } ? CabinRules.Seats(type, jet.ExecutiveLayout) : type.MaxPax;
		// Ferry trips and unoccupied legs count zero passengers.
		var pax = (trip.IsFerry || !leg.IsOccupied) ? 0 : trip.Pax;
		var legFacts = new SquawkLeg(leg.ToIcao, pax, seats, daylight, stormIcao, longestRunway > 0.0 ? longestRunway : null, type.LandingFt, ofp?.Details?.InitialAltitudeFt, SquawkRules.GroundPower(type.Class, _maintenance.Squawks));
		return SquawkRules.LegProblems(active, legFacts, jet.Registration);
	}
}
