/*
 * Works out how far an aircraft may fly nonstop, as a percentage of its range, and how many stops
 * a longer leg needs. It also picks stop airports between two points and chains them into a route.
 * Offers filters the airports by runway, reach, progress and detour. It then buckets them into
 * bands of distance from the start and keeps the best of each band. RouteSearch calls Offers again
 * from each chosen stop, depth first, until a stop lies within nonstop reach of the destination.
 * One instance keeps a dead-end set and a visit count, and both are shared by every From call made
 * on it.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Trips;

/// <summary>
/// Fuel stops for legs longer than an aircraft flies nonstop. It decides whether a leg needs
/// a stop and how many. It offers the airports that could serve as one, and it searches for
/// a chain of stops that reaches the destination.
/// </summary>
public static class FuelStops
{
    /// <summary>
    /// Null when the type has no range or the percentage is not positive, and every caller then
    /// treats the leg as needing no stop. For example, a 2,000 nm range at 80% gives 1,600 nm.
    /// </summary>
    public static double? NonstopNm(AircraftType type, FuelStopOptions o)
        => type.RangeNm is { } range && o.NonstopRangePercent > 0
            ? range * o.NonstopRangePercent / 100
            : null;

    /// <summary>Is this leg beyond the aircraft's nonstop range, so it has to stop to refuel?</summary>
    public static bool NeedsStop(double legNm, AircraftType type, FuelStopOptions o)
        => NonstopNm(type, o) is { } range && legNm > range;

    /// <summary>The fewest stops that would get it there on the nonstop standard; 0 when it would fit.</summary>
    public static int StopsNeeded(double legNm, AircraftType type, FuelStopOptions o)
        => NonstopNm(type, o) is not { } range || legNm <= range
            ? 0
            : (int)Math.Ceiling(legNm / range) - 1;

    /// <summary>
    /// Both distances come from NonstopNm and RangeNm, so when the range is unknown those figures
    /// format as empty text.
    /// </summary>
    public static string BeyondReach(double legNm, AircraftType type, FuelStopOptions o)
        => $"{legNm:N0} nm direct is beyond the {NonstopNm(type, o):N0} nm the {type.Icao} flies nonstop "
         + $"({o.NonstopRangePercent:0}% of its {type.RangeNm:N0} nm range)";

    /// <summary>
    /// Every airport that could stop an aircraft between the two. It is neither of the ends
    /// and lies within nonstop reach of the start. It is nearer the destination than the
    /// start is, and its runway is at least the minimum. Its detour must stay within the
    /// allowed share of the direct line. Offers are spread along the route rather than
    /// bunched at one end. Of any two that collide, the more direct one is kept, and the
    /// longer runway breaks a tie. The ones nearest the destination come first.
    /// </summary>
    public static IReadOnlyList<FuelStopOffer> Offers(
        DestinationAirport from, DestinationAirport to,
        IEnumerable<DestinationAirport> airports,
        AircraftType type, double minRunwayFt, FuelStopOptions o)
    {
        // Returning early here also keeps the division by MaxOffered further down from ever seeing
        // zero.
        if (NonstopNm(type, o) is not { } leg || o.MaxOffered <= 0)
            return Array.Empty<FuelStopOffer>();

        var direct = GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        var candidates = new List<(DestinationAirport Airport, double FromDist, double ToDist)>();
        foreach (var a in airports)
        {
            if (a.Icao == from.Icao || a.Icao == to.Icao) continue;
            // Because of the floor of 1 ft, an airport with no hard runway length is always
            // excluded, even when the minimum asked for is zero or negative.
            if (a.LongestHardRunwayFt < Math.Max(1, minRunwayFt)) continue;
            // A cheap screen before the great-circle distance.
            if (Math.Abs(a.Latitude - from.Latitude) * 60 > leg) continue; // a degree of latitude is 60 nm
            var fromDist = GeoMath.DistanceNm(from.Latitude, from.Longitude, a.Latitude, a.Longitude);
            if (fromDist > leg) continue;
            var toDist = GeoMath.DistanceNm(a.Latitude, a.Longitude, to.Latitude, to.Longitude);
            // The airport must be strictly nearer the destination, so every stop makes progress
            // and the search cannot cycle between equally distant airports.
            if (toDist >= direct) continue; // no nearer the destination than we already are
            // Too far off the direct line.
            if (fromDist + toDist > direct * (1 + o.MaxDetourPercent / 100)) continue;
            candidates.Add((a, fromDist, toDist));
        }

        // With a 1,600 nm leg and four offers, each band covers 400 nm, so an airport 950 nm out
        // falls in band 2. One exactly 1,600 nm out would compute band 4, and Math.Min clamps it
        // into band 3.
        var stretch = leg / o.MaxOffered;
        // At most one airport survives per band, the one with the least extra distance over the
        // direct line. The distances are rounded to whole nautical miles only after the choice is
        // made.
        return candidates
            .GroupBy(c => Math.Min(o.MaxOffered - 1, (int)(c.FromDist / stretch)))
            .Select(g => g.OrderBy(c => c.FromDist + c.ToDist - direct).ThenByDescending(c => c.Airport.LongestHardRunwayFt).First())
            .OrderBy(c => c.ToDist)
            .Select(c => new FuelStopOffer(
                c.Airport.Icao, c.Airport.Name, Math.Round(c.FromDist), Math.Round(c.ToDist), c.Airport.LongestHardRunwayFt))
            .ToList();
    }

    /// <summary>
    /// A route broken into as many legs as the aircraft needs, each ending somewhere it
    /// could land on the way. It is found by a depth-first search over the offers, trying
    /// the ones nearest the destination first. The first route that covers the distance is
    /// taken. A route that cannot be found within the search budget gives null.
    /// </summary>
    public static IReadOnlyList<FuelStopOffer>? Route(
        DestinationAirport from, DestinationAirport to,
        IEnumerable<DestinationAirport> airports,
        AircraftType type, double minRunwayFt, FuelStopOptions o,
        int maxSearches = 400)
        => new RouteSearch(to, airports, type, minRunwayFt, o) { Budget = maxSearches }.From(from, 0);

    /// <summary>
    /// The stop offers that still lead somewhere. These are the airports that would serve as
    /// a stopover on this route and from which the rest of the route can still be found.
    /// </summary>
    public static IReadOnlyList<FuelStopOffer> RoutableOffers(
        DestinationAirport from, DestinationAirport to,
        IEnumerable<DestinationAirport> airports,
        AircraftType type, double minRunwayFt, FuelStopOptions o)
    {
        // Airports is materialised once and used by both Offers and the search. Each offer starts
        // at stopsSoFar 1 because the offer itself is the first stop. The dead ends and the search
        // count carry over from one offer to the next.
        var search = new RouteSearch(to, airports, type, minRunwayFt, o);
        return Offers(from, to, search.Airports, type, minRunwayFt, o)
            .Where(offer => search.From(offer.Icao, stopsSoFar: 1) is not null)
            .ToList();
    }

    /// <summary>
    /// The route search with a memo of where it has given up, so neighbouring routes
    /// out of an airport that cannot be left do not walk everything around it again.
    /// </summary>
    private sealed class RouteSearch
    {
        private readonly DestinationAirport _to;
        private readonly AircraftType _type;
        private readonly double _minRunwayFt;
        private readonly FuelStopOptions _o;
        /// <summary>
        /// Counts visits that got past the early returns, across every From call on this instance,
        /// and is checked against Budget.
        /// </summary>
        private int _searches;
        /// <summary>
        /// When two airports share an ICAO code, the first one seen is kept.
        /// </summary>
        private readonly Dictionary<string, DestinationAirport> _byIcao = new(StringComparer.Ordinal);
        /// <summary>
        /// Airports whose offers all failed, so later visits to them return null without searching
        /// again.
        /// </summary>
        private readonly HashSet<string> _deadEnds = new(StringComparer.Ordinal);

        public int Budget { get; init; } = MaxRouteSearches;

        public RouteSearch(
            DestinationAirport to, IEnumerable<DestinationAirport> airports,
            AircraftType type, double minRunwayFt, FuelStopOptions o)
        {
            _to = to;
            _type = type;
            _minRunwayFt = minRunwayFt;
            _o = o;
            // Avoids enumerating the caller's sequence more than once.
            Airports = airports as IReadOnlyCollection<DestinationAirport> ?? airports.ToList();
            foreach (var airport in Airports)
                _byIcao.TryAdd(airport.Icao, airport);
        }

        public IReadOnlyCollection<DestinationAirport> Airports { get; }

        /// <summary>How the route continues from a named airport, or null when it does not.</summary>
        public List<FuelStopOffer>? From(string icao, int stopsSoFar)
        {
            // An ICAO code that is not among the airports gives null.
            return _byIcao.TryGetValue(icao, out var at) ? From(at, stopsSoFar) : null;
        }

        /// <summary>The stops, in order, that carry this airport on to the destination, or null.</summary>
        public List<FuelStopOffer>? From(DestinationAirport at, int stopsSoFar)
        {
            // An empty list means no further stop is needed. This check comes before the budget,
            // so reaching the end costs no search.
            if (!NeedsStop(GeoMath.DistanceNm(at.Latitude, at.Longitude, _to.Latitude, _to.Longitude), _type, _o))
                return [];
            // The prefix increment runs only when the depth and dead-end checks pass, so those
            // cheap rejections are not counted.
            if (stopsSoFar >= MaxRouteStops || _deadEnds.Contains(at.Icao) || ++_searches > Budget)
                return null;

            // Offers come nearest the destination first, so the first complete route found favours
            // long hops.
            foreach (var offer in Offers(at, _to, Airports, _type, _minRunwayFt, _o))
            {
                if (From(offer.Icao, stopsSoFar + 1) is { } rest)
                {
                    var route = new List<FuelStopOffer>(1 + rest.Count) { offer };
                    route.AddRange(rest);
                    return route;
                }
                // Once the budget is spent, the remaining offers are not tried, and this airport
                // is not marked as a dead end.
                if (_searches > Budget) return null;
            }
            _deadEnds.Add(at.Icao);
            return null;
        }
    }

    /// <summary>A guard rather than a design limit: no charter leg is near this stretched out.</summary>
    private const int MaxRouteStops = 20;

    /// <summary>
    /// The default budget when Budget is not set, as in RoutableOffers.
    /// </summary>
    private const int MaxRouteSearches = 400;
}
