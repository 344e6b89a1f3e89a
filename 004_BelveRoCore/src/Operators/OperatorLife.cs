/*
 * Steps each region's operators once a month. A region's look-up day is derived from a hash of its
 * id, and from it come the month a step is owed for and how many missed months are caught up. From
 * one OperatorMonthState per operator, the pure steps decide whether a healthy operator opens a
 * base at the airport with the most unserved demand, how many planes move there, when a weak base
 * closes, and which single buyer–target pair consolidates. The consolidation is gated by a seeded
 * per-region, per-month roll.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>Operators opening bases where demand goes unserved, and failing ones being bought out — stepped once a month per region.</summary>
public sealed class OperatorLifeOptions
{
    public const string SectionName = "OperatorLife";

    /// <summary>Off by default.</summary>
    public bool Enabled { get; set; }
    /// <summary>The most months a run that hasn't stepped in a while catches up on.</summary>
    public int MaxCatchUpMonths { get; set; } = 2;
    public OperatorStationOptions Stations { get; set; } = new();
    public OperatorMergerOptions Mergers { get; set; } = new();
}

/// <summary>Healthy operators opening bases away from home where demand goes unserved.</summary>
public sealed class OperatorStationOptions
{
    public bool Enabled { get; set; }
    /// <summary>An operator never holds more bases than this, home included.</summary>
    public int MaxBases { get; set; } = 3;
    /// <summary>An operator needs at least this many planes to open a base.</summary>
    public int MinFleet { get; set; } = 3;
    /// <summary>Unserved demand per day an airport needs to be worth a base.</summary>
    public double MinUnservedPerDay { get; set; } = 1.5;
    /// <summary>The share of the fleet that moves to a new base, rounded up — one plane always stays at home.</summary>
    public double FleetSharePercent { get; set; } = 33.0;
    /// <summary>
    /// A base whose jobs per day fall strictly below this value counts as weak for that month.
    /// </summary>
    public double WeakBelowPerDay { get; set; } = 0.5;
    /// <summary>Weak months in a row after which a base closes.</summary>
    public int WeakMonths { get; set; } = 3;
    public int MinSampleDays { get; set; } = 7;
    /// <summary>The most bases opened in one region in a month.</summary>
    public int MaxOpensPerRegionMonth { get; set; } = 1;
}

/// <summary>Failing operators bought out by the richest healthy ones.</summary>
public sealed class OperatorMergerOptions
{
    public bool Enabled { get; set; }
    /// <summary>Percent chance of a consolidation in a region in a month.</summary>
    public double MonthPercent { get; set; } = 50.0;
    /// <summary>Struggling this many days makes a free operator a target.</summary>
    public int TargetStrugglingDays { get; set; } = 60;
    /// <summary>In the red this many days makes a free operator a target too.</summary>
    public int TargetDaysInRed { get; set; } = 7;
    /// <summary>No one company may end up holding more than this share of the region's planes.</summary>
    public double MaxRegionFleetPercent { get; set; } = 25.0;
}

/// <summary>One operator's books at a month's close — the input to every step below, so the steps are pure and the game turn is their adapter.</summary>
public sealed record OperatorMonthState(
    Guid Id,
    OperatorHealth? Health,
    int StrugglingDays,
    int DaysInRed,
    decimal Cash,
    int Fleet,
    bool Free);

/// <summary>
/// Every member is a function of its arguments alone: no state is kept between calls, and
/// randomness comes only from the seeded roll in Merger.
/// </summary>
public static class OperatorLife
{
    /// <summary>
    /// The day of a month a region's operator sample is read, in 1..28 — different regions
    /// take the look on different days, so the same sample doesn't land everywhere at once,
    /// and 28 ends the range where February reaches. Stable per region.
    /// </summary>
    public static int DayOf(string regionId)
    {
        // FNV-1a — string.GetHashCode() isn't comparable across processes, and this has to be.
        var hash = 14695981039346656037UL;
        // The prefix keeps these days apart from any other hash built on the same region id.
        // Characters are mixed in as UTF-16 code units, and the arithmetic wraps in unsigned
        // 64-bit.
        foreach (var c in "operators|" + regionId)
            hash = (hash ^ c) * 1099511628211UL;
        // The remainder is 0..27, so the day is 1..28 and exists in every month.
        return 1 + (int)(hash % 28);
    }

    /// <summary>
    /// Drops the day and time and marks the result as UTC, whatever Kind the input had.
    /// </summary>
    public static DateTime MonthStart(DateTime utc) => new(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The month a region is owed a step for now: the current month from the region's
    /// look-up day on, the month before until then.
    /// </summary>
    public static DateTime TargetMonth(string regionId, DateTime nowUtc)
    {
        var month = MonthStart(nowUtc);
        // For example, with a look-up day of 10, 5 March is owed February's step, while 10 March
        // onward is owed March's.
        return nowUtc.Day < DayOf(regionId) ? month.AddMonths(-1) : month;
    }

    /// <summary>
    /// The date the latest owed step is reported as having happened: the region's look-up
    /// day in that month.
    /// </summary>
    public static DateTime LastLookUtc(string regionId, DateTime nowUtc) =>
        TargetMonth(regionId, nowUtc).AddDays(DayOf(regionId) - 1);

    /// <summary>
    /// Every month a region is still owed a step for, oldest first — at most the current
    /// month on most turns. A run that hasn't stepped in a while gets each month stepped
    /// in turn, up to <see cref="OperatorLifeOptions.MaxCatchUpMonths"/>.
    /// </summary>
    public static IReadOnlyList<DateTime> MonthsDue(
        string regionId, DateTime? steppedUtc, DateTime nowUtc, OperatorLifeOptions o)
    {
        var target = TargetMonth(regionId, nowUtc);
        // A region that has never stepped is owed only the target month, with no catch-up.
        if (steppedUtc is not { } stepped) return [target];

        // The first month after the last step. If the last step was in the target month or later,
        // this lies past the target and the loop yields an empty list.
        var reach = MonthStart(stepped).AddMonths(1);
        // Catch up on no more than MaxCatchUpMonths, ending with the target month.
        var oldest = target.AddMonths(-(Math.Max(1, o.MaxCatchUpMonths) - 1));
        if (reach < oldest) reach = oldest;

        var due = new List<DateTime>();
        for (var m = reach; m <= target; m = m.AddMonths(1)) due.Add(m);
        return due;
    }

    /// <summary>Healthy and in cash — the only operators that open bases or buy others.</summary>
    public static bool Healthy(OperatorMonthState op) =>
        op.Health is OperatorHealth.Growing or OperatorHealth.Steady && op.Cash > 0;

    /// <summary>Which airport, not yet one of the operator's bases, gets a new one, if any qualifies now. Most unserved demand per day wins.</summary>
    public static string? StationFor(
        OperatorMonthState op,
        string homeIcao,
        IReadOnlyCollection<string> stations,
        IReadOnlyDictionary<string, double> unservedByAirport,
        OperatorStationOptions o)
    {
        // The base count includes home, so with MaxBases 3 an operator holding one station may
        // still open a second, but one holding two may not.
        if (!o.Enabled || !Healthy(op) || op.Fleet < o.MinFleet || stations.Count + 1 >= o.MaxBases)
            return null;

        // Home and existing stations are matched without regard to case. Ties on demand go to the
        // ordinal-first ICAO code, so the pick is stable.
        return unservedByAirport
            .Where(kv => kv.Value >= o.MinUnservedPerDay
                         && !string.Equals(kv.Key, homeIcao, StringComparison.OrdinalIgnoreCase)
                         && !stations.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// How many planes go with the base: the share of the fleet, so long as one is left
    /// at home — the others still have to serve the rest of the board.
    /// </summary>
    public static int Moving(int fleet, int idleAtHome, OperatorStationOptions o) =>
        Math.Max(0, Math.Min(idleAtHome - 1, (int)Math.Ceiling(fleet * o.FleetSharePercent / 100)));

    /// <summary>The next streak: it counts this month's verdict for the base (zero when it's keeping its share), and the caller closes the station when that reaches the limit.</summary>
    public static int WeakAfter(int weakMonths, double jobsHerePerDay, OperatorStationOptions o) =>
        jobsHerePerDay < o.WeakBelowPerDay ? weakMonths + 1 : 0;

    /// <summary>
    /// A WeakMonths of zero or less is treated as 1, so the first weak month closes the base.
    /// </summary>
    public static bool Closes(int weakMonths, OperatorStationOptions o) =>
        weakMonths >= Math.Max(1, o.WeakMonths);

    /// <summary>Who a consolidation may be aimed at right now: free, with planes to take over, and failing for long enough.</summary>
    public static bool Target(OperatorMonthState op, OperatorMergerOptions o) =>
        op.Free && op.Fleet > 0
        && (op.StrugglingDays >= o.TargetStrugglingDays
            || op.Health == OperatorHealth.InTheRed && op.DaysInRed >= o.TargetDaysInRed);

    /// <summary>
    /// One consolidation for a region, or null. Buyers are the free, healthy operators,
    /// most cash first; targets the most-failed first. The first pair whose combined fleet
    /// sits at or under <see cref="OperatorMergerOptions.MaxRegionFleetPercent"/> of the
    /// region's and whose combined cash is positive is the one.
    /// </summary>
    public static (OperatorMonthState Buyer, OperatorMonthState Target)? Merger(
        IReadOnlyList<OperatorMonthState> ops,
        int regionFleet,
        string regionId,
        DateTime month,
        long seed,
        OperatorMergerOptions o)
    {
        // With no planes in the region, the fleet cap would be zero, so no merger is attempted.
        if (!o.Enabled || regionFleet <= 0) return null;

        // The roll depends only on the seed, region and year-month, so repeating a month's step
        // gives the same outcome.
        var roll = BelveRo.Core.Randomness.WorldRoll.Of(
            seed, $"{regionId}|{month:yyyy-MM}", "operator:merge");
        // A MonthPercent of 0 or below never merges.
        if (roll * 100 >= o.MonthPercent) return null;

        // For example, a region of 40 planes at 25% caps the combined fleet at 10.
        var cap = regionFleet * o.MaxRegionFleetPercent / 100;

        var buyers = ops.Where(b => b.Free && Healthy(b))
                        .OrderByDescending(b => b.Cash)
                        .ThenBy(b => b.Id)
                        .ToList();

        // Deepest failure first: longest struggling, then longest in the red.
        var targets = ops.Where(t => Target(t, o))
                         .OrderByDescending(t => t.StrugglingDays)
                         .ThenByDescending(t => t.DaysInRed)
                         .ThenBy(t => t.Id)
                         .ToList();

        // Targets come first, so the worst-failing target gets the richest buyer that fits. A
        // poorer buyer is tried only when richer ones break the cap or the cash rule.
        foreach (var target in targets)
        foreach (var buyer in buyers)
        {
            // A healthy operator can still qualify as a target through its struggling days, so it
            // must not be paired with itself.
            if (buyer.Id == target.Id) continue;
            if (buyer.Fleet + target.Fleet > cap) continue;
            // The pair is refused when the target's debt would wipe out the buyer's cash,
            // including an exact zero.
            if (buyer.Cash + target.Cash <= 0) continue;

            return (buyer, target);
        }

        return null;
    }
}
