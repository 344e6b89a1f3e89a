namespace BelveRo.Contracts;

/// <summary>
/// One company pilot in the air right now.
/// </summary>
public sealed record LiveFlight(
    Guid Id,
    string Company,
    string FromIcao,
    string ToIcao,
    double Latitude,
    double Longitude,
    int AltitudeFt,
    int GroundSpeedKt,
    int HeadingDeg,
    string Phase,
    bool Suspended,
    DateTime AtUtc,
    string? CompanyCode = null);
