namespace BelveRo.Core.Fuel;

/// <summary>An airport's resolved fuel setup: its tier, its region, its override, and its FBOs.</summary>
public sealed record AirportFuelSetup(
    string Icao,
    AirportTier Tier,
    Region? Region,
    AirportTierOverride? Override,
    IReadOnlyList<Fbo> Fbos);
