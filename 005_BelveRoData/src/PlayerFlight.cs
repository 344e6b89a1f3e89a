/*
 * A player's flight as the charter board lists it: who flies it, between which airports, and where
 * it is now.
 */
namespace BelveRo.Data;

/// <summary>
/// As a positional record, two instances with equal fields compare equal.
/// </summary>
public sealed record PlayerFlight(
    Guid Id, string Company, string CompanyCode, string FromIcao, string ToIcao,
    double Lat, double Lon, int AltitudeFt, int GroundSpeedKt, int HeadingDeg,
    string Phase, bool Suspended);
