/*
 * Turns the small operators' type costs into daily and monthly figures, fades past amounts over
 * the rolling window, and scores the books. Typical hours and utilization give a health state,
 * which the grow, shrink, settle and fold decisions read. The window filling 1 - e^(-days/window)
 * used here matches the one in Acquisitions.YearlyRevenue. All methods are pure functions of their
 * arguments and OperatorOptions, except SeedAirframe, which draws from Seeded keyed by
 * registration.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Operators;

/// <summary>
/// The small airlines' books. The primitives first (cost per day, typical
/// hours per window); states and the set-level decisions follow them.
/// </summary>
public static class OperatorBooks
{
    private const double DaysPerYear = 365.0;

    // month, for the 30-day economy
    private const double DaysPerMonth = 365.0 / 12.0;

    /// <summary>
    /// The year's overhead spread evenly over the days: fixed cost plus crew
    /// salaries and training. Idle lines and parked aircraft still pay it.
    /// </summary>
    public static decimal FixedCostPerDay(TypeCostOptions? costs) =>
        costs is null
            ? 0
            : Math.Round(
                (costs.FixedCostPerYear + costs.CrewSalaryPerYear + costs.CrewTrainingPerYear)
                / (decimal)DaysPerYear,
                2);

    /// <summary>The variable side of one block hour: non-fuel cost plus the type's fuel burn at that day's price.</summary>
    public static decimal VariableCostPerBlockHour(TypeCostOptions? costs, decimal fuelPricePerGallon) =>
        costs is null
            ? 0
            : costs.NonFuelVariableCostPerBlockHour + (decimal)costs.FuelBurnGalPerBlockHour * fuelPricePerGallon;

    /// <summary>What the overhead comes to in a month (365/12 days).</summary>
    public static decimal MonthlyFixedCosts(decimal fixedPerDay) =>
        Math.Round(fixedPerDay * (decimal)(365.0 / 12.0), 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The seeded operator's pocket money: <c>StartingCashMonths</c> months of overheads.
    /// </summary>
    public static decimal StartingCash(decimal fixedPerDay, OperatorOptions o) =>
        Math.Round(MonthlyFixedCosts(fixedPerDay) * (decimal)o.StartingCashMonths, 0, MidpointRounding.AwayFromZero);

    /// <summary>What an amount written down that many days ago is worth now, fading over the window (OperatorOptions.WindowDays).</summary>
    public static double Fade(double value, double days, OperatorOptions o) =>
        days <= 0 || o.WindowDays <= 0 ? value : value * Math.Exp(-days / o.WindowDays);

    /// <summary>
    /// Same fading as the double overload, rounded to cents: 100.00 over 30 days with a 30-day
    /// window becomes 36.79.
    /// </summary>
    public static decimal Fade(decimal value, double days, OperatorOptions o) =>
        days <= 0 || o.WindowDays <= 0 ? value : Math.Round(value * (decimal)Math.Exp(-days / o.WindowDays), 2);

    /// <summary>
    /// Block hours a good window would fly on this lineup: the blocks the fleet's
    /// cost model puts in a year, through the window. With the books' age the
    /// window it compares against is the covered part only, so an operator
    /// isn't scored on a full window it hasn't filled.
    /// </summary>
    public static double TypicalHours(IEnumerable<AircraftClass> fleet, FleetOptions fleetOptions, OperatorOptions o, double bookDays = double.PositiveInfinity) =>
        o.WindowDays <= 0
            ? 0
            : fleet.Sum(c => fleetOptions.HoursPerYear(c) / DaysPerYear)
              * o.WindowDays * (1.0 - Math.Exp(-Math.Max(0.0, bookDays) / o.WindowDays));

    /// <summary>
    /// The operator utilization figure, 1 decimal, null when there's no
    /// typical yet (a fresh fleet).
    /// </summary>
    public static double? UtilizationPercent(double windowBlockHours, double typicalHours) =>
        typicalHours <= 0 ? null : Math.Round(100.0 * windowBlockHours / typicalHours, 1);

    /// <summary>
    /// The operator's state. Running out of cash overrides; a company that fills
    /// its fleet and has the cash grows, and one with low utilization struggles.
    /// No history yet reads steady.
    /// </summary>
    public static OperatorHealth Health(decimal cash, decimal monthlyFixedCosts, double? utilizationPercent, OperatorOptions o) =>
        cash < 0
            ? OperatorHealth.InTheRed
            : utilizationPercent >= o.GrowUtilizationPercent && cash >= monthlyFixedCosts * (decimal)o.GrowCashMonths
                ? OperatorHealth.Growing
                : utilizationPercent < o.StruggleUtilizationPercent
                    ? OperatorHealth.Struggling
                    : OperatorHealth.Steady;

    /// <summary>
    /// The fleet for a struggling company: cut to fit what it's actually flying,
    /// never under the floor.
    /// </summary>
    public static int SettleKeep(int fleet, double? utilizationPercent, int floor, OperatorOptions o) =>
        utilizationPercent is not { } u || o.SettleTargetUtilizationPercent <= 0
            ? fleet
            : Math.Clamp((int)Math.Ceiling(fleet * u / o.SettleTargetUtilizationPercent), Math.Min(floor, fleet), fleet);

    /// <summary>
    /// A null health never equals Growing, so an operator with no state never wants to grow.
    /// </summary>
    public static bool WantsToGrow(OperatorHealth? health, int fleet, double index, OperatorOptions o) =>
        health == OperatorHealth.Growing
        && index >= o.GrowIndexAtLeast
        && fleet < o.MaxFleetPerOperator;

    /// <summary>
    /// A single airframe never shrinks. A weak index halves the wait, with a minimum of one, so 14
    /// struggling days drop to 7.
    /// </summary>
    public static bool WantsToShrink(int strugglingDays, int fleet, double index, OperatorOptions o) =>
        fleet > 1
        && strugglingDays
            >= (index < o.CutBackIndexBelow
                ? Math.Max(1, o.ShrinkAfterStrugglingDays / 2)
                : o.ShrinkAfterStrugglingDays);

    /// <summary>
    /// The most set-level changes one day may make: a share of the fleet,
    /// truncated, and at least one.
    /// </summary>
    public static int WorldChangesPerDay(int fleet, OperatorOptions o) =>
        Math.Max(1, (int)(fleet * o.MaxChangesPercentOfFleetPerDay / 100));

    /// <summary>
    /// The fold happens on the day the count reaches FoldAfterDaysInRed, not after it.
    /// </summary>
    public static bool ShouldFold(int daysInRed, OperatorOptions o) => daysInRed >= o.FoldAfterDaysInRed;

    /// <summary>The take factor while the regulars are looking elsewhere, otherwise 1.</summary>
    public static double TakeFactor(System.DateTime? lookingUntilUtc, System.DateTime nowUtc, OperatorOptions o) =>
        lookingUntilUtc is { } until && until > nowUtc ? o.LookingTakeFactor : 1;

    /// <summary>The loyalty side, with its own factor on gains while the regulars are looking elsewhere.</summary>
    public static double LoyaltyFactor(double delta, System.DateTime? lookingUntilUtc, System.DateTime nowUtc, OperatorOptions o) =>
        delta > 0 && lookingUntilUtc is { } until && until > nowUtc ? delta * o.LookingLoyaltyFactor : delta;

    /// <summary>
    /// A monthly charge spread over the days of a year, to the cent.
    /// </summary>
    public static decimal ChargePerDay(decimal monthlyCharge) =>
        Math.Round(monthlyCharge * 12 / (decimal)DaysPerYear, 2);

    /// <summary>
    /// One airframe's start for a seeded company: its manufacture year from a
    /// per-registration seeded draw, and the logbook hours the years since would
    /// leave it, through its own usage draw. A new build starts at zero.
    /// </summary>
    public static (int ManufactureYear, double Counter) SeedAirframe(
        string registration,
        AircraftClass @class,
        (int Min, int Max) years,
        int year,
        FleetOptions fleetOptions)
    {
        // Math.Max stops a reversed year range from inverting, and the draw is keyed on the
        // registration.
        var manufactureYear = Seeded.Int("operator-airframe:" + registration, years.Min, Math.Max(years.Min, years.Max));
        // A new build starts at zero.
        var counter = Math.Max(0, year - manufactureYear)
                      * fleetOptions.HoursPerYear(@class)
                      * (0.5 + (double)Seeded.Unit("operator-hours:" + registration));
        // Ten years at 730 hours a year with a usage draw of 0.5 logs 7,300.0 hours.
        return (manufactureYear, Math.Round(counter, 1));
    }
}

/// <summary>An operator's airframe with its type and where it is.</summary>
public sealed record FleetAircraftAt(
    Operator Operator,
    OperatorAircraft Aircraft,
    AircraftType Type,
    double Latitude,
    double Longitude);
