namespace BelveRo.Core.Tracking;

/// <summary>One flight-phase transition.</summary>
public sealed record PhaseChange(FlightPhase Phase, DateTime WallUtc);
