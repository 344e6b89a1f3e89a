namespace BelveRo.Core.Tracking;

/// <summary>
/// One breadcrumb of the recorded route.
/// </summary>
public sealed record RoutePoint(
    DateTime WallUtc,
    double Latitude,
    double Longitude,
    double AltitudeFt,
    double GroundSpeedKt,
    FlightPhase Phase);
