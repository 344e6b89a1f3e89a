using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>
/// What an airframe is asked for — where, when, with how many seats, needing what range.
/// The mirror of <see cref="CapacityHold"/>: the hold is the OUTPUT (this operator's fleet
/// is unavailable at these times); the need is the INPUT (something needs N seats within
/// <see cref="SearchNm"/> of this point by then).
/// </summary>
/// <param name="Icao">Where the airframe should be.</param>
/// <param name="Latitude">Latitude of the point the airframe should reach.</param>
/// <param name="Longitude">Longitude of the point the airframe should reach.</param>
/// <param name="ByUtc">By when the airframe needs to be there.</param>
/// <param name="UntilUtc">Until when the need lasts.</param>
/// <param name="Seats">How many seats are needed.</param>
/// <param name="MinClass">The lowest aircraft class the demand accepts.</param>
/// <param name="LongestLegNm">The demand's longest unrefueled hop, in nautical miles.</param>
/// <param name="SearchNm">How far out to look for an airframe that can cover this — the demand's own
/// radius, not a global one.</param>
/// <param name="Fits">Which airframes are even candidates by their own equipage; the caller that
/// knows the equipment needs says which types it accepts. Null = no type filter.</param>
public sealed record CapacityNeed(
    string Icao,
    double Latitude,
    double Longitude,
    DateTime ByUtc,
    DateTime UntilUtc,
    int Seats,
    AircraftClass MinClass,
    double LongestLegNm,
    double SearchNm,
    Func<AircraftType, bool>? Fits = null);
