/*
 * Decides how rivals react to the player. Share turns flying hours into a percent, and KindsFor
 * lists the reaction kinds that percent, the rival's routes and its pilots allow. Pick then
 * chooses at most one rival and one kind per region and month. The choice comes from a seeded
 * WorldRoll, so identical inputs always repeat it. Draw, RouteKey, TopRoutes and Covers turn an
 * undercut or base into numbers and route matches, while StayBonus and Matched price a pilot's
 * counter-offer. Nothing is stored between calls.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Operators;

/// <summary>
/// The observed tell-you beat (TOD.4): a rival with a real share of your
/// market answers by kind, on a deterministic monthly check.
/// </summary>
public sealed class OperatorReactionOptions
{
    public const string SectionName = "OperatorReactions";

    /// <summary>
    /// Defaults to false, so Pick returns null for every region until it is switched on.
    /// </summary>
    public bool Enabled { get; set; }

    public int WindowDays { get; set; } = 30;
    public double MinRegionHours { get; set; } = 50.0;
    /// <summary>
    /// Below this share a rival gets no kinds at all; the partnership and base thresholds add those
    /// kinds on top, so with the defaults a 25% rival can partner but cannot open a base.
    /// </summary>
    public double MinSharePercent { get; set; } = 10.0;
    public double PartnershipSharePercent { get; set; } = 20.0;
    public double BaseSharePercent { get; set; } = 30.0;

    public UndercutReactionOptions Undercut { get; set; } = new();
    public BaseReactionOptions Base { get; set; } = new();
    public PartnershipReactionOptions Partnership { get; set; } = new();
    public PoachReactionOptions Poach { get; set; } = new();
}

public sealed class UndercutReactionOptions
{
    public bool Enabled { get; set; } = true;
    public int Days { get; set; } = 30;
    /// <summary>
    /// Draw reads an empty array as a 0% cut; one value is used as is, and two are a low and high
    /// bound drawn between and rounded to one decimal.
    /// </summary>
    public double[] Percent { get; set; } = [];
    public int Routes { get; set; } = 3;
    public int RouteDays { get; set; } = 90;
    public double TakeFactor { get; set; } = 3.0;
}

public sealed class BaseReactionOptions
{
    public bool Enabled { get; set; } = true;
    public int Aircraft { get; set; } = 2;
    public int Days { get; set; } = 90;
    public double TakeFactor { get; set; } = 1.5;
}

public sealed class PartnershipReactionOptions
{
    public bool Enabled { get; set; } = true;
    public int Days { get; set; } = 90;
    public int OfferDays { get; set; } = 7;
}

public sealed class PoachReactionOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Read the same way as Undercut.Percent; Matched then applies pay × (1 + p/100) to whole
    /// pounds, so 2,000 at 7.5% gives 2,150.
    /// </summary>
    public double[] RaisePercent { get; set; } = [];
    public int NoticeDays { get; set; } = 14;
    public int OfferDays { get; set; } = 7;
    /// <summary>
    /// StayBonus pays this many months of pay, floored at 0 and rounded to whole pounds, so 2,500
    /// at 3.0 gives 7,500.
    /// </summary>
    public double BonusMonths { get; set; } = 3.0;
    public int MinHiredDays { get; set; } = 30;
}

/// <summary>One rival in the window as the engine sees it.</summary>
public sealed record CompanyShare(
    Guid CompanyId, double Hours, double SharePercent,
    bool HasPilots, bool HasRoutes, bool Busy);

public static class OperatorReactionRules
{
    /// <summary>
    /// For example, 13 of 70 hours gives 18.6; zero or negative region hours give 0 instead of
    /// dividing.
    /// </summary>
    public static double Share(double companyHours, double regionHours) =>
        regionHours > 0 ? Math.Round(companyHours / regionHours * 100.0, 1) : 0;

    /// <summary>The applicable reaction kinds in a fixed order (undercut
    /// needs routes, poach needs pilots, partnership/base need share).
    /// Callers pick one.</summary>
    public static IReadOnlyList<OperatorReactionKind> KindsFor(
        CompanyShare c, OperatorReactionOptions o)
    {
        var kinds = new List<OperatorReactionKind>();
        if (c.SharePercent < o.MinSharePercent) return kinds;
        // The order of these adds is the index space that Pick's roll maps onto, so reordering the
        // checks changes which kind a given seed yields.
        if (o.Undercut.Enabled && c.HasRoutes) kinds.Add(OperatorReactionKind.Undercut);
        if (o.Poach.Enabled && c.HasPilots) kinds.Add(OperatorReactionKind.Poach);
        if (o.Partnership.Enabled &&
            c.SharePercent >= o.PartnershipSharePercent) kinds.Add(OperatorReactionKind.Partnership);
        if (o.Base.Enabled &&
            c.SharePercent >= o.BaseSharePercent) kinds.Add(OperatorReactionKind.Based);
        return kinds;
    }

    /// <summary>The roll that picks the firer: idle rivals in the window,
    /// dominant first (ties by id); the first with an applicable kind fires,
    /// the kind chosen by a seeded roll.</summary>
    public static (CompanyShare firer, OperatorReactionKind kind)? Pick(
        IReadOnlyList<CompanyShare> companies, string regionId, DateTime month,
        long seed, OperatorReactionOptions o)
    {
        if (!o.Enabled) return null;
        // Busy rivals never fire; sorting by share and then by id makes the result independent of
        // input order, and the first eligible rival wins.
        foreach (var c in companies.Where(c => !c.Busy)
                     .OrderByDescending(c => c.SharePercent).ThenBy(c => c.CompanyId))
        {
            var kinds = KindsFor(c, o);
            if (kinds.Count == 0) continue;
            // The roll is keyed by region, month and id, so each rival gets one repeatable roll
            // per region and month under the same seed.
            var roll = WorldRoll.Of(seed, $"{regionId}|{month:yyyy-MM}|{c.CompanyId:N}",
                "operator:reaction");
            // The roll is scaled by the kind count and truncated, and Math.Min keeps a roll of 1
            // or more on the last kind; three kinds and a roll of 0.5 give index 1.
            return (c, kinds[Math.Min(kinds.Count - 1, (int)(roll * kinds.Count))]);
        }
        return null;
    }

    /// <summary>A range draw from its own roll, 1 decimal; a single value
    /// is taken as is, anything else is 0.</summary>
    public static double Draw(double[] range, double roll) =>
        range is not [var a, var b] ? (range is [var only] ? only : 0.0) : Math.Round(a + roll * (b - a), 1);

    /// <summary>
    /// Orders the endpoints ordinally so both directions share one key, so ("B","A") gives "A-B";
    /// TopRoutes groups by this key and Covers matches an undercut's ';'-separated list against it.
    /// </summary>
    public static string RouteKey(string from, string to) =>
        string.CompareOrdinal(from, to) <= 0 ? $"{from}-{to}" : $"{to}-{from}";

    /// <summary>The rival's route tells: top N route keys by count, then
    /// by key ("ORIGIN-DEST").</summary>
    public static IReadOnlyList<string> TopRoutes(
        IEnumerable<(string Origin, string Destination)> flown, int top) =>
        flown.Where(r => r.Origin.Length > 0 && r.Destination.Length > 0 && r.Origin != r.Destination)
            .GroupBy(r => RouteKey(r.Origin, r.Destination))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(Math.Max(0, top)).Select(g => g.Key).ToList();

    /// <summary>Whether a reaction covers (icao, origin, destination):
    /// an undercut on the rival's key, a base where it is planted.</summary>
    public static bool Covers(OperatorReactionKind kind, string routes,
        string icao, string origin, string destination) => kind switch
    {
        OperatorReactionKind.Undercut =>
            routes.Split(';', StringSplitOptions.RemoveEmptyEntries)
                  .Contains(RouteKey(origin, destination)),
        OperatorReactionKind.Based =>
            icao is { Length: > 0 } && string.Equals(origin, icao, StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>The pilot's stay bonus (months of their line pay),
    /// whole pounds, for the matched branch.</summary>
    public static decimal StayBonus(decimal monthlyPay, PoachReactionOptions o) =>
        Math.Round(Math.Max(0m, monthlyPay) * (decimal)o.BonusMonths, 0,
            MidpointRounding.AwayFromZero);

    /// <summary>The pilot's monthly pay at a matched raise, whole
    /// pounds.</summary>
    public static decimal Matched(decimal monthlyPay, double raisePercent) =>
        Math.Round(monthlyPay * (1m + (decimal)raisePercent / 100m), 0,
            MidpointRounding.AwayFromZero);
}
