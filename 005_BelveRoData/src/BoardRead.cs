/*
 * Immutable records carry the board's data: a job wraps a trip with optional check results, a list
 * pairs jobs with an optional problem text, and an airborne flight holds its position and landing
 * time.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Only Job and AwayNm must be given; every other field defaults to null or false.
/// </summary>
public sealed record BoardJob(
    Core.Domain.Trip     Job,
    double?              AwayNm,
    string?              Clash             = null,
    Core.Domain.ClientRelation? Relation   = null,
    string?              NoFuelStops       = null,
    bool                 FuelStopsChecked  = false,
    LuggageVerdict?      Luggage           = null,
    IReadOnlyList<LegTimesRow>? Legs       = null);

public sealed record BoardList(IReadOnlyList<BoardJob> Jobs, string? Problem);

public sealed record AirborneFlight(Guid TripId, string Operator, string FromIcao, string ToIcao,
    double Lat, double Lon, double HeadingDeg, int Pax, DateTime LandsUtc,
    bool Crew = false, string? CompanyCode = null,
    string? Story = null);
