/*
 * Ranks operators on one measure and turns the results into display text. Rank filters, orders and
 * ranks the candidates, and RankOf places a candidate against rows already ranked without sorting
 * them again. LandingScore returns NaN when there are no landings, and Rank leaves such an
 * operator off the board. SizeBand picks the fleet bracket that SizeTitle puts into words, Around
 * cuts the excerpt around one row, and Window gives the UTC bounds of a period.
 */
using System.Globalization;

namespace BelveRo.Core.Rankings;

/// <summary>
/// The ranking's own rules, kept apart from the storage that states them, so the sums can be proved
/// against played trips rather than against the code that holds them.
///
/// Ties share a rank and the next skips past them: 2, 2, 4.
/// </summary>
public static class RankingRules
{
    /// <summary>
    /// Every formatter here uses this culture, so digits and separators read the same whatever the
    /// player's locale.
    /// </summary>
    private static readonly CultureInfo Text = CultureInfo.InvariantCulture;

    /// <summary>
    /// Landing rate runs the other way: a negative index, the harder the worse.
    /// </summary>
    public static bool LowerIsBetter(RankingMeasure measure) => measure == RankingMeasure.SmoothLandings;

    /// <summary>
    /// Order a fleet by the measure and rank it. Ties share the lower rank.
    ///
    /// Hidden candidates and those without a finite value are left off the board.
    /// </summary>
    public static IReadOnlyList<(int Rank, RankingCandidate C)> Rank(IEnumerable<RankingCandidate> candidates,
                                                                     RankingMeasure measure)
    {
        // Chosen once for the sort. Only SmoothLandings sorts ascending, because its score is a
        // descent rate.
        bool lower = LowerIsBetter(measure);

        // Negating the value makes the ascending sort descending for measures where higher is
        // better. Equal values then fall back to a case-insensitive name order, so the list comes
        // out the same on every call. NaN and infinities are removed first.
        var ordered = candidates.Where(c => !c.Hidden && double.IsFinite(c.Value))
                                .OrderBy(c => lower ? c.Value : -c.Value)
                                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                                .ToList();

        var ranked = new List<(int, RankingCandidate)>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            // A row equal to the row above, within Same's tolerance, copies that row's rank. Any
            // other row takes its one-based position, which skips past the tie: values 90, 80, 80,
            // 70 give ranks 1, 2, 2, 4.
            int rank = i > 0 && Same(ordered[i].Value, ordered[i - 1].Value) ? ranked[i - 1].Item1 : i + 1;
            ranked.Add((rank, ordered[i]));
        }
        return ranked;
    }

    /// <summary>
    /// The rank a candidate would hold among the ranked rows: one more than the number of rows
    /// strictly better than it.
    /// </summary>
    public static int RankOf(RankingCandidate candidate, IReadOnlyList<(int Rank, RankingCandidate C)> ranked, RankingMeasure measure)
    {
        bool lower = LowerIsBetter(measure);

        // Only strictly better rows are counted, so rows equal to the candidate within tolerance
        // do not push it down, and the candidate need not be in the list. Against 90, 80, 80, 70,
        // a value of 80 gets 1 + 1 = 2, the rank Rank gave it, and a value of 85 also gets 2.
        return 1 + ranked.Count(r => !Same(r.C.Value, candidate.Value)
            && (lower ? r.C.Value < candidate.Value : r.C.Value > candidate.Value));
    }

    /// <summary>
    /// The absolute tolerance lets values that differ only by floating-point rounding still count
    /// as a tie.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-9;

    /// <summary>
    /// The landing index: the landings averaged, a bounce adding its value in
    /// descent rate. Both land in one number.
    /// </summary>
    public static double LandingScore(IReadOnlyCollection<(double VS, int Bounces)> landings, double bounceFpm)
        => landings.Count == 0
            ? double.NaN
            : landings.Average(l => Math.Abs(l.VS) + (Math.Max(0, l.Bounces) * Math.Max(0.0, bounceFpm)));

    /// <summary>The row's figure, in the units its name already implies.</summary>
    public static string ValueText(RankingMeasure measure, double value) => measure switch
    {
        RankingMeasure.Revenue => Money(value),
        RankingMeasure.HoursFlown => string.Create(Text, $"{value:N0} h"),
        RankingMeasure.Reputation => string.Create(Text, $"{value:0}"),
        RankingMeasure.OnTime => string.Create(Text, $"{value * 100:0}%"),
        RankingMeasure.SmoothLandings => string.Create(Text, $"-{value:0} fpm"),
        _ => string.Create(Text, $"{value:N0}"),
    };

    /// <summary>
    /// Money as this game shows money (Economy): readable, not exact.
    /// </summary>
    public static string Money(double usd) => usd switch
    {
        >= 1_000_000 => string.Create(Text, $"${usd / 1_000_000:0.00}M"),
        >= 1_000 => string.Create(Text, $"${Math.Round(usd / 1000):0}k"),
        _ => usd > 0 ? "under $1k" : "$0",
    };

    /// <summary>The row's title, in words.</summary>
    public static string Title(RankingMeasure measure) => measure switch
    {
        RankingMeasure.Revenue => "Revenue",
        RankingMeasure.HoursFlown => "Hours flown",
        RankingMeasure.Reputation => "Reputation",
        RankingMeasure.OnTime => "On time",
        RankingMeasure.SmoothLandings => "Smoothest landings",
        _ => measure.ToString(),
    };

    /// <summary>The line under the row's title: what the figure counts, and how few settles first.</summary>
    public static string Explanation(RankingMeasure measure, RankingOptions o) => measure switch
    {
        RankingMeasure.Revenue => "Charter revenue and services billed. NPC operators by the jobs they booked.",
        RankingMeasure.HoursFlown => "Block hours of valid flights. NPC operators by the jobs they booked.",
        RankingMeasure.Reputation => "The company's standing with corporate, sports, medical and VIP clients, averaged.",
        RankingMeasure.OnTime => string.Create(Text, $"Settled trips neither leaving nor arriving late, from {o.MinTrips} in the period."),
        RankingMeasure.SmoothLandings => string.Create(Text, $"Average touchdown rate, from {o.MinLandings} valid landings; a bounce adds {o.BounceFpm:0} fpm."),
        _ => "",
    };

    /// <summary>
    /// The fleet band. The bands are the named thresholds' own values, and a
    /// threshold of zero or less is dropped. A fleet under the first threshold lands in the band
    /// up to it. The last band is open, so a large operator lands in it.
    /// </summary>
    public static (int Low, int? High) SizeBand(int fleet, IReadOnlyList<int> bands)
    {
        // Thresholds of zero or less are dropped and duplicates merged before sorting, so bands of
        // 25, 9, 0 and 9 become 9 and 25.
        var real = bands.Where(b => b > 0).Distinct().Order().ToList();
        // With no usable threshold, every fleet falls in one open band, which SizeTitle words as
        // "Every fleet".
        if (real.Count == 0) return (0, null);

        // This is the highest threshold the fleet reaches. A result of -1 means the fleet is below
        // them all, so with thresholds 9 and 25 a fleet of 5 gets (0, 8).
        int under = real.FindLastIndex(b => b <= fleet);
        if (under < 0) return (0, real[0] - 1);

        int low = real[under];
        // Each band ends one below the next threshold, and the top band has no end: a fleet of 12
        // gets (9, 24) and a fleet of 30 gets (25, null). A lone threshold of 1 gives a fleet of 0
        // the band (0, 0), which SizeTitle matches before its low == high case.
        return (low, under + 1 < real.Count ? real[under + 1] - 1 : null);
    }

    /// <summary>The band's words: "Fleets of 9 to 24 aircraft", never an exact fleet.</summary>
    public static string SizeTitle((int Low, int? High) band) => band switch
    {
        (0, null) => "Every fleet",
        (0, 0) => "Fleets with no aircraft yet",
        (var low, null) => string.Create(Text, $"Fleets of {low} or more"),
        (var low, var high) when low == high => string.Create(Text, $"Fleets of {low} aircraft"),
        (0, var high) => string.Create(Text, $"Fleets of up to {high} aircraft"),
        (var low, var high) => string.Create(Text, $"Fleets of {low} to {high} aircraft"),
    };

    /// <summary>
    /// An excerpt around one row: the player's own company, which need not be on the
    /// chosen page, placed at a fixed position with as many rows either side as it has.
    /// </summary>
    public static IReadOnlyList<T> Around<T>(IReadOnlyList<T> rows, int at, int above, int below)
    {
        // An empty list or a negative index yields no rows instead of throwing.
        if (rows.Count == 0 || at < 0) return [];

        at = Math.Min(at, rows.Count - 1);
        // Negative counts act as zero, and both edges are clipped to the list, so near either end
        // the excerpt is shorter on that side rather than padded.
        int from = Math.Max(0, at - Math.Max(0, above));
        int to = Math.Min(rows.Count - 1, at + Math.Max(0, below));

        // The range is inclusive, hence the + 1: for ten rows with at 1, above 3 and below 2, from
        // is 0 and to is 3, giving four rows.
        return [.. rows.Skip(from).Take(to - from + 1)];
    }

    /// <summary>
    /// A period's window in UTC. All of it is unbounded, and a month begins at
    /// midnight on the first; "last month" is exactly the one before this one.
    /// </summary>
    public static (DateTime? From, DateTime? To) Window(RankingPeriod period, DateTime nowUtc)
    {
        // Both windows are built from this one instant, so last month ends exactly where this
        // month begins.
        var month = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // ThisMonth has no upper bound. Any period other than the two months, including all time,
        // is unbounded at both ends.
        return period switch
        {
            RankingPeriod.ThisMonth => (month, null),
            RankingPeriod.LastMonth => (month.AddMonths(-1), month),
            _ => (null, null),
        };
    }
}
