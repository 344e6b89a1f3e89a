/*
 * Records here describe where charters start and the destinations they can reach, and a static
 * check marks a field remote when none of the supplied region airports lies within the reach
 * distance.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Charters;

/// <summary>An airport a charter can originate from (a jet location or a parked piston).</summary>
/// <param name="Demand">Relative pull on charters out of this airport (a hub over a marina).</param>
public sealed record OriginAirport(string Icao, string Name,
    double Latitude, double Longitude,
    string? RepositionFromIcao = null, double RepositionNm = 0,
    string? Country = null, double Demand = 1.0)
{
    public bool IsJetLocation => RepositionFromIcao is null;
}

/// <summary>A piston-capable destination with what the gates and generator consult.</summary>
public sealed record DestinationAirport(string Icao, string Name,
    double Latitude, double Longitude, double LongestHardRunwayFt,
    string? Country, double Weight,
    IReadOnlySet<TripType> TripTypes, IReadOnlySet<int> SeasonMonths,
    bool Curated, bool Remote = false);

/// <summary>Detects remote airports from the filtered dataset.</summary>
public static class RemoteAirports
{
    /// <summary>True when no peer airport lies within <paramref name="reachNm"/> of the field.</summary>
    public static bool IsRemote(double latitude, double longitude,
        IReadOnlyList<(double Lat, double Lon)> regionAirports, double reachNm)
    {
        foreach (var (lat, lon) in regionAirports)
        {
            // A coarse latitude cut keeps the scan cheap before the real distance.
            if (Math.Abs(lat - latitude) * 60.0 > reachNm) continue;
            // Peers beyond the latitude cut never reach this call: 2 degrees apart is 120 nm,
            // which exceeds a 100 nm reach. The first peer within reach ends the scan as not
            // remote.
            if (Tracking.GeoMath.DistanceNm(latitude, longitude, lat, lon) <= reachNm) return false;
        }
        // An empty list, or one whose peers all lie beyond reach, yields true.
        return true;
    }
}
