/*
 * Declares immutable positional records that carry priced trip legs, aircraft type specifications
 * and live flight positions to clients, holding only values with no behaviour or shared state.
 */
using System;

namespace BelveRo.Contracts;

// Response DTOs for the read-only charter endpoints.

public sealed record JobLegResponse(
    string   FromIcao,
    string   ToIcao,
    DateTime WindowStartUtc,
    DateTime WindowEndUtc,
    double   DistanceNm,
    double   BlockHours,
    decimal  Price);

/// <summary>
/// Each numeric spec is nullable, so a type can be sent with any of them absent.
/// </summary>
public sealed record AircraftTypeResponse(
    string  Name,
    string  Icao,
    string  Class,
    string  InProduction,
    int?    MaxPax,
    double? RangeNm,
    double? MaxCruiseKtas,
    double? TakeoffFt,
    double? LandingFt);

/// <summary>
/// Crew, CompanyCode and Story have defaults, so callers may omit them.
/// </summary>
public sealed record LiveFlightResponse(
    Guid      TripId,
    string    Operator,
    string    FromIcao,
    string    ToIcao,
    double    Latitude,
    double    Longitude,
    double    HeadingDeg,
    int       Pax,
    DateTime  LandsUtc,
    bool      Crew        = false,
    string?   CompanyCode = null,
    string?   Story       = null);
