namespace BelveRo.Contracts;

/// <summary>Crew matrix for the web dispatch shell. Same flattening rule.</summary>
public sealed record WebCrewsResponse(
    IReadOnlyList<WebPilotLine> Pilots,
    IReadOnlyList<WebCrewTripLine> Trips);
