using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// Resolved fuel context for trip dispatch.
/// </summary>
public sealed record JetFuel(
    Guid          AircraftId,
    string        Registration,
    string        LocationIcao,
    double?       OnBoardGal,
    string?       OrderFboId,
    string?       OrderAirportIcao,
    double        OrderGal,
    FuelGrade     Grade       = FuelGrade.JetA,
    double?       CapacityGal = null)
{
    /// <summary>True when a fuel order names an FBO and a positive quantity.</summary>
    public bool HasOrder => OrderFboId is not null && OrderGal > 0;
}
