/*
 * Immutable records describe one airport observation and one forecast whose periods may each list
 * cloud layers; a null field means no value was given.
 */

namespace BelveRo.Core.Weather;

public sealed record Metar(
    string Icao,
    DateTime ObservedUtc,
    string Raw,
    FlightCategory Category,
    int? CeilingFt,
    double? VisibilitySm,
    int? WindDirection,
    int? WindKt,
    int? GustKt,
    string? Weather,
    double? TemperatureC,
    bool Convective);

public sealed record CloudLayer(
    string Cover,
    int? BaseFt,
    string? Type);

/// <summary>
/// The last three parameters default to null, so a period can be built without wind direction,
/// cloud layers or a becoming time.
/// </summary>
public sealed record TafPeriod(
    DateTime FromUtc,
    DateTime ToUtc,
    string? Change,
    FlightCategory Category,
    int? CeilingFt,
    double? VisibilitySm,
    int? WindKt,
    int? GustKt,
    string? Weather,
    int? WindDirection = null,
    IReadOnlyList<CloudLayer>? Clouds = null,
    DateTime? BecomingByUtc = null);

public sealed record Taf(
    string Icao,
    DateTime IssuedUtc,
    string Raw,
    IReadOnlyList<TafPeriod> Periods);
