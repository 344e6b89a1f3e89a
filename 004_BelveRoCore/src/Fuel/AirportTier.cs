namespace BelveRo.Core.Fuel;

/// <summary>
/// One row of the airport tiers CSV: extra knowledge about an airport. A row with a null
/// <see cref="Tier"/> and <see cref="IsResort"/> false is rejected by
/// <see cref="AirportTierRules.ParseOverrides"/>, so it never appears in a value of this type.
/// </summary>
public sealed record AirportTierOverride(
    string Icao,
    AirportTier? Tier,
    bool IsResort,
    IReadOnlySet<int> ResortMonths,  // empty means "all 12"
    string Notes)
{
    /// <summary>True when this row marks the airport as seasonal and <paramref name="date"/> falls
    /// in one of its listed months. An empty <see cref="ResortMonths"/> means all twelve.</summary>
    public bool InSeason(DateOnly date) =>
        IsResort && (ResortMonths.Count == 0 || ResortMonths.Contains(date.Month));
}

// The slice of one airport the tier rules read.
public sealed record AirportFacts(
    string Icao,
    double LongestHardRunwayFt,
    bool HasTower);
