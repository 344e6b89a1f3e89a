namespace BelveRo.Contracts;

/// <summary>
/// Sim → Harbor position event.
/// </summary>
public sealed record PositionReport(
    long Sequence,
    DateTime WallUtc,
    double Latitude,
    double Longitude,
    double AltitudeFt,
    double AltitudeAglFt,
    double GroundSpeedKt,
    double HeadingDeg,
    double VerticalSpeedFpm,
    bool OnGround,
    string Phase,
    double SimRate,
    bool Slew,
    bool Paused,
    bool Suspended);
