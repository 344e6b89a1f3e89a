namespace BelveRo.Core.Sharing;

/// <summary>
/// One shared flight card, the point-in-time picture that goes out to whoever the pilot sends it to.
/// Deliberately a little richer than the logbook page (the landing rate, the confirmed touchdown, the
/// plane's own words on how it felt, and the flown track for the route picture) because it is a thing to
/// look at on its own, but the same rule applies: only data the sim actually reported, and the company
/// name with the pending mark still on it, since a card is the most likely thing to be forwarded.
///
/// It is immutable on purpose. The snapshot is taken once, when the pilot shares, and overwriting it later
/// would mean the link quietly changed under someone who had already seen the card.
/// </summary>
public sealed record SharedFlight(
    string ShareId,
    string? Title,
    string? Summary,
    string? Company,
    string? CompanyCode,
    string? Callsign,
    string? ProfileLink,
    string? FromIcao,
    string? FromName,
    double? FromLatitude,
    double? FromLongitude,
    string? ToIcao,
    string? ToName,
    double? ToLatitude,
    double? ToLongitude,
    string? Aircraft,
    string? AircraftIcao,
    string? Registration,
    DateTime FlownUtc,
    DateTime? BlockOutUtc,
    DateTime? BlockInUtc,
    double? BlockMinutes,
    double? AirMinutes,
    double? DistanceNm,
    double? MaxAltitudeFt,
    double? TouchdownFpm,
    double? TouchdownG,
    int Bounces,
    string? Landing,
    double? Comfort,
    string? ComfortWords,
    IReadOnlyList<string> ComfortReasons,
    string? Client,
    int? Leg,
    int? Legs,
    string? Verdict,
    string? ClientWords,
    IReadOnlyList<double[]> Track,
    DateTime SharedUtc);
