/*
 * Immutable positional records carry regions, airports with nested runways, and events to clients.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Airports holds plain strings rather than nested airport records.
/// </summary>
public sealed record RegionResponse(
    string Id,
    string Name,
    string Size,
    string Country,
    IReadOnlyList<string> Airports,
    int OpenJobs);

public sealed record AirportResponse(
    string Icao,
    string Name,
    string Country,
    double Latitude,
    double Longitude,
    double ElevationFt,
    bool HasTower,
    IReadOnlyList<RunwayResponse> Runways);

/// <summary>
/// Surface is a raw integer, kept separate from the Hard flag.
/// </summary>
public sealed record RunwayResponse(
    string Designation,
    double LengthFt,
    double WidthFt,
    double HeadingTrue,
    int Surface,
    bool Hard);

/// <summary>
/// The day span uses DateOnly, while the start is a full DateTime.
/// </summary>
public sealed record EventResponse(
    string Id,
    string Name,
    string Tier,
    double Importance,
    bool IsMajor,
    double PremiumPercent,
    string Category,
    string League,
    DateOnly FirstDay,
    DateOnly LastDay,
    DateTime StartUtc,
    string AirportIcao,
    string Venue,
    string City,
    string Country,
    string Source);
