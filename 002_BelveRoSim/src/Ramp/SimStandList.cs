using BelveRo.Core.Airports;

namespace BelveRo.Sim.Ramp;

/// <summary>
/// An airport's stand data read off a simulator.
/// </summary>
/// <param name="Icao">The identifier the data was read under.</param>
/// <param name="Latitude">The airport's reference point.</param>
/// <param name="Longitude">The airport's reference point.</param>
/// <param name="Stands">Each stand as the sim publishes it.</param>
public sealed record SimStandList(
    string Icao, double Latitude, double Longitude, IReadOnlyList<SimStand> Stands);
