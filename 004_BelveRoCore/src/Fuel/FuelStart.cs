/*
 * Turns a fuel purchase into the gross the simulator should hold at session start, and sizes a
 * purchase from a mission's ramp fuel; tank capacity caps every figure.
 */
namespace BelveRo.Core.Fuel;

using BelveRo.Core.Economy;

/// <summary>
/// How the simulator fuel state is set at session start. Buying fuel at a base charters the real aircraft, so the player expects it to *be* in
/// the jet -- yet the sim keeps its own saved state, so the client opens with whatever was in the tank before. <see cref="FuelStart.Plan"/>
/// turns the bought order into the sim gross to set.
/// </summary>
public sealed record FuelStartPlan(double BaselineGal, double TargetGal, double ChargeGal, bool AdoptedSimFuel);

public static class FuelStart
{
    public const double MaxOrderGal = 100_000;

    public static FuelStartPlan Plan(double? appOnBoardGal, double orderGal, double simGal, double capacityGal)
    {
        // The app's own on-board record wins, and only without one is the sim's reading adopted;
        // either is capped at capacity. E.g. app 300, order 500, capacity 700: target 700, charge
        // 400.
        var baseline = Math.Min(appOnBoardGal ?? simGal, capacityGal);
        var target = Math.Min(capacityGal, baseline + Math.Max(0, orderGal));
        return new(baseline, target, Math.Max(0, target - baseline), appOnBoardGal is null);
    }

    public static bool Matches(double simGal, double targetGal, FuelOptions options) =>
        Math.Abs(simGal - targetGal) <= options.MatchToleranceGal(targetGal);

    /// <summary>Order to fill a specific gross by (ramp-fuel import). The whole of the mission's ramp fuel must be ON the aircraft when the
    /// session opens; the tank already holds a share, so the order tops it up only (and never tops up past capacity).</summary>
    public static double OrderForPlan(double rampFuelLb, double densityLbPerGal, double onBoardGal, double? capacityGal)
    {
        if (densityLbPerGal <= 0 || rampFuelLb <= 0) return 0;
        // The tiny epsilon keeps an exact fit from rounding up a gallon: 6700 lb at 6.7 lb/gal
        // with 400 aboard orders 600.
        var fillGal = Math.Ceiling(rampFuelLb / densityLbPerGal - onBoardGal - 1e-6);
        var headroomGal = capacityGal is { } capacity ? Math.Floor(capacity - onBoardGal) : MaxOrderGal;
        return Math.Max(0, Math.Min(fillGal, Math.Min(headroomGal, MaxOrderGal)));
    }
}
