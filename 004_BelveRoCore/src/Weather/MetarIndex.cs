/*
 * Keeps the newest report per station code and answers nearest-station queries over the stations
 * with valid positions. All the work is done once in the constructor, and lookups afterwards only
 * read. For tries an exact code match first, with no limit on how far away the nearest station may
 * be.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Weather;

/// <summary>
/// The latest report per station plus a latitude-sorted list for nearest lookups.
/// </summary>
public sealed class MetarIndex
{
    private readonly MetarStation[] _byLatitude;
    /// <summary>
    /// Codes match case-insensitively, so "kjfk" and "KJFK" share one entry.
    /// </summary>
    private readonly Dictionary<string, MetarStation> _byIcao = new(StringComparer.OrdinalIgnoreCase);

    public MetarIndex(IEnumerable<MetarStation> stations)
    {
        // Rows with an empty code are dropped, and on equal observation times the first row seen
        // is kept.
        foreach (var s in stations)
        {
            // Two rows for one station keep the newer observation.
            if (s.Metar.Icao.Length > 0 && (!_byIcao.TryGetValue(s.Metar.Icao, out var have) || s.Metar.ObservedUtc > have.Metar.ObservedUtc))
                _byIcao[s.Metar.Icao] = s;
        }
        // Only stations with a finite, in-range position are sorted for the search, so Station and
        // Count can see stations that Nearest never returns.
        _byLatitude = _byIcao.Values.Where(s => IsPosition(s.Latitude, s.Longitude))
                             .OrderBy(s => s.Latitude)
                             .ToArray();
    }

    public int Count => _byIcao.Count;

    public Metar? Station(string icao) => _byIcao.TryGetValue(icao, out var s) ? s.Metar : null;

    /// <summary>The nearest station to a position, walking out in latitude until the
    /// latitude gap alone exceeds the best distance.</summary>
    public (MetarStation Station, double DistanceNm)? Nearest(double latitude, double longitude)
    {
        if (_byLatitude.Length == 0 || !IsPosition(latitude, longitude)) return null;
        var lo = 0; var hi = _byLatitude.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            // lo ends at the first station at or north of the query latitude, or at the array
            // length when all stations lie south.
            if (_byLatitude[mid].Latitude < latitude) lo = mid + 1; else hi = mid;
        }
        MetarStation? best = null;
        var bestNm = double.MaxValue;
        void Consider(MetarStation s)
        {
            var d = GeoMath.DistanceNm(latitude, longitude, s.Latitude, s.Longitude);
            if (d < bestNm) { best = s; bestNm = d; }
        }
        // Each walk stops once the latitude gap, counted at 60 nm per degree, exceeds the best
        // distance so far. For example, with a best of 80 nm, a station 2° away (120 nm) ends the
        // walk.
        for (var i = lo; i < _byLatitude.Length && (_byLatitude[i].Latitude - latitude) * 60.0 <= bestNm; i++) Consider(_byLatitude[i]);
        for (var i = lo - 1; i >= 0 && (latitude - _byLatitude[i].Latitude) * 60.0 <= bestNm; i--) Consider(_byLatitude[i]);
        return best is null ? null : (best, bestNm);
    }

    /// <summary>The airport's own station when it reports, otherwise the nearest one.</summary>
    public Metar? For(AirportPoint airport) =>
        Station(airport.Icao) ?? Nearest(airport.Latitude, airport.Longitude)?.Station.Metar;

    private static bool IsPosition(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude)
        && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180;
}
