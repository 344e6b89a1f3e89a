namespace BelveRo.Sim.Ramp;

/// <summary>
/// The user's own aircraft as the simulator reports it: its extent, position and heading.
/// </summary>
/// <param name="WingspanM">Wingspan, in metres.</param>
/// <param name="Latitude">Degrees.</param>
/// <param name="Longitude">Degrees.</param>
/// <param name="HeadingTrue">True heading, degrees.</param>
/// <param name="OnGround">Whether the aircraft is on the ground.</param>
public sealed record UserAircraft(
    double WingspanM, double Latitude, double Longitude, double HeadingTrue, bool OnGround);
