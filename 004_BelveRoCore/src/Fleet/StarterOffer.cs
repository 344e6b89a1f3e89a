/*
 * Holds one starter lease quote as an immutable record: the aircraft's identity, age and
 * condition, the lease and training financing with their weekly payments, the first officer's
 * weekly cost, and what an hour flown earns and costs. The weekly total adds up the recurring
 * outlays, and the break-even figure divides that total by the hourly margin, rounded to one
 * decimal place.
 */
#pragma warning disable CS1591
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Fleet;

/// <summary>
/// The fixed deal for day one, told the same way as any financing quote: what the machine is, what it
/// earns or costs per hour, and when your flying pays for the next one.
/// </summary>
public sealed record StarterOffer(
    string TypeName,
    AircraftClass Class,
    SimModel Sim,
    int? MaxPax,
    double? RangeNm,
    int YearBuilt,
    double AirframeHours,
    double ConditionPercent,
    decimal Price,            // the machine's value
    decimal RatePercent,      // the lease's yearly rate
    int TermYears,
    decimal Payment,          // the weekly lease payment on that schedule
    decimal FinalPayment,     // the closing payment that clears what the weekly runs leave
    IReadOnlyList<StarterRating> Ratings,
    decimal TrainingPrincipal,
    decimal TrainingRatePercent,
    int TrainingYears,
    decimal TrainingPayment,
    decimal RatePerHour,      // what an hour flown on this machine brings
    decimal CostPerHour,       // the machine's own upkeep, per hour
    string Icao = "",
    string? ModelName = null,   // a named make within the class, if any
    decimal FirstOfficerWeekly = 0m,           // what the first officer costs a week
    double StretchFromHoursPerWeek = 15)
{
    /// <summary>
    /// Optional trailing parameters such as Icao, ModelName and FirstOfficerWeekly fall back to
    /// their record defaults when a caller leaves them out.
    /// </summary>
    public string DisplayName => AircraftNames.Display(TypeName, Icao);

    public string SimModelText => SimModels.Named(Sim, ModelName);
    /// <summary>
    /// FinalPayment is left out, so break-even covers only the weekly outlays; for example, payment
    /// 1,000, training 200 and first officer 300 give 1,500, and a margin of 100 an hour gives 15.0
    /// hours.
    /// </summary>
    public decimal WeeklyTotal => Payment + TrainingPayment + FirstOfficerWeekly;

    /// <summary>Revenue less upkeep, per hour flown. A zero or negative margin means no number of
    /// flown hours lifts the weekly total off the line.</summary>
    public decimal MarginPerHour => RatePerHour - CostPerHour;

    /// <summary>Hours a week the margin covers the week's payments, or null
    /// when the margin is not positive and breaking even is impossible at any load.</summary>
    public double? BreakEvenHoursPerWeek => MarginPerHour <= 0 ? null : Math.Round((double)(WeeklyTotal / MarginPerHour), 1);
}
#pragma warning restore CS1591
