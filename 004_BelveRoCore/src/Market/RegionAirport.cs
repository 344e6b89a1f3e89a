namespace BelveRo.Core.Market;

/// <summary>An airport as the region build sees it: where it is and its longest hard runway.</summary>
/// <param name="Icao">The airport's ICAO code.</param>
/// <param name="IcaoRegion">The ICAO region the airport belongs to.</param>
/// <param name="LongestHardRunwayFt">Length of the longest hard-surface runway, in feet.</param>
public sealed record RegionAirport(
    string Icao,
    string IcaoRegion,
    double Latitude,
    double Longitude,
    double LongestHardRunwayFt);
