/*
 * Works out a visiting pilot's loyalty standing at an operator and turns it into welcome text and
 * benefits. ArrivalCounts decides whether a leg is a visit, WindowFrom gives the start of the
 * counting window, and TierOf maps a count of arrivals to a tier. Welcome compares that tier with
 * the one before to pick a headline and body. WaivesHandling, FuelMarginOff, FreeClean and
 * KeepsStand turn a tier into charges. Every member is static and shares no state; the options
 * object supplies every threshold, allowance and discount.
 */
using System.Globalization;

namespace BelveRo.Core.Facilities;

/// <summary>
/// Frequent-caller standing, worked out by counting a flight plan's legs. An arrival at an
/// operator is a leg of a filed plan that starts somewhere else, so a deliberate fuel stop
/// counts and a reposition quoted during a conversation never does. The count is a rolling
/// window over everything the pilot has flown.
/// A pure function of the count so the ceremony can quote the next visit's tier.
/// </summary>
public static class FboLoyalty
{
    /// <summary>The arrival counts the feature announces and offers toasts for by default.</summary>
    public static readonly int[] DefaultMilestones = [1, 5, 10, 25, 50];

    /// <summary>Tier for an arrival count.</summary>
    public static FboLoyaltyTier TierOf(int arrivalsInWindow, FboLoyaltyOptions o)
    {
        // The checks run from the highest threshold down, so a count that reaches several
        // thresholds gets the highest tier it reaches.
        if (arrivalsInWindow >= o.PreferredFrom) return FboLoyaltyTier.Preferred;
        if (arrivalsInWindow >= o.ValuedFrom) return FboLoyaltyTier.Valued;
        // Counts below RegularFrom get None, and so do zero and negative counts.
        return arrivalsInWindow >= o.RegularFrom ? FboLoyaltyTier.Regular : FboLoyaltyTier.None;
    }

    /// <summary>The window's start date.</summary>
    public static DateTime WindowFrom(DateTime atUtc, FboLoyaltyOptions o) =>
        atUtc.AddMonths(-Math.Max(1, o.WindowMonths));

    /// <summary>
    /// Whether a leg counts as a visit. Only a filed trip leg, and a different airport. A
    /// remote, an ad hoc position fix and a chartered repositioning do not count; plot a leg
    /// to where you are now and it does.
    /// </summary>
    public static bool ArrivalCounts(bool tripLeg, string fromIcao, string atIcao) =>
        tripLeg
        && !string.IsNullOrEmpty(fromIcao)
        && !string.IsNullOrEmpty(atIcao)
        && !string.Equals(fromIcao, atIcao, StringComparison.OrdinalIgnoreCase);

    /// <summary>A count as an ordinal, 1st through 13th by the usual rule.</summary>
    public static string Ordinal(int n)
    {
        // The last two digits catch 11, 12 and 13 in any hundred: 112 gives hundred 12 and
        // "112th", while 22 gives hundred 22, then 22 % 10 = 2 and "22nd".
        int hundred = n % 100;
        // A negative n leaves negative remainders, which match no case and fall to "th".
        string suffix = hundred is 11 or 12 or 13 ? "th" : (n % 10) switch
        {
            1 => "st", 2 => "nd", 3 => "rd", _ => "th",
        };
        return $"{n}{suffix}";
    }

    /// <summary>The perks a tier opens, in words, for the ceremony.</summary>
    public static string Perks(FboLoyaltyTier tier, FboLoyaltyOptions o) => tier switch
    {
        FboLoyaltyTier.Regular => o.FreeCleansPerMonth == 1
            ? "a free cabin clean a month"
            : $"{o.FreeCleansPerMonth} free cabin cleans a month",
        FboLoyaltyTier.Valued => o.FreeCleansPerMonth == 1
            ? "handling waived, and a free cabin clean a month"
            : $"handling waived, and {o.FreeCleansPerMonth} free cleans a month",
        FboLoyaltyTier.Preferred => string.Create(CultureInfo.InvariantCulture,
            $"fuel {o.PreferredFuelMarginOffPercent:0.#}% off the margin, plus the Valued perks"),
        _ => "",
    };

    /// <summary>The standing, for the ceremony's reasoning.</summary>
    public static string Standing(FboLoyaltyTier tier) =>
        tier == FboLoyaltyTier.None ? "" : $"You're {tier} here.";

    /// <summary>
    /// The welcome a pilot hears before any of their own operator's questions: the visit's
    /// standing, whether it climbed, and whether it is a milestone toasted. Pure, so it is
    /// testable and voiceable without a server.
    /// </summary>
    public static (string Headline, string Body, bool IsMilestone) Welcome(
        string fboName, string icao, int arrival, FboLoyaltyTier tier, FboLoyaltyTier before,
        FboLoyaltyOptions o)
    {
        // This text goes into every headline below.
        string where = fboName + " " + icao;
        // A null or empty Milestones list falls back to DefaultMilestones.
        int[] days = o.Milestones is { Length: > 0 } ms ? ms : DefaultMilestones;
        // Zero and negative arrival numbers are also treated as a first visit.
        bool first = arrival <= 1;
        // This compares the tiers by their enum values, so it relies on a higher tier having a
        // larger value.
        bool climbed = tier > before;
        // Only an exact match counts: with the default list, arrival 10 is a milestone and arrival
        // 11 is not.
        bool milestone = Array.IndexOf(days, arrival) >= 0;

        // A first visit takes precedence over a climb, so reaching a tier on arrival 1 is not
        // announced. The milestone flag passes through unchanged, and with the default list
        // arrival 1 is a milestone.
        if (first)
            return ($"Welcome to {where}: your first arrival.",
                "There is a standing kept for pilots who come back, so you will know where you stand.",
                milestone);
        // A climb always reports IsMilestone true, even off the list. For example, arrival 3
        // reaching Regular with FreeCleansPerMonth 1 gives "Your 3rd arrival: a free cabin clean a
        // month."
        if (climbed)
            return ($"Welcome back to {where}: you're {tier} here now.",
                $"Your {Ordinal(arrival)} arrival: {Perks(tier, o)}.", true);
        // With no climb, the body stays empty unless the arrival is a milestone.
        return ($"Welcome back to {where}. Your {Ordinal(arrival)} arrival.",
            milestone ? "A milestone with them." : "", milestone);
    }

    /// <summary>The tiers that waive the operator's handling fee — Valued and above.</summary>
    public static bool WaivesHandling(FboLoyaltyTier tier) => tier >= FboLoyaltyTier.Valued;

    /// <summary>
    /// The fuel margin a visitor is charged off, never negative: the contract's discount
    /// only, or the Preferred tier's own when that is larger. Regular and Valued leave the
    /// contract alone.
    /// </summary>
    public static double FuelMarginOff(double contractPercent, FboLoyaltyTier tier, FboLoyaltyOptions o) =>
        Math.Max(
            Math.Max(0, contractPercent),
            tier == FboLoyaltyTier.Preferred ? Math.Max(0, o.PreferredFuelMarginOffPercent) : 0);

    /// <summary>
    /// Whether the next cabin clean is free: a standing above None, and the free allowance
    /// for the month not yet spent.
    /// </summary>
    public static bool FreeClean(FboLoyaltyTier tier, int freeThisMonth, FboLoyaltyOptions o) =>
        tier >= FboLoyaltyTier.Regular && freeThisMonth < o.FreeCleansPerMonth;

    /// <summary>
    /// Whether a parked aircraft KEEPS its cabin standing for the operator's own upkeep:
    /// Preferred is the reliable tier, so Regular, Valued and a pilot with no standing get
    /// a passer-by's tidy.
    /// </summary>
    public static bool KeepsStand(FboLoyaltyTier tier) => tier >= FboLoyaltyTier.Preferred;

    /// <inheritdoc cref="KeepsStand(FboLoyaltyTier)"/>
    /// <remarks>By tier name, because the standing is stored as its word. Any other word keeps nothing.</remarks>
    public static bool KeepsStand(string standing) =>
        Enum.TryParse<FboLoyaltyTier>(standing, out var tier) && KeepsStand(tier);
}
