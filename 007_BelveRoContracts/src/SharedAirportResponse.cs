namespace BelveRo.Contracts;

/// <summary>A normalized reference to an airport, resolved from the shared catalog.</summary>
public sealed record SharedAirportResponse(
    string Icao,
    string? Name,
    double? Latitude,
    double? Longitude);
