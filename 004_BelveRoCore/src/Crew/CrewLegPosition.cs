namespace BelveRo.Core.Crew;

/// <summary>
/// Where a crewed leg's aeroplane is now: its position and heading, the phase of the flight it is in,
/// and when and where it lands.
/// </summary>
public sealed record CrewLegPosition(double Latitude, double Longitude, double HeadingDeg,
    string Phase,
    DateTime LandsUtc, string ToIcao);
