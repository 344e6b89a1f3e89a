/*
 * Carries one shared leg as a sealed positional record whose values are set once through its
 * constructor.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Record equality compares Track and ComfortReasons by reference; nullable members may be absent,
/// while FlownUtc, SharedUtc and Bounces always hold values.
/// </summary>
public sealed record SharedFlightResponse(
    string Id,
    string Title,
    string Summary,
    string Company,
    string CompanyCode,
    string Callsign,
    string ProfileUrl,
    SharedAirportResponse From,
    SharedAirportResponse To,
    string Aircraft,
    string AircraftIcao,
    string Registration,
    DateTime FlownUtc,
    DateTime? BlockOutUtc,
    DateTime? BlockInUtc,
    double? BlockMinutes,
    double? AirMinutes,
    double? DistanceNm,
    double? CruiseAltitudeFt,
    double? TouchdownFpm,
    double? TouchdownG,
    int Bounces,
    string Landing,
    double? Comfort,
    string ComfortWords,
    IReadOnlyList<string> ComfortReasons,
    string Client,
    int? Leg,
    int? Legs,
    string Verdict,
    string ClientWords,
    IReadOnlyList<double[]> Track,
    DateTime SharedUtc);
