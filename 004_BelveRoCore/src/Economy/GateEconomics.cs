/*
 * Models one aircraft type's yearly economics as immutable records. GateCosts holds the inputs,
 * and its per-flown-hour figure adds fuel and maintenance to first-officer, hangar and interest
 * costs spread over the year's hours; depreciation is left out, and zero hours leave only fuel and
 * maintenance. GateYear totals one year's costs and derives net results and margins from them.
 * GateTrip nets a single leg. GateReport bundles the well-run and low years with the leg figures
 * and rule results.
 */

namespace BelveRo.Core.Economy;

/// <summary>Operating cost inputs for one ship: the hourly rates and the yearly fixed amounts.</summary>
public sealed record GateCosts(
    int MinCrew, double FuelBurnGalPerHour, decimal MaintenancePerHour,
    decimal FirstOfficerPerYear, decimal HangarPerYear, decimal Value,
    decimal InterestPerYear, decimal DepreciationPerYear)
{
    /// <summary>What one hour costs, meter included — the gate's flat per-hour figure.</summary>
    public decimal PerFlownHour(double hoursPerYear, decimal fuelPrice) =>
        (decimal)FuelBurnGalPerHour * fuelPrice + MaintenancePerHour
        + (hoursPerYear > 0 ? (FirstOfficerPerYear + HangarPerYear + InterestPerYear) / (decimal)hoursPerYear : 0m);
}

/// <summary>One operated year, with the flown-hours figure in sight.</summary>
public sealed record GateYear(
    double Hours, decimal Revenue, decimal Fuel, decimal Maintenance, decimal Fees,
    decimal FirstOfficer, decimal Hangar, decimal Interest, decimal Depreciation,
    decimal Cleaning = 0m)
{
    /// <summary>Operating costs the ship pays whether or not anything is depreciated.</summary>
    public decimal CostsBeforeDepreciation => Fuel + Maintenance + Fees + FirstOfficer + Hangar + Interest + Cleaning;

    /// <summary>
    /// Depreciation is excluded, so revenue 500000 against costs of 400000 gives 100000.
    /// </summary>
    public decimal Net => Revenue - CostsBeforeDepreciation;
    /// <summary>
    /// Continuing that example, depreciation of 30000 leaves 70000.
    /// </summary>
    public decimal NetAfterDepreciation => Net - Depreciation;

    /// <summary>Headroom as a percentage of revenue; positive means it pays. Zero revenue reads as zero.</summary>
    public decimal MarginPercent => Revenue == 0 ? 0 : Math.Round(Net / Revenue * 100m, 1);
    /// <summary>
    /// Uses the same zero-revenue guard and rounding as the margin above, so 70000 of 500000 reads
    /// as 14.0.
    /// </summary>
    public decimal MarginAfterDepreciationPercent => Revenue == 0 ? 0 : Math.Round(NetAfterDepreciation / Revenue * 100m, 1);
}

/// <summary>One leg: its flown hours, revenue and costs.</summary>
public sealed record GateTrip(double LegHours, decimal Revenue, decimal Costs)
{
    /// <summary>
    /// A leg that costs more than it earns gives a negative result.
    /// </summary>
    public decimal Net => Revenue - Costs;
}

/// <summary>
/// What running one type pays for itself: a well-run year, a low year, the per-leg
/// figures and the results of the rules checked against them.
/// </summary>
public sealed record GateReport(
    TypeEconomics Type, int MinCrew, decimal FirstOfficerPerYear, decimal HangarPerYear, decimal Value,
    GateYear WellRun, GateYear Low, IReadOnlyList<GateTrip> Trips, IReadOnlyList<RuleResult> Rules)
{
}
