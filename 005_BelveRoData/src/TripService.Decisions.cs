/*
 * Keeps the save's one active charter trip in order under the game lock: a diversion decision, a
 * cancellation, a missed cutoff or a no-show each gets a settlement from TripRules or
 * ContractTrips, which is booked and saved in a single context. When the trip is a contract and
 * _contractRules is set, SettleContractTripAsync books the settlement with the contract's standing and marks
 * the contract, so the calling method skips its own BookAsync. The fuel-stop methods read a
 * pickable trip untracked and build the chain of origin, stops and destination to answer each
 * stop's neighbours and its candidate replacements. KeepPickAsync changes a tracked trip that its
 * caller saves, putting back the suggested stops when a chosen stop no longer fits the aircraft
 * type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Holds an accepted charter (<see cref="TripStatus.Booked"/>) across world ticks, settles
/// it on a diversion decision or cancellation, and flags a no-show loss when it slips past
/// its grace. Serialised behind the game lock as the other game-time services are.
///
/// It also answers the fuel stops between a trip's endpoints: the stops themselves, the
/// airports that could stand in for one, and walking a pick back to the suggestion when
/// it no longer fits the airframe.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The aircraft answering this trip — what its legs were planned with, else the
    /// operator's own jet for a legless freelance booking.
    /// </summary>
    private static async Task<Aircraft?> AircraftForAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // A freelance booking has no planned legs, so an untracked Aircraft is built from the
        // operator's aircraft and its type, matched on JetCardName; it is null if either of the
        // two is missing.
        if (trip.IsFreelance)
        {
            var craft = await db.OperatorAircraft.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == trip.OperatorAircraftId, ct);
            var type = craft is null ? null : await db.AircraftTypes.AsNoTracking()
                .FirstOrDefaultAsync(t => t.JetCardName == craft.TypeName, ct);
            return craft is null || type is null ? null : new Aircraft
            {
                Id = craft.Id,
                Registration = craft.Registration,
                LocationIcao = craft.LocationIcao,
                AircraftTypeId = type.Id,
                Type = type,
            };
        }
        // Legs already loaded are checked first, and the database is queried only when none of
        // them names an aircraft; if no leg has one at all, the active fleet aircraft is used.
        var assigned = trip.Legs.Select(l => l.AircraftId).FirstOrDefault(id => id.HasValue);
        var id2 = assigned ?? await db.TripLegs.Where(l => l.TripId == trip.Id && l.AircraftId != null)
            .Select(l => l.AircraftId).FirstOrDefaultAsync(ct);
        return id2 is { } aid
            ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aid, ct)
            : await FleetQueries.ActiveAircraftAsync(db, ct);
    }

    /// <summary>
    /// Falls back to "a rating" when _pilots is null or has no info for the type.
    /// </summary>
    private string RatingName(string typeName) =>
        _pilots?.InfoFor(typeName) is { } info ? "the " + RatingCodes.Phrase(RatingRules.Required(info)) : "a rating";

    /// <inheritdoc />
    public async Task<TripSettlement?> DecideAsync(DiversionChoice choice, CancellationToken ct = default)
    {
        // The lock is held until the method returns, so the decision, the new legs and the save
        // are never interleaved with a world tick.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("No active trip.");
        // Leg ids are captured before Decide runs, so that InsertNewLegs can tell the legs Decide
        // added from the ones already stored.
        var existing = trip.Legs.Select(l => l.Id).ToHashSet();
        var settlement = TripRules.Decide(trip, choice, _money);
        AssignFlightNumbers(trip);
        InsertNewLegs(db, trip, existing);
        // A null settlement means the trip carries on to its destination: nothing is booked, and
        // the log line reads "continue to destination".
        if (settlement is not null)
        {
            await SettleAsync(db, trip, settlement, null, false, null, ct);
        }
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Diversion decision {Choice}: {Note}", choice, settlement?.Note ?? "continue to destination");
        return settlement;
    }

    /// <inheritdoc />
    public async Task<TripSettlement> CancelAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("No active trip.");
        // A blocker refuses the cancellation with its own message before anything is changed or
        // saved.
        if (TripRules.CancelBlocker(trip) is { } why)
        {
            throw new InvalidOperationException(why);
        }
        // A contract is binding: walking from it is settled against its standing.
        var settlement = trip.IsContract && _contractRules is not null
            ? await SettleContractTripAsync(db, trip,
                ContractTrips.Cancelled(trip, Now, _contractRules, _money, _reputation), ct)
            : TripRules.Cancel(trip, Now, _money);
        // The contract path has already booked inside SettleContractTripAsync, and booking here as
        // well would record the settlement twice.
        if (!(trip.IsContract && _contractRules is not null))
        {
            await SettleAsync(db, trip, settlement, null, false, null, ct);
        }
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Trip cancelled: {Note}", settlement.Note);
        return settlement;
    }

    /// <inheritdoc />
    public async Task<TripSettlement?> CheckNoShowAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        if (trip is null)
        {
            return null;
        }
        // Freelance trips skip the aircraft lookup and never count as airborne.
        var aircraft = trip.IsFreelance ? null : await AircraftForAsync(db, trip, ct);
        var airborne = !trip.IsFreelance && aircraft?.InFlightSinceUtc is not null;
        // The cutoff is checked before the no-show, so a trip past its cutoff is settled as
        // stranded through TripRules, even when it is a contract.
        if (TripRules.IsPastCutoff(trip, Now, _money.Penalties, airborne))
        {
            var stranded = TripRules.Cutoff(trip, _money);
            await SettleAsync(db, trip, stranded, null, false, null, ct);
            await db.SaveChangesAsync(ct);
            _log.LogWarning("Trip {Route}: {Note}", Itinerary.Route(trip), stranded.Note);
            return stranded;
        }
        // When neither check applies, nothing is changed or saved and null is returned.
        if (!TripRules.IsNoShow(trip, Now, _money.Penalties))
        {
            return null;
        }
        var settlement = trip.IsContract && _contractRules is not null
            ? await SettleContractTripAsync(db, trip, ContractTrips.Lapsed(trip, _contractRules, _money, _reputation), ct)
            : TripRules.NoShow(trip, _money);
        if (!trip.IsContract || _contractRules is null)
        {
            await SettleAsync(db, trip, settlement, null, false, null, ct);
        }
        await db.SaveChangesAsync(ct);
        _log.LogWarning("Trip {Origin}->{Destination} settled as a no-show: {Note}",
            trip.OriginIcao, trip.DestinationIcao, settlement.Note);
        return settlement;
    }

    /// <summary>
    /// A contract trip's end in this same save: the trip's settlement booked with the
    /// contract's standing, then the contract marked with its outcome.
    /// </summary>
    private async Task<TripSettlement> SettleContractTripAsync(SaveDbContext db, Trip trip, ContractSettlement c,
        CancellationToken ct)
    {
        // Passes the contract's standing, and true in the last argument only when there is no
        // standing.
        await SettleAsync(db, trip, c.Settlement, null, c.Standing is null, c.Standing, ct);
        // The contract is marked on the same context, so the caller's single SaveChangesAsync
        // writes the trip and the contract together.
        await ContractTrips.MarkAsync(db, trip, c.Status, Now, ct);
        return c.Settlement;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FuelStopSlot>> FuelStopSlotsAsync(Guid tripId, CancellationToken ct = default)
    {
        // Read-only: there is no game lock, and the trip is loaded untracked.
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await PickableTripAsync(db, tripId, false, ct);
        if (trip is null)
        {
            return [];
        }
        var stops = Itinerary.FuelStops(trip);
        if (stops.Count == 0)
        {
            return [];
        }
        // An absent suggestion leaves this null, and then no slot reports an earlier stop.
        var suggested = trip.SuggestedFuelStops?.Split(';', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
        // The points list is origin, stops, destination, so stop i sits between points[i] and
        // points[i + 2]. With stops [A, B] the points are [O, A, B, D]: stop 0 lies between O and
        // B, and stop 1 between A and D.
        var first = Itinerary.Of(trip)[0];
        var points = new List<string> { first.FromIcao };
        points.AddRange(stops);
        points.Add(first.ToIcao);
        var changeable = TripRules.StopsChangeable(trip);
        var slots = new List<FuelStopSlot>();
        for (var i = 0; i < stops.Count; i++)
        {
            // The suggested stop at the same index is reported only when it differs from the
            // current stop; it is null when they match or when the suggestion list is shorter.
            var was = suggested is { } s && i < s.Length && s[i] != stops[i] ? s[i] : null;
            // The stop's ICAO code stands in for its name when the airport is unknown.
            slots.Add(new FuelStopSlot(i, stops[i], (await StopAirportAsync(stops[i], ct))?.Name ?? stops[i],
                points[i], points[i + 2], was, changeable));
        }
        return slots;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FuelStopCandidate>> FuelStopCandidatesAsync(
        Guid tripId, int index, string? query, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The span is null, and the list empty, when the trip isn't pickable, the index is out of
        // range, no aircraft type is found, or any airport in the chain is unknown.
        var span = await StopSpanAsync(db, await PickableTripAsync(db, tripId, false, ct), index, ct);
        if (span is null)
        {
            return [];
        }
        var all = await StopAirportsAsync(ct);
        var set = (IEnumerable<DestinationAirport>)all;
        var q = query?.Trim();
        // A blank query leaves every stop airport in play. Otherwise an airport matches on its
        // ICAO code or its name, case-insensitively, or through an IATA match.
        if (!string.IsNullOrWhiteSpace(q))
        {
            var iata = await IataMatchesAsync(q, ct);
            set = all.Where(a => a.Icao.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || iata.Contains(a.Icao));
        }
        // The filter is materialized here, so the candidate ranking runs on the thread pool over a
        // fixed list.
        var candidates = set.ToList();
        return await Task.Run(() => FuelStopPick.Candidates(span.Before, span.After, candidates,
            span.Type, _charter.FuelStops, MostContacts), ct);
    }

    /// <summary>The pickable trip — and when mutating it, the one the commit saves.</summary>
    private static async Task<Trip?> PickableTripAsync(SaveDbContext db, Guid tripId, bool tracked, CancellationToken ct)
    {
        // A trip is pickable only when it has planned fuel stops and is either Booked or Rejected
        // with no captain.
        var q = db.Trips.Include(t => t.Legs)
            .Where(t => t.Id == tripId && t.PlannedFuelStops != null
                && (t.Status == TripStatus.Booked
                    || (t.Status == TripStatus.Cancelled && t.CaptainId == null)));
        // The trip is tracked only when the caller will save changes to it.
        return await (tracked ? q : q.AsNoTracking()).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// The part of the trip a stop stands between: the points either side of it over the
    /// whole chain, the aircraft type the pick is weighed against, and when the trip runs —
    /// its first occupied hard-stop leg's window, else the trip's own, never before now.
    /// </summary>
    private async Task<TripService.StopSpan?> StopSpanAsync(SaveDbContext db, Trip? trip, int index, CancellationToken ct)
    {
        var stops = trip is null ? [] : Itinerary.FuelStops(trip);
        // A null trip gives no stops, so the index check returns before trip! is dereferenced.
        if (index < 0 || index >= stops.Count || (await PickAircraftAsync(db, trip!, ct))?.Type is not { } type)
        {
            return null;
        }
        var first = Itinerary.Of(trip!)[0];
        var chain = new List<DestinationAirport>();
        // A single unknown airport anywhere in the chain makes the whole span null, because the
        // neighbours and the chain would no longer line up.
        foreach (var icao in new[] { first.FromIcao }.Concat(stops).Append(first.ToIcao))
        {
            if (await StopAirportAsync(icao, ct) is { } airport)
            {
                chain.Add(airport);
            }
            else
            {
                return null;
            }
        }
        // The start comes from the first occupied leg with Stop == 1, otherwise from the first
        // itinerary leg's window, and is clamped to now. A start two hours ago becomes Now.
        var occupied = trip!.Legs.Where(l => l.IsOccupied && l.Stop == 1);
        var runsFrom = occupied.Select(l => l.WindowStartUtc).FirstOrDefault() is { } started
            ? started : first.WindowStartUtc;
        // The neighbours are taken at index and index + 2, the same offsets used for the slots.
        return new TripService.StopSpan(chain[index], chain[index + 2], chain,
            type, runsFrom < Now ? Now : runsFrom);
    }

    /// <summary>The aircraft a pick is weighed against.</summary>
    private static async Task<Aircraft?> PickAircraftAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // An accepted, non-freelance trip never falls back to another aircraft: with no
        // BookedAircraftId the result is null, and StopSpanAsync then returns no span.
        if (trip.Status == TripStatus.Booked && !trip.IsFreelance)
        {
            // An accepted trip is weighed against the aircraft it was booked on, and none
            // when it has none.
            return trip.BookedAircraftId is { } booked
                ? await db.Aircraft.AsNoTracking().Include(a => a.Type)
                    .FirstOrDefaultAsync(a => a.Id == booked, ct)
                : null;
        }
        return await AircraftForAsync(db, trip, ct);
    }

    /// <summary>A chosen pick that now fails (the suggestion is what is saved): the note to say.</summary>
    internal async Task<string?> KeepPickAsync(SaveDbContext db, Trip trip, AircraftType type, CancellationToken ct)
    {
        if (trip.SuggestedFuelStops is null || trip.PlannedFuelStops is null)
        {
            return null; // nothing is chosen, so nothing is walked back
        }
        var first = Itinerary.Of(trip)[0];
        var chain = new List<DestinationAirport?>();
        foreach (var icao in new[] { first.FromIcao }.Concat(Itinerary.FuelStops(trip)).Append(first.ToIcao))
        {
            chain.Add(await StopAirportAsync(icao, ct));
        }
        string? why = null;
        // Chain position k holds FuelStops[k - 1], with its neighbours at k - 1 and k + 1. The
        // loop stops at the first refusal, and a stop whose neighbour is unknown is skipped.
        for (var k = 1; k < chain.Count - 1 && why is null; k++)
        {
            if (chain[k - 1] is { } before && chain[k + 1] is { } after)
            {
                why = FuelStopPick.Refusal(Itinerary.FuelStops(trip)[k - 1], chain[k], before, after,
                    type, _charter.FuelStops, true, false);
            }
        }
        if (why is null)
        {
            return null;
        }
        // The suggestion becomes the plan and is cleared, so no pick remains recorded; the legs
        // returned by SplitAtPlannedStops are removed from the context, and the caller's save
        // writes both changes.
        trip.PlannedFuelStops = trip.SuggestedFuelStops;
        trip.SuggestedFuelStops = null;
        if (trip.Legs.Count > 0)
        {
            db.TripLegs.RemoveRange(TripRules.SplitAtPlannedStops(trip));
        }
        _log.LogInformation("The fuel stop picked for {Trip} doesn't fit the {Type}: {Why}", trip.Id, type.Icao, why);
        // The note shown to the player starts with a fixed lead-in, followed by the refusal
        // reason.
        return $"Fuel stops back to the suggestion. {why}";
    }
}
