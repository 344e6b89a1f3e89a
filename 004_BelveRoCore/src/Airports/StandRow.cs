namespace BelveRo.Core.Airports;

/// <summary>
/// One stand, priced against an aircraft and an FBO: the row the
/// "switch stand" view greys out and sorts.
/// </summary>
/// <param name="Stand">The stand itself.</param>
/// <param name="Label">The name shown for the stand.</param>
/// <param name="Kind">The stand's kind.</param>
/// <param name="Fits">True when the aircraft fits the stand.</param>
/// <param name="Free">False while another flight is parked here.</param>
/// <param name="MetresToFbo">Straight-line distance to the FBO the trip leaves from.</param>
/// <param name="AtFbo">True when this stand is the FBO's own stand.</param>
public sealed record StandRow(
    SimStand Stand,
    string Label,
    string Kind,
    bool Fits,
    bool Free,
    double MetresToFbo,
    bool AtFbo);

/// <summary>
/// A stand next to another one: where it is, how big it is, and whether
/// something is parked on it.
/// </summary>
public sealed record StandNeighbour(
    double Latitude,
    double Longitude,
    double RadiusM,
    bool Taken);
