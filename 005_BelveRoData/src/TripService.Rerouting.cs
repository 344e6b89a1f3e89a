/*
 * Works out the offers to divert a charter trip and the reasons such an offer cannot be taken yet.
 * RerouteOffersAsync screens the trip, then looks up both ends of the leg, the class profile and
 * countries, and asks RerouteRules for at most one destination offer and one stop offer. Both
 * share a Check function that tests a candidate route against the itinerary's rules.
 * DivertOfferBlockersAsync gathers separate reasons about departure, weather, a running flight,
 * leg range and grounding defects. An empty result from either method means nothing to offer or
 * nothing standing in the way.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// What diverting this trip would cost: the airports that
    /// may replace its destination or its stop, found through the airport service. Empty
    /// without that service, without a jet type, when neither offer carries weight, or when
    /// the trip does not fit a diversion.
    /// </summary>
    private async Task<IReadOnlyDictionary<HappeningKind, RerouteOffer>> RerouteOffersAsync(
        SaveDbContext db, Trip trip, TripLeg leg, Aircraft? jet, HappeningOptions o, CancellationToken ct)
    {
        var offers = new Dictionary<HappeningKind, RerouteOffer>();

        // A null options object also matches the pattern and returns empty.
        if (_boardTime is null || jet?.Type is not { } type ||
            o is not { DestinationChange.Weight: > 0 } and not { ExtraStop.Weight: > 0 })
        {
            return offers;
        }

        // True only when a booked or accepted trip names this trip as its return; Fits gets this
        // alongside the trip and leg.
        var hasReturn = await db.Trips.AnyAsync(t => t.ReturnOfTripId == trip.Id
                                                     && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted), ct);
        if (!RerouteRules.Fits(trip, leg, hasReturn))
        {
            return offers;
        }

        var (airports, _) = await _boardTime.AirportsAsync(ct);
        // Both ends of the leg must be known airports, or no offer can be built.
        if (!airports.TryGetValue(leg.FromIcao, out var from) ||
            !airports.TryGetValue(leg.ToIcao, out var to))
        {
            return offers;
        }

        // The charter's own whittle of the fleet: nothing that
        // cannot fly THIS trip may be offered in its place.
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // The cruise speed from the trip's minimum-class profile is what both offers are built
        // with.
        if (!ClassProfiles.Build(types).TryGetValue(trip.MinClass, out var profile))
        {
            return offers;
        }

        var countries = await CountriesAsync(ct);
        // The country of the given airport, or null when it is not known.
        string? Check(string icao) => countries.GetValueOrDefault(icao);

        // Each offer gets its own seed from the leg id and a separate label, so the destination
        // and stop choices are drawn independently.
        var offered = RerouteRules.Destination(
            trip, from, to, airports.Values, Check, type, profile.CruiseKtas,
            _money, _charter.FuelStops, o, HappeningRules.Seeded(leg.Id, "destination"));
        if (offered is not null)
        {
            offers[offered.Kind] = offered;
        }

        var stopped = RerouteRules.Stop(
            trip, from, to, airports.Values, Check, type, profile.CruiseKtas,
            _money, _charter.FuelStops, o, HappeningRules.Seeded(leg.Id, "stop"));
        if (stopped is not null)
        {
            offers[stopped.Kind] = stopped;
        }

        return offers;
    }
    
    /// <summary>
    /// Why the divert offer may not be taken yet, or nothing: not once the flight has left
    /// or while a flight on the leg is running, nor through bad weather, over legs beyond
    /// the jet's reach, or when a grounding defect falls due before the trip would end.
    /// </summary>
    private async Task<List<string>> DivertOfferBlockersAsync(
        SaveDbContext db, Trip trip, TripLeg leg, TripHappening h, HappeningOptions o, CancellationToken ct)
    {
        var blockers = new List<string>();

        // A departed flight returns only this reason, and no other checks run.
        if (leg.BlockOutUtc is not null)
        {
            return new List<string> { "the flight has left." };
        }

        // Weather problems are looked at only for a weather-delay happening.
        if (h.Kind == HappeningKind.WeatherChoice)
        {
            blockers.AddRange(await WeatherProblemsAsync(db, trip, leg, h, ct));
        }
        
        var flying = await db.FlightSessions.AnyAsync(
            s => s.LegId == leg.Id && s.Status == FlightSessionStatus.Open, ct);
        if (flying)
        {
            blockers.Add($"your flight to {leg.ToIcao} is running, so they fly as booked.");
        }

        var jet = await AircraftForAsync(db, trip, ct);
        var legs = RerouteRules.Legs(h);

        var type = jet?.Type;
        if (type is not null)
        {
            // Only a leg strictly longer than the range blocks: with MaxRangeNm 2000, a 2100 nm
            // leg is listed and a 2000 nm leg is not.
            foreach (var lg in legs.Where(lg => lg.DistanceNm > type.RangeNm))
            {
                blockers.Add(
                    $"{lg.FromIcao} → {lg.ToIcao}: {FuelStops.BeyondReach(lg.DistanceNm, type, _charter.FuelStops)}.");
            }
        }

        if (jet is not null && _maintenance is not null)
        {
            // What the diversion would add to the trip.
            var added = RerouteRules.Added(trip, legs, o);

            // The trip's end, after the divert. A fixed defect counts for nothing
            // (`FixedUtc` set).
            var returns = Itinerary.EndsUtc(trip) + added;

            // Only unfixed defects of grounding severity on this aircraft count.
            var deferred = await db.Squawks.AsNoTracking()
                .Where(s => s.AircraftId == jet.Id && s.FixedUtc == null
                            && s.Severity == SquawkSeverity.Grounding)
                .ToListAsync(ct);

            foreach (var s in deferred)
            {
                // The deadline must fall after now and strictly before the new end: with now 10:00
                // and the trip ending 18:00, a deferral until 14:00 blocks, while one until 09:00,
                // 18:00 or with no date does not.
                if (s.DeferUntilUtc is { } until && until > Now && until < returns)
                {
                    blockers.Add(
                        $"{jet.Registration}'s deferred defect \"{s.Title}\" must be fixed by {until.ToString("MMM d, HH:mm", Inv)}Z, before the trip would end.");
                }
            }
        }

        return blockers;
    }
}
