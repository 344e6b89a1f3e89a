/*
 * Defines the plain settings classes that hang off the economy options: fuel, peak windows,
 * upgrade bonus, per-type costs, penalties, validation, flight checks, block time, long range,
 * pricing and balancing. Almost everything is a settable property. Collections start empty and
 * Source starts as an empty string, so IsFixed stays false until Source is set to Fixed in any
 * letter case. MatchToleranceGal takes the larger of the floor and the percent share: with a 5 gal
 * floor and 2%, an expected 100 gal allows 5 gal and an expected 1,000 gal allows 20 gal.
 * ValidationOptions.Copy is a memberwise copy, and every member shown there is a number, so the
 * copy shares nothing with the live config.
 */
namespace BelveRo.Core.Economy;

/// <summary>US-gallon fuel pricing: the settled price, the densities that turn burn into gallons, and where prices come from
/// and how they move.</summary>
public sealed class FuelOptions
{
    /// <summary>
    /// Balancing prices fuel as hours times gallons per hour times this price: 1,000 h at 100 gal/h
    /// and $6 costs $600,000 a year.
    /// </summary>
    public decimal PricePerUsGallon { get; set; }
    /// <summary>Weight of a US gallon of jet fuel, for pricing burn by volume.</summary>
    public decimal DensityLbPerUsGallon { get; set; }
    /// <summary>Weight of a US gallon of 100LL.</summary>
    public decimal AvgasDensityLbPerUsGallon { get; set; }

    /// <summary>Completed local days the refreshed fuel cost looks back over.</summary>
    public int CostBasisDays { get; set; }
    /// <summary>$/US gal assumed when a block has no price and nothing else is known.</summary>
    public decimal FallbackSpotPerUsGallon { get; set; }
    /// <summary>Oldest EIA spot price accepted for pricing, in days.</summary>
    public int MaxDataAgeDays { get; set; }

    /// <summary>Isolated-field premium.</summary>
    public decimal SingleFboPremium { get; set; }
    /// <summary>Urban/resort anchor premium.</summary>
    public decimal ResortPremium { get; set; }
    /// <summary>Forward price-path epoch - the day the price path is anchored.</summary>
    public DateOnly RepriceEpoch { get; set; }

    /// <summary>Fraction of any step down in prices that is passed through.</summary>
    public decimal DecreasePassThrough { get; set; }
    /// <summary>Noise on every price step.</summary>
    public decimal RepriceNoise { get; set; }

    /// <summary>Minimum own-fuel margin above the regional posted price.</summary>
    public decimal OwnFboMinMarginPerUsGallon { get; set; }

    /// <summary>Percent share of the expected burn the recorded gallons may sit beyond either way.</summary>
    public double MatchTolerancePercent { get; set; }
    /// <summary>Absolute floor in US gallons the match tolerance is never tighter than.</summary>
    public double MatchToleranceMinGal { get; set; }

    /// <summary>True when prices come from the fixed anchors alone rather than the spot markets.</summary>
    public bool IsFixed => string.Equals(Source, "Fixed", StringComparison.OrdinalIgnoreCase);

    /// <summary>The match tolerance at a given expected burn.</summary>
    public double MatchToleranceGal(double expectedGal) =>
        Math.Max(MatchToleranceMinGal, expectedGal * MatchTolerancePercent / 100.0);

    /// <summary>
    /// Starts empty, so no type is listed unless configuration adds one.
    /// </summary>
    public List<string> JetAPistonIcaos { get; set; } = [];

    /// <summary>Where prices come from: EIA (the real spot markets) or Fixed (the anchors alone).</summary>
    public string Source { get; set; } = "";
    /// <summary>The EIA spot price file (.xls).</summary>
    public string EiaXlsUrl { get; set; } = "";

    /// <summary>Airport tier -> base-price markup.</summary>
    public Dictionary<string, decimal> AirportTierMarkup { get; set; } = new();
    /// <summary>Added once per continent.</summary>
    public Dictionary<string, decimal> ContinentAdder { get; set; } = new();

    /// <summary>
    /// These keyed arrays and the range array below start empty, and no length is enforced on them
    /// here.
    /// </summary>
    public Dictionary<string, decimal[]> FboTierOffsetRange { get; set; } = new();
    public int[] RepriceDaysRange { get; set; } = [];

    /// <summary>
    /// Like the ones above, these start empty and have no length enforced.
    /// </summary>
    public Dictionary<string, decimal[]> AvgasPremium { get; set; } = new();
    public decimal[] SelfServeFactorRange { get; set; } = [];
}

/// <summary>A peak window: the period name and its start and end dates.</summary>
public sealed class PeakPeriod
{
    /// <summary>
    /// Name plays no part in Contains or AppliesIn; only the dates and Country decide a match.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Contains includes both ends, so a one-day window has Start equal to End, and a window whose
    /// Start is after its End contains no day.
    /// </summary>
    public DateOnly Start { get; set; }
    public DateOnly End { get; set; }

    /// <summary>The country this window applies in; empty applies anywhere.</summary>
    public string? Country { get; set; }

    /// <summary>The day falls inside this window's dates, both ends included.</summary>
    public bool Contains(DateOnly day) => day >= Start && day <= End;

    /// <summary>True when this window's Country is empty - applies anywhere - or equals the
    /// requested country ordinal-ignore-case.</summary>
    public bool AppliesIn(string? country) =>
        string.IsNullOrEmpty(Country) || string.Equals(Country, country, StringComparison.OrdinalIgnoreCase);
}

public sealed class UpgradeBonusOptions
{
    public double ClientPercent { get; set; }
    public decimal PercentPerClass { get; set; }
    public decimal MaxPercent { get; set; }
}

/// <summary>Per-type costing inputs.</summary>
public sealed class TypeCostOptions
{
    /// <summary>
    /// CostsFor falls back to matching this value, ignoring case, when a key is not itself a
    /// TypeCosts key.
    /// </summary>
    public string Icao { get; set; } = "";
    public decimal NonFuelVariableCostPerBlockHour { get; set; }
    public double FuelBurnGalPerBlockHour { get; set; }
    /// <summary>
    /// The crew, captain and first-officer salaries are separate fields. FixedCostPerYear sums only
    /// the FixedCostsPerYear items, so these salaries are not part of that total.
    /// </summary>
    public decimal CrewSalaryPerYear { get; set; }
    public decimal CrewTrainingPerYear { get; set; }
    public decimal CaptainSalaryPerYear { get; set; }
    public decimal FirstOfficerSalaryPerYear { get; set; }
    public decimal MarketValueUsd { get; set; }
    public double MarketValueAgeYears { get; set; }

    /// <summary>Fixed cost items per year, by name.</summary>
    public Dictionary<string, decimal> FixedCostsPerYear { get; set; } = new();

    /// <summary>The sum of every fixed cost item.</summary>
    public decimal FixedCostPerYear => FixedCostsPerYear.Values.Sum();

    /// <summary>How the figures were arrived at, and where they come from.</summary>
    public string Method { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>Cancellation, alternate, diversion and late fees.</summary>
public sealed class PenaltyOptions
{
    /// <summary>
    /// Starts empty. Each tier pairs a minimum notice in hours with a fee percent.
    /// </summary>
    public List<CancellationFeeTier> CancellationFees { get; set; } = [];
    public decimal AlternatePercent { get; set; }
    public decimal DiversionPercent { get; set; }
    /// <summary>The fee when the client cancels after an intermediate landing.</summary>
    public decimal CancelAfterIntermediateLandingPercent { get; set; }
    public double FreeCancelMinutes { get; set; }
    public decimal RecoveryCostPercent { get; set; }
    public double NoShowGraceHours { get; set; }
    public double DeadlineCutoffHours { get; set; }
    public decimal LateBeyondCutoffPercent { get; set; }
}

public sealed class CancellationFeeTier
{
    /// <summary>The client's lead time, in hours, from which this fee applies.</summary>
    public double MinHoursNotice { get; set; }
    public decimal FeePercent { get; set; }
}

/// <summary>Knobs for the charter integrity checks.</summary>
public sealed class ValidationOptions
{
    /// <summary>The same config with its own object identity, so a dry run can change it without the change reaching
    /// the live one.</summary>
    public ValidationOptions Copy() => (ValidationOptions)MemberwiseClone();

    /// <summary>Shorter than this and a stop is not counted as an interruption.</summary>
    public double InterruptionGapSeconds { get; set; }

    /// <summary>A resumed position must be within this of the last recorded one.</summary>
    public double ResumeMaxDistanceNm { get; set; }

    public double ResumeMaxAltitudeDiffFt { get; set; }

    public double AutoResumeSpeedFactor { get; set; }

    public double AutoResumeMaxGapSeconds { get; set; }

    public int MaxUnbilledInterruptions { get; set; }

    public double AirportRadiusNm { get; set; }

    public double MaxImpliedGroundSpeedKt { get; set; }

    /// <summary>Two points this close together made no move.</summary>
    public double MinJumpDistanceNm { get; set; }

    public double SimClockWindowSeconds { get; set; }

    public double SimClockTolerancePercent { get; set; }
}

/// <summary>Knobs for the flight checks.</summary>
public sealed class FlightCheckOptions
{
    public double TraceIntervalSeconds { get; set; }

    public double TraceTouchdownWindowSeconds { get; set; }

    public double ClockAllowanceSeconds { get; set; }

    public double MaxTailwindKt { get; set; }

    public double MinAirTimeOfOfpPercent { get; set; }

    public double MinAirTimeCheckedFromPlannedMinutes { get; set; }

    public double MinFuelBurnPercent { get; set; }

    /// <summary>Fuel rises are tolerated up to the larger of this absolute figure and the tolerance percent below.</summary>
    public double FuelRiseToleranceLb { get; set; }

    public double FuelRiseTolerancePercent { get; set; }

    public double RestoreSettleSeconds { get; set; }

    public double TraceTimeToleranceSeconds { get; set; }

    public double TraceFuelToleranceLb { get; set; }

    public double TracePositionToleranceNm { get; set; }

    public double LivePositionToleranceNm { get; set; }

    /// <summary>
    /// Unlike the other checks in this class, this property and the ones below start with non-zero
    /// values, which stay in force unless configuration overrides them.
    /// </summary>
    public double TraceRoughMargin { get; set; } = 1;

    public double ClockSteadyLagSeconds { get; set; } = 60;

    public double ClockSteadyMinutes { get; set; } = 10;

    public double ClockSteadySpanPercent { get; set; } = 50;

    public double GapsVouchedDensityPercent { get; set; } = 50;

    public double RecoveredEndSeconds { get; set; } = 120;

    public double RecoveredEndToleranceNm { get; set; } = 0.5;
}

/// <summary>Block-time model: the distance factor and the taxi/climb allowance.</summary>
public sealed class BlockTimeOptions
{
    public double DistanceFactor { get; set; }
    public double TaxiClimbAllowanceHours { get; set; }
}

/// <summary>Long-range upcharge schedule: a premium per hour past a block threshold and a premium per 1000 nm past a
/// distance threshold, each with its cap.</summary>
public sealed class LongRangeOptions
{
    public double FromHours { get; set; }
    public decimal PercentPerHour { get; set; }
    public decimal MaxHoursPercent { get; set; }
    public double FromNm { get; set; }
    public decimal PercentPer1000Nm { get; set; }
    public decimal MaxPercent { get; set; }
}

/// <summary>Charter pricing knobs.</summary>
public sealed class PricingOptions
{
    public double AircraftFactorElasticity { get; set; }

    /// <summary>The shortest block hours a leg may be billed at.</summary>
    public double MinBilledHoursPerLeg { get; set; }

    public double PassengerPremiumAtTwiceCabinPercent { get; set; }
    public double PassengerPremiumMaxPercent { get; set; }
}

/// <summary>The block structure the yearly balance and the trip checks are run at.</summary>
public sealed class BalancingOptions
{
    /// <summary>
    /// Year runs at this many hours for the well-run result, and Trip spreads the yearly fixed cost
    /// and interest over it. A value of zero or less gives trips no fixed share.
    /// </summary>
    public double WellRunHoursPerYear { get; set; }
    public double LowHoursPerYear { get; set; }
    /// <summary>
    /// The share of yearly hours flown occupied; the rest are idle, and EmptyHoursSoldPercent of
    /// the idle hours are sold at the empty-leg rate. Example: 1,000 h at 60%, with 50% sold, bills
    /// 600 h at the full rate and 200 h at the empty-leg rate.
    /// </summary>
    public double OccupiedSharePercent { get; set; }
    public double EmptyHoursSoldPercent { get; set; }
    /// <summary>
    /// A value of zero or less makes Year count no legs, and so no fees per stop in either revenue
    /// or cost.
    /// </summary>
    public double AverageLegHours { get; set; }

    /// <summary>The price is financed with this share down and the rest over this many years at this rate; the per-year
    /// share of the interest is a line in the type's yearly cost.</summary>
    public decimal LoanDownPaymentPercent { get; set; }
    /// <summary>
    /// A term of zero or less makes the yearly interest zero. So does a rate of zero or less, or a
    /// down payment of 100% or more.
    /// </summary>
    public int LoanTermYears { get; set; }
    public decimal LoanInterestPercent { get; set; }
    /// <summary>The well-run margin band, low and high; any other length skips the margin rule.</summary>
    public decimal[] TargetMarginPercent { get; set; } = [];

    /// <summary>Leg lengths to run the round-trip check at; empty runs none.</summary>
    public double[] TripCheckLegHours { get; set; } = [];
}
