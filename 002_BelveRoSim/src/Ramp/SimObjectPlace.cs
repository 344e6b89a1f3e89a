namespace BelveRo.Sim.Ramp;

/// <summary>
/// Where an object has settled: its position, its altitude in feet and its height above ground in feet.
/// </summary>
public sealed record SimObjectPlace(
    double Latitude, double Longitude, double AltitudeFt, double AboveGroundFt);
