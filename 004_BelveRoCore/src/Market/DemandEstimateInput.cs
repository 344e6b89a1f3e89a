using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>Map inputs for one field: airport tier plus its home region.</summary>
public sealed record DemandEstimateInput(
    string Icao,
    string RegionId,
    AirportTier? Tier,
    double? CuratedWeight,
    double? Population);
