/*
 * Turns configured options into the numbers the operator and rival rules use: a price spread from
 * an operator's health, a weekly demand factor from fleet utilizations, a win-back take factor,
 * and per-style draws for rival bids, undercuts and lateness. Style settings are dictionaries
 * keyed by the enum's name, so a missing key falls back to a default. StyleOf is fixed per
 * operator id, while BidPrice, Undercut and RunsLate draw from the caller's Random and so depend
 * on the order the caller uses it.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Operators;

/// <summary>
/// The operator ties, pure of the clock and the database: the price spread
/// an operator's health gives, the weekly renter demand factor, and the
/// win-back take factor. The profile itself is read by the jobs; this core
/// only turns it into a number.
/// </summary>
public static class Ties
{
    /// <summary>
    /// The price spread in percent an operator gives on its health
    /// (positive a discount, negative a premium), read from the options by
    /// the health's name; 0 when the health is unknown or not configured.
    /// </summary>
    public static double HealthPricePercent(OperatorHealth? health, TieOptions o)
        => health is { } h
            ? o.HealthPricePercent.GetValueOrDefault(h.ToString())
            : 0;

    /// <summary>
    /// The weekly ×factor on each operator's renter demand: the median of the
    /// week's fleet utilizations in percent, clamped between the two
    /// RenterDemandFactor bounds; 1.0 when nothing flew this week or the
    /// bounds are not a pair.
    /// </summary>
    public static double RenterDemand(IEnumerable<double?> utilizationPercents, TieOptions o)
    {
        // OfType<double> drops the null entries, so operators with no utilization this week
        // neither count nor pull the median down.
        var sorted = utilizationPercents.OfType<double>().Order().ToList();
        // The list pattern matches only an array of exactly two bounds; any other length gives the
        // neutral 1.
        if (sorted.Count == 0 || o.RenterDemandFactor is not [var lo, var hi])
            return 1;
        // Count / 2 takes the upper middle on an even count: [40, 60, 80, 90] gives 80, so 0.8
        // before clamping. The bounds must be ordered low then high, or Math.Clamp throws.
        return Math.Clamp(sorted[sorted.Count / 2] / 100, lo, hi);
    }

    /// <summary>
    /// The take factor an operator's live win-back protection lends:
    /// WinBackTakeFactor while the protection runs, otherwise 1.
    /// </summary>
    public static double WinBackFactor(DateTime? winBackUntilUtc, DateTime nowUtc, TieOptions o)
        => winBackUntilUtc > nowUtc
            ? o.WinBackTakeFactor
            : 1;
}

/// <summary>The rival weighting's pure arithmetic — every draw keyed on the
/// operator's style and the options.</summary>
public static class Rivals
{
    /// <summary>
    /// This order fixes the weighted walk, and its last entry is the fallback.
    /// </summary>
    private static readonly OperatorStyle[] Order = { OperatorStyle.Budget, OperatorStyle.Standard, OperatorStyle.Premium };

    /// <summary>
    /// The operator's drawn style: a seeded weighted walk over the style
    /// shares in Budget, Standard, Premium order; Standard when no share is
    /// positive.
    /// </summary>
    public static OperatorStyle StyleOf(Guid operatorId, RivalOptions o)
    {
        // Negative shares count as zero, so they can neither shrink the total nor push the walk
        // backwards.
        var total = Order.Sum(s => Math.Max(0, o.SharePercent.GetValueOrDefault(s.ToString())));
        if (total <= 0)
            return OperatorStyle.Standard;
        // With shares Budget 30, Standard 50, Premium 20 and a unit of 0.45, the roll is 45; minus
        // 30 leaves 15, minus 50 goes below zero, so Standard.
        var roll = (double)Seeded.Unit($"operator-style:{operatorId}") * total;
        foreach (var style in Order)
        {
            roll -= Math.Max(0, o.SharePercent.GetValueOrDefault(style.ToString()));
            if (roll < 0)
                return style;
        }
        // Reached only when the roll never drops below zero, as when it equals the total.
        return Order[^1];
    }

    /// <summary>The words for a style ("a budget operator", "a premium
    /// operator", the backstop "an operator").</summary>
    public static string Words(OperatorStyle style) => style switch
    {
        OperatorStyle.Budget => "a budget operator",
        OperatorStyle.Premium => "a premium operator",
        _ => "an operator",
    };

    /// <summary>
    /// An NPC's drawn bid: the style's price percent plus a normal draw scaled
    /// by the tender's standard deviation, held between the style's floor and
    /// the tender's spread, applied to the market price and rounded.
    /// </summary>
    public static decimal BidPrice(decimal market, OperatorStyle style, TenderOptions t, RivalOptions o, Random random)
    {
        // Box–Muller normal draw; 1 - NextDouble lies in (0, 1], so Log never sees zero.
        var z = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        // The style's floor, never below the negative spread; a style without a floor gets the
        // negative spread itself.
        var floor = Math.Max(-t.NpcPriceSpreadPercent, o.FloorPercent.GetValueOrDefault(style.ToString(), -t.NpcPriceSpreadPercent));
        // Market 10000, style percent -8, z 0.5 and deviation 4 give -6; with floor -10 and spread
        // 15 that stays -6, so the bid is 9400.
        var percent = Math.Clamp(o.PricePercent.GetValueOrDefault(style.ToString()) + z * t.NpcPriceStdDevPercent,
            floor, t.NpcPriceSpreadPercent);
        // Bids are whole units, with halves rounded away from zero.
        return Math.Round(market * (decimal)(1 + percent / 100), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>An NPC's rep (Tenders.NpcReputation) plus the style's
    /// reputation points, clamped to 0-100.</summary>
    public static double Reputation(Guid operatorId, OperatorStyle style, TenderOptions t, RivalOptions o)
        => Math.Clamp(Tenders.NpcReputation(operatorId, t) + o.ReputationPoints.GetValueOrDefault(style.ToString()), 0, 100);

    /// <summary>
    /// An NPC's undercut of the player's standing bid: null when the style
    /// has no undercut band, its upper bound is not positive, or the
    /// operator's own bid is already below the player's. The price is a
    /// percent drawn from the band below the player's (BidPrice rounding),
    /// held at the operator's floor; null when that lands at or above the
    /// player's price or the operator's own current bid — a rival only bids
    /// lower.
    /// </summary>
    public static decimal? Undercut(
        decimal playerBid, decimal current, decimal market, OperatorStyle style, TenderOptions t, RivalOptions o, Random random)
    {
        // An operator already below the player has nothing to undercut, so no draw is made.
        if (!o.UndercutPercent.TryGetValue(style.ToString(), out var band) || band is not [var lo, var hi] || hi <= 0 || current < playerBid)
            return null;
        // A uniform percent in the band's range [lo, hi).
        var percent = lo + random.NextDouble() * (hi - lo);
        // The same floor BidPrice uses, turned into a price against the market rather than the
        // player's bid.
        var floor = market * (decimal)(1 + Math.Max(-t.NpcPriceSpreadPercent, o.FloorPercent.GetValueOrDefault(style.ToString(), -t.NpcPriceSpreadPercent)) / 100);
        // Player 10000 at 5 percent gives 9500; at 15 percent, 8500 is held up to a floor of 9000
        // when the market is 10000 and the floor -10.
        var cut = Math.Round(Math.Max(playerBid * (decimal)(1 - percent / 100), floor), 0, MidpointRounding.AwayFromZero);
        // A floor at or above either price leaves no lower bid, so null.
        return cut < playerBid && cut < current ? cut : null;
    }

    /// <summary>
    /// Whether the operator runs late: a roll against the style's
    /// LatePercent.
    /// </summary>
    public static bool RunsLate(OperatorStyle style, RivalOptions o, Random random)
        => random.NextDouble() * 100 < o.LatePercent.GetValueOrDefault(style.ToString());
}
