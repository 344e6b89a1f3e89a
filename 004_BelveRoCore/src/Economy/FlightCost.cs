using System.Numerics;
using BelveRo.Core.Charters;

namespace BelveRo.Core.Economy;

/// <summary>The cost side of one flight. Fuel is given both as burn in pounds and as the gallons the operator buys.</summary>
public sealed record FlightCost(double BlockHours, double FuelBurnLb, double FuelGallons, decimal Fuel, decimal Variable, decimal Fees)
{
    /// <summary>Fuel, variable cost and fees together.</summary>
    public decimal Total => Fuel + Variable + Fees;
}
