namespace BelveRo.Sim.Tracking;

/// <summary>
/// The fuel state of the simulated aircraft.
/// </summary>
/// <param name="QuantityGal">
/// Per-tank quantity, US gallons.
/// </param>
/// <param name="CapacityGal">
/// Per-tank capacity, US gallons.
/// </param>
public sealed record FuelTanks(double[] QuantityGal, double[] CapacityGal)
{
    /// <summary>Tank count.</summary>
    public const int Count = 7;

    /// <summary>Total fuel on board, US gallons.</summary>
    public double TotalGal => QuantityGal.Sum();
}
