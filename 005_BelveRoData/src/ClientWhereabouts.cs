namespace BelveRo.Data;

/// <summary>Current client position and DNA facts for map views.</summary>
public sealed record ClientWhereabouts(
    Guid ClientId,
    string Name,
    string Icao,
    double Lat,
    double Lon,
    string City,
    string Why,
    string Since,
    string Home,
    IReadOnlyList<string> Holds,
    double Loyalty);
