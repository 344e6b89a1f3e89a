/*
 * Applies an operator's change to a trip's fuel stops: either one stop picked by ICAO at a given
 * position, or, with no ICAO, a reset to the stored suggestion. The trip is loaded in a fresh
 * context. The change is refused when the stops are no longer changeable or an open flight session
 * sits on an occupied stop leg. For a pick, the airport is checked against closures at its
 * projected landing times, price availability and the fuel-stop settings, and cost warnings are
 * collected. The legs are then re-split at the new planned stops, renumbered and inserted, crew
 * queues are updated, and one SaveChanges persists it all.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Change the stops a planned trip makes. The whole itinerary is reworked in
    /// one move, because a split changes where every stop truly begins — the board's drag
    /// can't find those itself. Blocked once the leg has left or anyone has flown it.</summary>
    public async Task<FuelStopPickResult> SetFuelStopAsync(Guid tripId, int index, string icao, CancellationToken ct = default)
    {
        // Held until the method returns, so the checks and the save below all run inside the
        // entered scope.
        using var _ = await _game.EnterAsync(ct);
        await using var ctx = await _saves.CreateDbContextAsync(ct);

        var trip = await PickableTripAsync(ctx, tripId, tracked: true, ct);
        if (trip is null) return new FuelStopPickResult(["No trip of yours with fuel stops."], []);
        if (!TripRules.StopsChangeable(trip))
            return new FuelStopPickResult(["Locked: the leg has left."], []);

        // What has the aircraft actually flown? Those flights keep the stops they were
        // indexed on, so the path under their flown miles cannot change either.
        var chainLegs = trip.Legs
            .Where(l => l.IsOccupied && l.Stop is 1 or 2)
            .Select(l => (Guid?)l.Id).ToList();
        // Only occupied legs with Stop 1 or 2 are checked; one open session on any of them blocks
        // both picks and resets.
        if (await ctx.FlightSessions.AsNoTracking().AnyAsync(s =>
                s.Status == FlightSessionStatus.Open && chainLegs.Contains(s.LegId), ct))
            return new FuelStopPickResult(["Locked: the flight is open."], []);

        var warnings = new List<string>(); // what the pick may cost, matching the route's own alerts
        // A null ICAO means reset: the saved suggestion becomes the plan and is cleared. With no
        // suggestion stored, the empty result returns before anything is saved.
        if (icao is null)
        {
            // Back to plan: the route it was built from is the planner's to give back.
            if (trip.SuggestedFuelStops is null)
                return new FuelStopPickResult([], []);
            trip.PlannedFuelStops = trip.SuggestedFuelStops;
            trip.SuggestedFuelStops = null;
        }
        else
        {
        // Normalised once, so the neighbour comparison, the board lookup and the closure query all
        // use the same form.
        icao = icao.Trim().ToUpperInvariant();
        var span = await StopSpanAsync(ctx, trip, index, ct);
        if (span is null) return new FuelStopPickResult(["No such fuel stop."], []);
        if (icao == span.Before.Icao || icao == span.After.Icao)
            return new FuelStopPickResult([$"{icao} is already on the route."], []);

        // A stop already on the plan is a board fact: name it, with its destination.
        var picked = (await StopAirportsAsync(ct)).Any(a => a.Icao == icao)
            ? await StopAirportAsync(icao, ct) : null;
        // The quote is fetched only for a board airport when a fuel service exists. A null quote
        // later counts as "prices available", so only a quote with zero prices fails that test.
        var quote = picked is null || _fuel is null ? null : await _fuel.QuoteAsync(icao, ct);

        // What this route gives each pilot — the things the pick can cost.
        var cruise = span.Type.MaxCruiseKtas ?? span.Type.JetCardCruiseKtas ?? 400;
        var deadlines = new List<DateTime>();
        if (picked is not null)
        {
            // The leg before the stop keeps its start; the legs after it move, so each
            // one's block time is the whole path's past its own take-off.
            var upTo = span.Chain.Take(index + 1).Append(picked).ToList();
            // Projected landing at the pick on the outbound way: the departure time plus block
            // hours over the chain up to index, then the pick. For index 0 that is chain[0],
            // chain[1], pick.
            deadlines.Add(span.LeavesUtc.AddHours(FuelStopPick.BlockHours(upTo, cruise, _money.BlockTime)));
            if (Itinerary.StopsEachWay(trip))
            {
                var stops = Itinerary.Of(trip);
                if (stops is not null && stops.Count > 1)
                {
                    // Return-way landing: start from the reversed chain, keep Count − index − 2
                    // airports, then add the pick. The clock starts at stop 1's window start, or
                    // now if that has passed.
                    var rest = span.Chain.Reverse().Take(span.Chain.Count - index - 2).Append(picked).ToList();
                    deadlines.Add((stops[1].WindowStartUtc < Now ? Now : stops[1].WindowStartUtc)
                        .AddHours(FuelStopPick.BlockHours(rest, cruise, _money.BlockTime)));
                }
            }
        }
        var closed = false;
        // With no deadlines (an airport not on the board), closed stays false. Otherwise any open
        // closure that has started by a landing time and is expected to end after it marks it
        // closed.
        foreach (var landsAt in deadlines)
            closed |= await ctx.AirportDisruptions.AsNoTracking().AnyAsync(d =>
                d.AirportIcao == icao && d.EndedUtc == null && d.Kind == DisruptionKind.Closed
                && d.StartedUtc <= landsAt && d.ExpectedEndUtc > landsAt, ct);

        var refusal = FuelStopPick.Refusal(icao, picked, span.Before, span.After, span.Type,
            _charter.FuelStops, quote is null || quote.Prices.Count > 0, closed);
        // Any refusal returns before the trip is touched, so nothing is saved.
        if (refusal is not null) return new FuelStopPickResult([refusal], []);

        // A stop outside the country the span leaves from clears customs there.
        bool NeedsRest(DestinationAirport stop) => stop.Country is { } country && country != span.Chain[0].Country;
        // The relief pilots a hop's block time calls for (-1: past any crew's limit).
        int Crossing(DestinationAirport from, DestinationAirport to) =>
            BelveRo.Core.Crew.CrewRules.ReliefPilotsNeeded(FuelStopPick.BlockHours([from, to], cruise, _money.BlockTime), span.Type, _crewTime!.Ai.Duty);

        // What stands there after the pick, with the alerts the route board would raise.
        var chain = span.Chain;
        var after = chain.Select((a, i) =>
            i == index + 1 ? picked! : a).ToList();
        // Extra block time in minutes, for example 0.5 h more gives 30.
        var jet = (FuelStopPick.BlockHours(after, cruise, _money.BlockTime)
                 - FuelStopPick.BlockHours(chain, cruise, _money.BlockTime)) * 60;
        var deadline = Itinerary.ArriveByUtc(trip, 1);
        var tight = span.LeavesUtc.AddHours(FuelStopPick.BlockHours(after, cruise, _money.BlockTime)) > deadline;
        // A customs warning is raised only when the pick needs customs and the airport now at
        // index + 1 did not.
        var newRest = NeedsRest(picked!) && !NeedsRest(chain[index + 1]);
        var swap = _fuel is null ? null : await _fuel.QuoteAsync(chain[index + 1].Icao, ct);

        warnings.AddRange(FuelStopPick.Warnings(jet, tight, deadline, newRest, icao,
            quote?.Prices is { Count: > 0 } q ? q.Min(p => p.JetA) : null,
            swap?.Prices is { Count: > 0 } s ? s.Min(p => p.JetA) : null));

        // A stop a pilot's outside limit breaks — the board's own per-day test, applied
        // only where the crossing is new. One sided by design: the crew that made it.
        if (_crewTime is not null)
        {
            // The widest crossing already on the route, or 0 when the chain has fewer than two
            // airports.
            var widest = chain.Zip(chain.Skip(1), Crossing).DefaultIfEmpty(0).Max();
            for (var i = 1; i < after.Count; i++)
            {
                var c = Crossing(after[i - 1], after[i]);
                // Only crossings wider than any existing one warn: 1 means one relief pilot,
                // anything higher means two.
                if (c > 0 && c > widest)
                    warnings.Add($"{after[i - 1].Icao} → {after[i].Icao}: {(c == 1 ? "a relief pilot" : "two relief pilots")}.");
            }
        }

        // ??= keeps the first suggestion across repeated picks, so a later reset returns to it.
        trip.SuggestedFuelStops ??= trip.PlannedFuelStops;
        trip.PlannedFuelStops = FuelStopPick.Moved(Itinerary.FuelStops(trip), index, icao);
        }

        // Re-split: the legs already flown stay; everything after them meets the new plan.
        if (trip.Legs.Count > 0)
        {
            // Captures the leg ids from before the split and passes them to InsertNewLegs.
            var stationed = trip.Legs.Select(l => l.Id).ToHashSet();
            ctx.TripLegs.RemoveRange(TripRules.SplitAtPlannedStops(trip));
            AssignFlightNumbers(trip);
            InsertNewLegs(ctx, trip, stationed);
        }
        CrewQueues.Moved(trip); // the fueling of the stops the pick adds (none for a clear)

        // One save persists the removed legs, the inserted legs and the changed stops together.
        await ctx.SaveChangesAsync(ct);
        _log.LogInformation("Fuel stops of {Trip} now {Stops} (suggested {Suggested})",
            trip.Id, trip.PlannedFuelStops, trip.SuggestedFuelStops ?? "-");
        // Success is an empty message list; a reset always returns no warnings.
        return new FuelStopPickResult([], warnings);
    }
}
