/*
 * Builds the standard assumptions for judging an aircraft purchase from fleet, reputation,
 * facility and charter options. AsBuilt evaluates reputation-dependent terms at the fixed score
 * WellRunReputation, spreads the payout bonus over CrewNightsAwayPerYear, and looks up the
 * empty-leg discount for EmptyLegSellingHours. SellsEmptyLegs is then read back from the resulting
 * yield.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Economy;

/// <summary>
/// The assumptions an aircraft's running economics are judged against: the
/// financing terms, the crew's payout bonus spread as an hourly charge, the
/// hangar, the yearly loss of value and how much empty-leg flying is sold.
/// </summary>
public sealed record GateAssumptions(
    decimal LoanRatePercent,
    decimal LoanDownPaymentPercent,
    int LoanTermYears,
    // The crew's payout bonus, spread over the nights they are away.
    double ReputationPayoutBonusPercent,
    bool RentsHangar,
    double HangarTierFactor,
    double YearlyValueLossPercent,
    // Zero when no empty legs are sold.
    double EmptyLegYieldPercent = 0,
    double EmptyHoursOfferedPercent = 0,
    CabinOptions? Cabin = null)
{
    // Nights a crewmember is out with a charter a year, to spread a per-night
    // payout bonus as an hourly charge.
    public const double CrewNightsAwayPerYear = 100;

    /// <summary>
    /// The reputation score at which AsBuilt evaluates the loan-rate adjustment and the payout
    /// bonus.
    /// </summary>
    public const double WellRunReputation = 75;

    /// <summary>The hours the best empty-leg discount is looked up for.</summary>
    public const double EmptyLegSellingHours = 36;

    /// <summary>The share of empty hours offered for sale.</summary>
    public const double EmptyReturnsPercent = 50;

    /// <summary>The standard assumptions for a well-run operator.</summary>
    public static GateAssumptions AsBuilt(
        FleetOptions fleet,
        ReputationOptions reputation,
        FacilityOptions facilities,
        CharterOptions charters,
        bool sellsEmptyLegs = true,
        CabinOptions? cabin = null)
    {
        // The fleet's base loan rate plus the reputation adjustment at that score.
        var rate = fleet.LoanBaseInterestPercent
            + ReputationRules.AircraftLoanRateAdjust(WellRunReputation, reputation);
        var payBonus = ReputationRules.PayoutBonus(10000m, WellRunReputation, reputation);
        var nightsAway = CrewNightsAwayPerYear;
        // Only the second item of the lookup's result is used, as the yield.
        var bestDiscount = EmptyLegs.BestDiscount(EmptyLegSellingHours, charters.EmptyLegs).Item2;
        // The hangar is always taken as rented, at the MajorMetro tier factor, or 1.0 when that
        // tier is missing; with sellsEmptyLegs false both empty-leg shares are zero.
        return new(
            LoanRatePercent: rate,
            LoanDownPaymentPercent: fleet.LoanDownPaymentPercent,
            LoanTermYears: fleet.LoanTermYears,
            // Spread as an hourly charge on the nights a crewmember is out with it.
            ReputationPayoutBonusPercent: (double)payBonus / nightsAway,
            RentsHangar: true,
            HangarTierFactor: facilities.HangarTierFactor.GetValueOrDefault("MajorMetro", 1.0),
            YearlyValueLossPercent: fleet.YearlyValueLossPercent,
            EmptyLegYieldPercent: sellsEmptyLegs ? bestDiscount : 0,
            EmptyHoursOfferedPercent: sellsEmptyLegs ? EmptyReturnsPercent : 0,
            Cabin: cabin);
    }

    /// <summary>
    /// True only for a positive yield, so a zero best discount reads as not selling even when empty
    /// hours are offered.
    /// </summary>
    public bool SellsEmptyLegs => EmptyLegYieldPercent > 0;
}
