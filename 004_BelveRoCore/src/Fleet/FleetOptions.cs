/*
 * Holds the fleet tunables that the market pricing rules read for depreciation, value modifiers,
 * wear, ferry and lease charges. The two lookup methods try a per-type or per-class override first
 * and then fall back to one typical value, treating a missing key and a zero or negative entry
 * alike. The ferry hour arrays are read as two-end ranges.
 */
namespace BelveRo.Core.Fleet;

using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

/// <summary>
/// Tunables for owning and selling aircraft. Every number that shapes value, wear, or pricing lives here. Per-class knobs (HoursPerYear, the
/// past-middle loss) override the typical values.
/// </summary>
public sealed class FleetOptions
{
    public const string SectionName = "Fleet";

    /// <summary>The fallback for the past-middle loss, used only for a class with no <see cref="YearlyValueLossPastMiddleByClass"/> rate.</summary>
    public double YearlyValueLossPercent { get; set; }
    /// <summary>
    /// Keys must match what ClassProfiles.RateKey returns for a class.
    /// </summary>
    public Dictionary<string, double> YearlyValueLossPastMiddleByClass { get; set; } = new();

    /// <summary>Per-jet-card-type past-middle rate (a %/year), ahead of <see cref="YearlyValueLossPastMiddleByClass"/>. Here for consistency
    /// with the per-class map; out of the box every type inherits its class rate, so this is override-only.</summary>
    public Dictionary<string, double> YearlyValueLossPastMiddleByType { get; set; } = new();

    /// <summary>The type's past-middle %/year loss: its <see cref="YearlyValueLossPastMiddleByType"/> row, then its class's
    /// <see cref="YearlyValueLossPastMiddleByClass"/> rate, else the singular fallback.</summary>
    public double YearlyValueLossPastMiddle(AircraftType type) =>
        YearlyValueLossPastMiddleByType.TryGetValue(type.JetCardName, out var pct) && pct > 0 ? pct
        : YearlyValueLossPastMiddleByClass.TryGetValue(ClassProfiles.RateKey(type.Class), out var value) && value > 0 ? value
        : YearlyValueLossPercent;
    public double MedianAgeYears { get; set; }
    public double TypicalHoursPerYear { get; set; }
    public Dictionary<string, double> HoursPerYearByClass { get; set; } = new();

    /// <summary>
    /// A class with no row, or a row of zero or less, gets TypicalHoursPerYear; Value multiplies
    /// this by age to get the expected airframe hours.
    /// </summary>
    public double HoursPerYear(AircraftClass c) =>
        HoursPerYearByClass.TryGetValue(ClassProfiles.RateKey(c), out var v) && v > 0 ? v : TypicalHoursPerYear;

    /// <summary>
    /// Value takes this percent off for each 1000 hours above the typical total and adds it below,
    /// clamped to plus or minus MaxHoursAdjustmentPercent; each condition point under 100 takes
    /// ValuePercentPerConditionPoint percent off, and LeaseWearCharge reuses that rate.
    /// </summary>
    public double ValuePercentPer1000ExcessHours { get; set; }
    public double MaxHoursAdjustmentPercent { get; set; }
    public double ValuePercentPerConditionPoint { get; set; }

    /// <summary>
    /// FlightWear adds these per flight: hours times WearPerFlightHour plus one WearPerCycle,
    /// heavy-landing wear per 100 fpm beyond HeavyLandingFpm, and the three per-second overspeed
    /// rates.
    /// </summary>
    public double WearPerFlightHour { get; set; }
    public double WearPerCycle { get; set; }
    public double WearPerNightOutside { get; set; }
    public double HeavyLandingFpm { get; set; }
    public double WearPer100FpmOverHeavy { get; set; }
    public double CrashConditionLoss { get; set; }
    public double WearPerSecondOverspeed { get; set; }
    public double WearPerSecondFlapOverspeed { get; set; }
    public double WearPerSecondGearOverspeed { get; set; }

    public int[] ListingsPerType { get; set; } = [];
    public int[] ListingDays { get; set; } = [];
    public int[] ListingAgeYears { get; set; } = [];
    public double[] ListingCondition { get; set; } = [];
    public double[] AskingPercentOfValue { get; set; } = [];
    public Dictionary<string, double> ListingRegionWeights { get; set; } = new();
    public double ListingCoverageNm { get; set; }
    /// <summary>Airframe hours from which a listed aircraft is worn out and no operator buys it; no limit unless set.</summary>
    public double WornOutHours { get; set; } = double.MaxValue;
    public double SalePercentOfValue { get; set; }
    public bool ResaleGuardEnabled { get; set; }
    public int ResaleGuardDays { get; set; }
    public int NewDeliveryDays { get; set; }

    /// <summary>
    /// Ferry reads FerryHours as the elapsed-hour range from zero distance up to FerryRangeNm and
    /// FerryBeyondRangeHours as the range past it, so each needs at least two entries.
    /// FerryDistanceFactor stretches the distance flown, and FerryAllowanceHours is added to the
    /// airframe hours.
    /// </summary>
    public double FerryRangeNm { get; set; }
    public double[] FerryHours { get; set; } = [];
    public double[] FerryBeyondRangeHours { get; set; } = [];
    public decimal FerryCrewUsdPerDay { get; set; }
    public double FerryDistanceFactor { get; set; }
    public double FerryAllowanceHours { get; set; }

    public decimal LoanDownPaymentPercent { get; set; }
    public int LoanTermYears { get; set; }
    public decimal LoanBaseInterestPercent { get; set; }
    public decimal LeaseMonthlyPercentOfValue { get; set; }
    public int LeaseDepositMonths { get; set; }
    public int[] LeaseTermYears { get; set; } = [];
    public int LeaseCreditMonths { get; set; }
    /// <summary>
    /// Condition points per lease year that LeaseWearCharge forgives before it charges anything.
    /// </summary>
    public double LeaseFairWearPerYear { get; set; }
    public int LeaseEarlyReturnMonths { get; set; }
    public double RepossessionPercentOfValue { get; set; }
    /// <summary>The premium added on top of the loan rate on a lease to buy.</summary>
    public decimal LeaseToBuyRatePremiumPercent { get; set; }
    public decimal LeaseToBuyFinalPercent { get; set; }

    public decimal RentalHourlyPercentOfValue { get; set; }
    public decimal RentalHourlyMaintenanceMultiple { get; set; }
    public double RentalDailyMinimumHours { get; set; }
    public int RentalDepositDays { get; set; }
    public int RentalAircraftAgeYears { get; set; }
    public double RentalAircraftCondition { get; set; }
    public int RentalMaxDays { get; set; }
    public double RentalSearchNm { get; set; }
    /// <summary>
    /// These three keep non-zero defaults, while the other numeric tunables start at zero or empty.
    /// </summary>
    public double RentalAbandonedFlightHours { get; set; } = 24;
    public double RentalStillNm { get; set; } = 1;
    public double RentalOpenFlightMaxHours { get; set; } = 48;

    // Renting out the operator's own aircraft: the rates and tenures offered, whether players and AI renters take them, and the
    // AI demand window (local hours at the aircraft's home airport, hours per outing, price elasticity and the daily chance cap).
    public bool RentOutEnabled { get; set; }
    public double[] RentOutRatePercent { get; set; } = [];
    public string[] RentOutTenures { get; set; } = [];
    public bool RentOutPlayerRenters { get; set; }
    public int RentFromPlayersAfterTrips { get; set; }
    public bool RentOutNpcRenters { get; set; }
    public bool RentOutOwnerCanRecall { get; set; }
    public bool RentOutDamageCharged { get; set; }
    public bool RentOutRenterPaysUseWear { get; set; }
    public double RentOutNpcDemandPercent { get; set; }
    public int RentOutNpcFromLocalHour { get; set; }
    public int RentOutNpcToLocalHour { get; set; }
    public double[] RentOutNpcHoursPerDay { get; set; } = [];
    public double RentOutNpcHoursPerCycle { get; set; }
    public double RentOutNpcPriceElasticity { get; set; }
    public double RentOutNpcMaxChance { get; set; }

    public StarterLeaseOptions Starter { get; set; } = new();
}
