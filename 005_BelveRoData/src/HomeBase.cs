/*
 * Defines the results of a home-base search: a general place hit, an airport hit keyed by ICAO
 * code, and the details for a chosen airport, including its tier, region, distances and FBOs.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// One hit from a place search for the home base: its kind, code and name.
/// </summary>
public sealed record PlaceMatch(string Kind, string Code, string Name, string? Detail = null);

/// <summary>
/// An airport hit, with City optional and null when it is not supplied.
/// </summary>
public sealed record HomeBaseMatch(string Icao, string Name, string? City = null);

/// <param name="InRegion">Whether the airport sits in a priced region.</param>
/// <param name="WorkInReach">Whether it lies inside the Lannetro work circle.</param>
/// <param name="Fbos">FBOs for it on file.</param>
public sealed record HomeBaseDetails(
    string Icao, string Name,
    double ElevationFt, string LongestRunway, bool HasTower,
    AirportTier Tier, Region Region, bool InRegion, double? RegionNm,
    bool WorkInReach, double ReachNm,
    IReadOnlyList<string> Fbos);
