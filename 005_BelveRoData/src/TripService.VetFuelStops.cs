/*
 * Plans fuel stops for a trip's unflown legs, checks whether a crew member is ready at a departure
 * airport, and vets a client assistant's requested booking change. For each leg that needs a stop,
 * the fuel planner first looks for a single stop and then for a short list of stops, and accepts a
 * stop only if a fuel quote shows it sells fuel. The stop catalogue is shared across legs and
 * loaded only once. The change check runs in order (ownership, staleness, then either the time
 * move or the party size) and returns the first reason it finds.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Work out the fuel stops a type of jet needs along each leg of a
    /// trip that is planned or cleared and has not yet blocked out. A leg
    /// the jet cannot fly nonstop gets the stop airports where fuel is
    /// quoted; a leg with no such stop gets a note instead. The stop
    /// catalogue is read once, and the planner runs off the calling thread.
    /// </summary>
    public async Task<(IReadOnlyDictionary<Guid, IReadOnlyList<string>> Stops,
            IReadOnlyList<string> Notes)>
        VetFuelStopsAsync(Trip trip, AircraftType type, double? maxHopNm,
            CancellationToken ct)
    {
        // The same reach options feed every planner call below, so all legs are judged against one
        // range.
        var options = Reach(type, maxHopNm);
        var stops = new Dictionary<Guid, IReadOnlyList<string>>();
        var notes = new List<string>();

        // A type with no nonstop range needs no stops.
        if (FuelStops.NonstopNm(type, options) is null)
            return (stops, notes);

        // Stays null until a leg actually needs a stop, so a trip whose legs are all within range
        // never loads the catalogue.
        IReadOnlyCollection<DestinationAirport>? stopCatalogue = null;
        // The longer of the takeoff and landing distances, with a missing value counted as 0. For
        // example, 5000 ft takeoff and 3200 ft landing gives 5000.
        double runway = Math.Max(type.TakeoffFt ?? 0, type.LandingFt ?? 0);

        // Only planned or cleared legs that have not blocked out are considered, and they are
        // taken in sequence order.
        foreach (var leg in trip.Legs
                     .Where(leg => leg.Status is LegStatus.Pending or LegStatus.Dispatched
                         && leg.BlockOutUtc is null).OrderBy(l => l.Sequence))
        {
            double? metres = await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct);
            // A leg with an unknown distance is skipped silently, with no stop and no note.
            if (metres is not double legNm || !FuelStops.NeedsStop(legNm, type, options))
                continue;

            stopCatalogue ??= await StopAirportsAsync(ct);
            // Endpoints come from the catalogue first and fall back to a separate airport lookup
            // when they are not listed there.
            DestinationAirport? from = stopCatalogue.FirstOrDefault(d => d.Icao == leg.FromIcao)
                ?? await AirportAsync(leg.FromIcao, ct);
            DestinationAirport? to = stopCatalogue.FirstOrDefault(d => d.Icao == leg.ToIcao)
                ?? await AirportAsync(leg.ToIcao, ct);
            var all = stopCatalogue;

            List<string>? picked = null;

            // First try: when at most one stop is needed, take the first offer whose quote has a
            // price. With no quote service, the first offer is taken as is.
            if (from is not null && to is not null
                && FuelStops.StopsNeeded(legNm, type, options) <= 1)
            {
                IReadOnlyList<FuelStopOffer> takeoff = await Task.Run(() => FuelStops.Offers(
                    from, to, all, type, runway, options), ct);
                foreach (var offer in takeoff)
                {
                    if (_fuel is null
                        || (await _fuel.QuoteAsync(offer.Icao, ct)).Prices.Count > 0)
                    {
                        picked = [offer.Icao];
                        break;
                    }
                }
            }

            // Fallback: request offers with limit 2 and keep them only if every one sells fuel. A
            // single offer without prices discards the whole set.
            if (picked is null && from is not null && to is not null)
            {
                IReadOnlyList<FuelStopOffer>? offers = await Task.Run(() => FuelStops.Route(
                    from, to, all, type, runway, options), ct);
                if (offers is { Count: > 0 })
                {
                    bool allSell = true;
                    foreach (var offer in offers)
                    {
                        if (_fuel is not null
                            && (await _fuel.QuoteAsync(offer.Icao, ct)).Prices.Count == 0)
                        {
                            allSell = false;
                            break;
                        }
                    }
                    if (allSell)
                        picked = offers.Select(r => r.Icao).ToList();
                }
            }

            // A leg with no accepted stops gets a note instead of an entry in stops, and the note
            // includes the nonstop range when one is known.
            if (picked is null)
            {
                notes.Add(FuelStops.NonstopNm(type, options) is double nonstop
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{leg.FromIcao} → {leg.ToIcao}: {metres.Value:N0} nm, past its {nonstop:N0} nm, with no fuel stop.")
                    : string.Create(CultureInfo.InvariantCulture,
                        $"{leg.FromIcao} → {leg.ToIcao}: {metres.Value:N0} nm, with no fuel stop on the way."));
                continue;
            }
            stops[leg.Id] = picked;
        }
        return (stops, notes);
    }

    /// <summary>
    /// Whether a crew member is at the departure airport: already there,
    /// still on the way in by airline, or elsewhere and flown in at
    /// dispatch for the ticket the distance costs.
    /// </summary>
    private async Task<ReadinessCheck> CrewReadinessAsync(CrewMember fo, string atIcao,
        DateTime now, string label, CancellationToken ct)
    {
        var culture = CultureInfo.InvariantCulture;
        // At the airport already, the crew member counts as ready only if any airline arrival time
        // is already past. A future landing gives the first flag false.
        if (fo.LocationIcao == atIcao)
        {
            return fo.ArrivesUtc is DateTime lands && lands > now
                ? new ReadinessCheck(label,
                    string.Create(culture, $"{fo.Name} lands at {atIcao} {lands:ddd HH:mm}Z by airline."),
                    false, false)
                : new ReadinessCheck(label, $"{fo.Name}, at {atIcao}.", true, false);
        }

        // An unknown distance becomes 0 nm, and the ticket is priced from the distance rounded to
        // whole miles. A crew member who is elsewhere is still reported ready.
        double distanceNm = Math.Round(await DistanceNmAsync(fo.LocationIcao, atIcao, ct) ?? 0);
        return new ReadinessCheck(label,
            string.Create(culture,
                $"{fo.Name}, at {fo.LocationIcao}: flown in at dispatch ({Usd.Text(Travel.TicketUsd(distanceNm, _charter.Freelance))})."),
            true, false);
    }

    /// <summary>
    /// Why a change the client's assistant asked for cannot be made to the
    /// booking, or null when it can: a new departure time must still fit,
    /// clash with nothing, and leave enough lead time; a new party size
    /// must keep someone aboard and fit the forecast aircraft's seats.
    /// </summary>
    private async Task<string?> AssistantChangeBlockerAsync(SaveDbContext db, Trip trip,
        AssistantData d, DateTime now, CancellationToken ct)
    {
        if (trip.Status != TripStatus.Booked || trip.SubcharterId.HasValue)
            return "It's no longer your booking to change.";

        // A request is stale if the departure it recorded no longer matches the first leg's
        // current start.
        if (d.FromUtc is DateTime asked && TripRules.LegStartUtc(trip, 1) != asked)
            return "The booking was moved since they asked.";

        // A time change is settled alone: this branch always returns, so a party change in the
        // same request is not checked.
        if (d.ToUtc is DateTime moveTo)
        {
            if (!ClientMoves.Fits(trip))
                return "Its time can't move any more.";
            // The clash window runs from the recorded start, or the new time if none was recorded,
            // to the new time.
            if (await CrossesOwnAsync(db, trip, d.FromUtc ?? moveTo, moveTo, ct))
                return "It would clash with their other trips or dates.";

            string? blocker = TripRules.MoveBlocker(trip, 1, moveTo, now,
                _contacts?.LateNotice.MoveTime.TurnMinutes ?? 45d, MoveScope.FromHere);
            if (blocker != null)
                return blocker;

            // For example, with a 2 h minimum lead and now at 10:00, a move to 11:30 is refused.
            if (moveTo < now.AddHours(_charter.Bookings.MinLeadHours))
                return string.Create(CultureInfo.InvariantCulture,
                    $"It would leave in under {_charter.Bookings.MinLeadHours:0.#} h.");
            return null;
        }

        if (d.PartyChange is int change)
        {
            // For example, 3 passengers with a change of -3 leaves 0, which is refused.
            if (trip.Pax + change < 1)
                return "They'd have no one aboard.";

            if (change > 0)
            {
                Aircraft? jet = await ForecastAircraftAsync(db, trip, new ForecastPass(), ct);
                // The seat check is skipped when there is no forecast aircraft, the aircraft has
                // no type, or the seat count is unknown.
                if (jet is { Type: not null }
                    && CabinRules.Seats(jet, _cabinRules) is int seats
                    && trip.Pax + change > seats)
                    return $"No seat for one more on {jet.Registration} ({seats} seats).";
            }
        }
        return null;
    }
}
