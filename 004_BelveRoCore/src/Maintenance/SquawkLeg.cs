namespace BelveRo.Core.Maintenance;

/// <summary>
/// One scheduled leg of the aircraft's round trip.
/// </summary>
/// <param name="ToIcao">Arrival airport.</param>
/// <param name="Passengers">Booked passengers.</param>
/// <param name="DestinationRunwayFt">The runway at arrival, in feet.</param>
public sealed record SquawkLeg(string ToIcao, int Passengers, int? Seats, bool? LandsInDaylight, string? StormAt, double? DestinationRunwayFt, double? LandingFt, double? PlannedFt, decimal GroundPowerUsd);
