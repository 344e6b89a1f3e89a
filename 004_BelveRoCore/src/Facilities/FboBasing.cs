/*
 * Prices the yearly cost and the service worth of keeping a fleet at each candidate FBO, then
 * picks the best base and judges whether a fleet should move. The contract fuel price feeds both
 * the yearly bill and the daily debit. The yearly bill is set against the fleet's style-weighted
 * service worth to give a value, and `Best` ranks candidates by that value. `Moves` and
 * `ScoresFell` compare the current base against that best value or against its own past scores.
 * `ArrivalFboId` and `FirstReviewDays` give flight routing and review scheduling. Nothing is
 * stored between calls, so callers may use the methods in any order.
 */
namespace BelveRo.Core.Facilities;

using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

/// <summary>One FBO that can base a fleet: its tier, posted Jet-A and service scores.</summary>
public sealed record BasingFbo(
    string FboId,
    string Name,
    FboTier Tier,
    decimal JetA,
    FboScores Scores,
    Guid? OwnerCompanyId = null);

/// <summary>A fleet's standing need: its pinned aircraft's yearly hangar allocations (one per
/// owned pin), the daily fuel it burns, and the business style it flies in.</summary>
public sealed record BasingNeed(
    IReadOnlyList<decimal> HangarCostsPerYear,
    double GallonsPerDay,
    OperatorStyle Style = OperatorStyle.Standard)
{
    /// <summary>
    /// The fleet size is the number of hangar allocations, so each entry counts as one aircraft.
    /// `YearlyValue` multiplies the per-aircraft score worth by this count. An empty list gives
    /// zero aircraft, so the value is just minus the fuel bill.
    /// </summary>
    public int Aircraft => HangarCostsPerYear.Count;
}

/// <summary>
/// Basing a fleet: where an operator's aircraft live (the FBO it "calls home"), priced and
/// worth-valued off the options. Every class method is a pure function of its inputs -- no
/// clock, no store.
/// </summary>
public static class FboBasing
{
    /// <summary>The price an operator pays for fuel at a contracted field: the cost basis plus
    /// the contract margin share (<see cref="BasingOptions.ContractMarginPercent"/>) of the posted
    /// price's markup over it, never below the basis.</summary>
    public static decimal ContractPrice(decimal posted, decimal costBasis, BasingOptions o)
        => decimal.Round(costBasis
                         + decimal.Max(decimal.Zero, posted - costBasis)
                           * (decimal)Math.Clamp(o.ContractMarginPercent, 0, 100) / 100m,
                         2,
                         MidpointRounding.AwayFromZero);

    /// <summary>The daily average the operator's aircraft burn over the window, times the
    /// percentage of fuel taken at home.</summary>
    /// <returns>Gallons per day.</returns>
    public static double GallonsPerDay(double windowBlockHours,
                                       double windowDays,
                                       double burnGalPerBlockHour,
                                       BasingOptions o)
        => windowDays <= 0
            ? 0
            : double.Round(Math.Max(0, windowBlockHours) / windowDays
                               * Math.Max(0, burnGalPerBlockHour)
                               * Math.Clamp(o.HomeFuelPercent, 0, 100) / 100.0,
                           1);

    /// <summary>The facility hangar rent, scaled by the FBO tier's factor.</summary>
    public static decimal HangarRent(decimal hangarCostPerYear,
                                     AirportTier airport,
                                     FboTier fbo,
                                     FacilityOptions f,
                                     BasingOptions o)
        => decimal.Round(FboEconomics.HangarRent(hangarCostPerYear, airport, f)
                         * (decimal)o.HangarTierFactor.GetValueOrDefault(fbo.ToString(), 1.0),
                         0,
                         MidpointRounding.AwayFromZero);

    /// <summary>The service mix worth calling an FBO's aircraft home: every score's delta from
    /// the neither-flag 3 -- so weak service subtracts -- weighted per the style the operator
    /// flies, in dollars per aircraft per year.</summary>
    public static decimal ScoreWorth(FboScores? s, OperatorStyle style, BasingOptions o)
    {
        // With no scores the worth is zero, so `YearlyValue` for that FBO is purely the negative
        // of its cost. It ranks against scored FBOs whose worth may be positive or negative.
        if (s is null)
        {
            // Returning before any option lookup means a fleet at an unscored FBO is valued on
            // cost alone, whatever its style.
            return 0m;
        }

        // Each score counts as its distance from 3, times the dollar weight stored under that
        // score's property name. A weight missing from the dictionary defaults to zero, so that
        // score adds nothing. For example, LineService 4.5 at a weight of 200 gives 1.5 × 200 =
        // 300, and 2.0 at the same weight gives -200.
        decimal point(string name, double score)
            => (decimal)(score - 3) * o.ScoreWorthPerAircraftYear.GetValueOrDefault(name);

        // The five points are summed before the style factor is applied, and a style absent from
        // `StyleWorthFactor` uses 1.0. The result is rounded to whole dollars, away from zero. For
        // example, points summing to 200 under a factor of 1.25 give 250. The dictionary keys must
        // match the `FboScores` property names produced by `nameof`, or those scores fall to zero
        // weight.
        return decimal.Round((point(nameof(FboScores.LineService), s.LineService)
                              + point(nameof(FboScores.PassengerAmenities), s.PassengerAmenities)
                              + point(nameof(FboScores.PilotAmenities), s.PilotAmenities)
                              + point(nameof(FboScores.Facilities), s.Facilities)
                              + point(nameof(FboScores.Csrs), s.Csrs))
                             * (decimal)o.StyleWorthFactor.GetValueOrDefault(style.ToString(), 1.0),
                             0,
                             MidpointRounding.AwayFromZero);
    }

    /// <summary>A fleet's yearly bill at a base: the fuel its flights draw off the contracted
    /// ramp, plus every owned pin's hangar allocation, empty pins included.</summary>
    public static decimal YearlyCost(BasingNeed need,
                                     BasingFbo fbo,
                                     decimal costBasis,
                                     AirportTier airport,
                                     FacilityOptions f,
                                     BasingOptions o)
        => decimal.Round((decimal)need.GallonsPerDay * 365m * ContractPrice(fbo.JetA, costBasis, o)
                         + need.HangarCostsPerYear.Sum(h => HangarRent(h, airport, fbo.Tier, f, o)) * 12m,
                         0,
                         MidpointRounding.AwayFromZero);

    /// <summary>The value of basing there: the style-weighted service worth of its score mix,
    /// times the fleet, less what it costs.</summary>
    public static decimal YearlyValue(BasingNeed need,
                                      BasingFbo fbo,
                                      decimal costBasis,
                                      AirportTier airport,
                                      FacilityOptions f,
                                      BasingOptions o)
        => ScoreWorth(fbo.Scores, need.Style, o) * need.Aircraft - YearlyCost(need, fbo, costBasis, airport, f, o);

    /// <summary>The most valuable base for the need (null when none put forward); a tie on value
    /// prefers the cheaper ramp, then the id.</summary>
    public static BasingFbo? Best(IEnumerable<BasingFbo> fbos,
                                  BasingNeed need,
                                  decimal costBasis,
                                  AirportTier airport,
                                  FacilityOptions f,
                                  BasingOptions o)
        => fbos.OrderByDescending(x => YearlyValue(need, x, costBasis, airport, f, o))
               .ThenBy(x => x.JetA)
               .ThenBy(x => x.FboId, StringComparer.Ordinal)
               .FirstOrDefault();

    /// <summary>Whether the best base worth this much more per year than where the fleet sits
    /// clears the keep-moving bar (<see cref="BasingOptions.MoveGainPercent"/> of its spend
    /// there).</summary>
    public static bool Moves(decimal valueAtBase, decimal bestValue, decimal yearlyCostAtBase, BasingOptions o)
        => bestValue - valueAtBase > decimal.Max(decimal.Zero, yearlyCostAtBase)
                                     * (decimal)Math.Max(0, o.MoveGainPercent) / 100m;

    /// <summary>Whether a based fleet's services have slid down for the keeping: now below
    /// what it was based at by at least <see cref="BasingOptions.LeaveScoreDrop"/>.</summary>
    public static bool ScoresFell(double? basedAt, double? now, BasingOptions o)
        => basedAt is not null && now is not null && basedAt.Value - now.Value >= o.LeaveScoreDrop - 1e-9;

    /// <summary>A day's basing debit for a fleet: the contract fuel price's surcharge over the
    /// cost basis on the day's gallons, plus the day's share of the yearly hangar rent.</summary>
    public static decimal DailyPayment(BasingNeed need,
                                       BasingFbo fbo,
                                       decimal costBasis,
                                       AirportTier airport,
                                       FacilityOptions f,
                                       BasingOptions o)
        => decimal.Round((decimal)need.GallonsPerDay * (ContractPrice(fbo.JetA, costBasis, o) - costBasis)
                         + need.HangarCostsPerYear.Sum(h => HangarRent(h, airport, fbo.Tier, f, o)) * 12m / 365m,
                         2,
                         MidpointRounding.AwayFromZero);

    /// <summary>The arrival override a flight needs: the operator's base FBO id when it lands
    /// at the home field, else no override.</summary>
    public static string? ArrivalFboId(string? baseFboId, string? homeIcao, string? landingIcao)
        => baseFboId is { Length: > 0 }
           && string.Equals(homeIcao, landingIcao, StringComparison.OrdinalIgnoreCase)
               ? baseFboId
               : null;

    /// <summary>The first review the world grants a founding fleet, in days out: the start
    /// plus a spread of up to a day short of the cadence, seeded per operator so a starting
    /// herd does not all review on the same day. The result is in 1..<see
    /// cref="BasingOptions.ReviewDays"/> for any positive cadence.</summary>
    public static int FirstReviewDays(Guid operatorId, BasingOptions o)
        => 1 + (int)(Seeded.Unit("base-review:" + operatorId) * Math.Max(0, o.ReviewDays - 1));
}
