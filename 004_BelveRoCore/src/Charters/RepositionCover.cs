/*
 * Computes the fee for covering an empty repositioning leg. Percent maps loyalty onto a linear
 * band between two configured percents and returns zero below the opening loyalty. Amount
 * estimates the leg's block hours through CharterPricing, prices them at the hourly rate and
 * applies that percent, rounding to whole units.
 */
using BelveRo.Core.Economy;

namespace BelveRo.Core.Charters;

/// <summary>Knobs for the loyalty-tiered repositioning-cover finder's fee (closed fare).</summary>
public sealed class RepositionCoverOptions
{
    /// <summary>Loyalty at which cover opens; below it the fee is zero.</summary>
    public double MinLoyalty { get; set; }

    /// <summary>Fee percent of at-cost block at loyalty <see cref="MinLoyalty"/>.</summary>
    public decimal PercentAtMinLoyalty { get; set; }

    /// <summary>Fee percent at loyalty 100.</summary>
    public decimal PercentAtFullLoyalty { get; set; }
}

/// <summary>
/// The loyalty-tiered repositioning-cover finder's fee for a company-covered ferry leg:
/// zero below the minimum loyalty and for zero-length legs,
/// rising to <see cref="RepositionCoverOptions.PercentAtFullLoyalty"/> of one at-cost block.
/// Pure maths.
/// </summary>
public static class RepositionCover
{
    /// <summary>Fee percent for a loyalty: linear between the band's endpoints, 0 below the minimum.</summary>
    public static decimal Percent(double loyalty, RepositionCoverOptions o)
    {
        // A minimum of 100 or more returns zero before the division below, whose divisor would
        // then be zero or negative.
        if (loyalty < o.MinLoyalty || o.MinLoyalty >= 100) return 0m;
        // Position within the band: minimum 40 and loyalty 70 give 30/60 = 0.5, and loyalty above
        // 100 is clamped to 1.
        var t = (decimal)System.Math.Clamp((loyalty - o.MinLoyalty) / (100 - o.MinLoyalty), 0, 1);
        // With 10 percent at the minimum and 20 percent at full loyalty, t = 0.5 gives 15; the
        // result is rounded to a whole percent.
        return System.Math.Round(o.PercentAtMinLoyalty + t * (o.PercentAtFullLoyalty - o.PercentAtMinLoyalty),
                                 0, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cover fee: <paramref name="repositionNm"/> at the type's cruise with at-cost block time
    /// × <paramref name="hourlyRate"/>, times the loyalty tier percent. Zero if any input is
    /// non-positive.
    /// </summary>
    public static decimal Amount(double loyalty, double repositionNm, double cruiseKtas,
                                 decimal hourlyRate, Economy.BlockTimeOptions blockTime,
                                 RepositionCoverOptions o)
    {
        var pct = Percent(loyalty, o);
        if (pct <= 0 || repositionNm <= 0 || cruiseKtas <= 0 || hourlyRate <= 0) return 0m;
        var blockHours = CharterPricing.EstimateBlockHours(repositionNm, cruiseKtas, blockTime);
        // Example: 2.0 block hours at 1500 per hour and 15 percent gives 450.
        return System.Math.Round((decimal)blockHours * hourlyRate * pct / 100, 0,
                                 System.MidpointRounding.AwayFromZero);
    }
}
