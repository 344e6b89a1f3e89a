/*
 * Describes one aircraft in the fleet response, with its location, condition, usage, value and
 * current flight.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Latitude, Longitude and UntilUtc are nullable.
/// </summary>
public sealed record WebAircraftLine(
    Guid Id,
    string Registration,
    string Model,
    string Icao,
    string LocationIcao,
    string LocationName,
    double? Latitude,
    double? Longitude,
    string State,
    DateTime? UntilUtc,
    bool Active,
    double ConditionPercent,
    double AirframeHours,
    int Cycles,
    int YearBuilt,
    string Tenure,
    decimal Value,
    WebPosition InFlight);
