/*
 * Pure static calculations for a region's job board, with no shared state beyond the options and
 * Random the caller passes in. SupplyFactor grows Target, FreelanceTarget and ExpectedPosts by the
 * number of companies. Floor keeps a size minimum under the target. ShortClasses picks which
 * aircraft classes to open when the board is short. ExpectedPosts walks an interval hour by hour,
 * weighting each slice by LocalHour, and Poisson turns such an expected value into a whole count.
 * TakeChance compounds a per-hour take rate over a window, and Registration fills a tail pattern.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>Where the work comes from: how many postings a region keeps open and opens, which classes it lacks, and how fast the board takes them.</summary>
public static class WorldMarket
{
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string NNumberLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ"; // N-numbers dodge I and O: an airframe never reads as the digit one or zero

    /// <summary>How far the region's companies lift its work: each company past the first adds a share, up to the cap.</summary>
    public static double SupplyFactor(int companies, MarketOptions o)
    {
        // Worked: with 3 companies and ExtraJobsPerCompanyPercent 25, factor is 1 + 2 * 25 / 100 =
        // 1.5; zero or one company, or a negative percent, leaves it at 1.
        double factor = 1 + Math.Max(0, companies - 1) * Math.Max(0, o.ExtraJobsPerCompanyPercent) / 100.0;
        // The cap itself is never below 1, so a MaxJobsPercent of 50 still yields at least 1
        // rather than shrinking the region.
        return o.MaxJobsPercent > 0 ? Math.Min(factor, Math.Max(1, o.MaxJobsPercent / 100.0)) : factor; // 0 is no cap
    }

    /// <summary>The fewest postings a region keeps open for its size, never above its target.</summary>
    public static int Floor(RegionSize size, MarketOptions o, int target) =>
        Math.Min(target, Math.Max(0, (int)Math.Round(o.MinOpenJobs.GetValueOrDefault(size.ToString()))));

    /// <summary>A region's open postings: its demand, or its size's default, at the scale share and grown by its companies; never below one.</summary>
    public static int Target(RegionSize size, MarketOptions o, int companies = 0, double? demandJobs = null) =>
        Math.Max(1, (int)Math.Round(
            (demandJobs ?? o.OpenJobs.GetValueOrDefault(size.ToString())) * o.ScalePercent / 100.0 * SupplyFactor(companies, o)));

    /// <summary>How many freelance postings a region keeps open, grown by its companies.</summary>
    public static int FreelanceTarget(RegionSize size, MarketOptions o, int companies = 0) =>
        (int)Math.Round(o.FreelanceOpen.GetValueOrDefault(size.ToString()) * SupplyFactor(companies, o));

    /// <summary>Which classes a pass should open for a region that came up short: each class holds its share of the target, capped by the board, the smallest class kept to at least the minimum, and the class furthest under its share goes first.</summary>
    public static IReadOnlyList<AircraftClass> ShortClasses(
        IReadOnlyDictionary<string, double> floorPercent, int target,
        IEnumerable<AircraftClass> open, int count, int? board = null, int minimum = 0)
    {
        // An empty list comes back when nothing is asked for, the target is zero or less, or no
        // class has a share.
        if (count <= 0 || target <= 0 || floorPercent.Count == 0) return [];
        // Counts of each class already open; every duplicate in open adds one.
        var have = open.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
        // Classes with a zero or negative share are dropped before any counting.
        var classes = floorPercent.Where(kv => kv.Value > 0).Select(kv => (cls: ClassProfiles.FromRateKey(kv.Key), percent: kv.Value)).ToList();
        // Smallest is by the enum's ordering; when no class remains, wanted ends up empty, so the
        // default is never used.
        var smallest = classes.Count > 0 ? classes.Min(x => x.cls) : default;
        // Worked: target 10, board 6, share 30, minimum 2 gives min(Of(10,30)=3, Of(6,30)=2) = 2,
        // and for the smallest class max(2, min(2,10)) = 2; without a board it is Of(10,30) = 3.
        // Classes whose wanted count comes to zero are dropped.
        var wanted = classes
            .Select(x => (x.cls, n: board is { } b
                ? Math.Max(Math.Min(Of(target, x.percent), Of(Math.Min(b, target), x.percent)), x.cls == smallest ? Math.Min(minimum, target) : 0)
                : Of(target, x.percent)))
            .Where(x => x.n > 0).ToDictionary(x => x.cls, x => x.n);
        // Holding starts at each wanted class's open count and is bumped with every pick, so later
        // picks see earlier ones.
        var holding = wanted.ToDictionary(kv => kv.Key, kv => have.GetValueOrDefault(kv.Key));
        var short_ = new List<AircraftClass>();
        while (short_.Count < count)
        {
            // Lowest fill ratio wins, with ties going to the lower class. Worked: A wants 4 and
            // holds 1 (0.25), B wants 2 and holds 0 (0), so B goes first; then B holds 1 (0.5), so
            // A comes next. A class can be picked more than once, and the result may be shorter
            // than count.
            var under = wanted.Keys.Where(k => holding[k] < wanted[k]).OrderBy(k => (double)holding[k] / wanted[k]).ThenBy(k => k).ToList();
            if (under.Count == 0) break; // every class holds its share already
            short_.Add(under[0]);
            holding[under[0]]++;
        }
        return short_;
    }

    /// <summary>How much an event lifts a region's postings: a multiplier, 1 for none.</summary>
    public static double EventBoost(double importance, EventTripOptions o) =>
        o.RegionBoostPerImportance > 0 ? Math.Min(o.MaxRegionBoost <= 0 ? 1 : o.MaxRegionBoost, 1 + o.RegionBoostPerImportance * importance) : 1;

    /// <summary>What it is where the region stands: the longitude puts the instant at its own clock.</summary>
    public static int LocalHour(DateTime utc, double longitude)
    {
        // Each 15 degrees of longitude is one hour. Worked: 22:00 UTC at -120 gives 14, at +45
        // gives 25 % 24 = 1, and 02:00 at -75 gives -3, which becomes 21.
        double h = (utc.TimeOfDay.TotalHours + longitude / 15) % 24;
        // The trailing modulo keeps the result in 0..23 when adding 24 to a tiny negative rounds
        // to exactly 24.
        return (int)Math.Floor(h < 0 ? h + 24 : h) % 24;
    }

    /// <summary>A region's postings expected in an interval: its size's hourly rate at its scale and supply, weighted by the local hour and the optional factor, summed over each hour the interval covers.</summary>
    public static double ExpectedPosts(RegionSize size, DateTime fromUtc, DateTime toUtc, double longitude, MarketOptions o, int companies = 0, Func<DateTime, double>? factor = null)
    {
        // A size missing from PostsPerHour gives a rate of zero, and the method then returns 0.
        double rate = o.PostsPerHour.GetValueOrDefault(size.ToString()) * o.ScalePercent / 100.0 * SupplyFactor(companies, o);
        if (rate <= 0 || toUtc <= fromUtc) return 0;
        double sum = 0;
        for (var h = fromUtc; h < toUtc;)
        {
            // Next is the top of the following hour, found by dropping the ticks past the hour, so
            // slices end on hour boundaries. Worked: 10:20 to 12:10 makes slices of 40, 60 and 10
            // minutes.
            var next = new DateTime(h.Ticks - h.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc).AddHours(1);
            if (next > toUtc) next = toUtc;
            // The hour shape is used only when it has exactly 24 entries, indexed by the local
            // hour at the slice start; otherwise every hour weighs 1.
            double shape = o.HourShape.Count == 24 ? o.HourShape[LocalHour(h, longitude)] : 1;
            // The optional factor is sampled at each slice's start and weighted by that slice's
            // length in hours.
            sum += rate * shape * (factor?.Invoke(h) ?? 1) * (next - h).TotalHours;
            h = next;
        }
        return sum;
    }

    /// <summary>The chance that someone on the board takes a job within a window of hours, by its payout against demand and the market, and by how soon it is due.</summary>
    public static double TakeChance(Trip job, double hours, DateTime nowUtc, MarketOptions o)
    {
        if (hours <= 0) return 0;
        // Worked: a PayoutPercent of 1.2 gives 120; with demand and market both 100 the ratio is
        // 120, so perHour is NpcTakePercentPerHour / 100 times 1.2 raised to PayoutTakePower. A
        // missing or non-positive demand or market counts as 100.
        double payout = (double)job.PayoutPercent * 100;
        double market = job.DemandPercent is { } demand && demand > 0 ? (double)demand : 100;
        double marketPercent = job.MarketPercent is { } level && level > 0 ? (double)level : 100;
        double ratio = payout / market * 100 / marketPercent;
        double perHour = o.NpcTakePercentPerHour / 100 * Math.Pow(ratio / 100, o.PayoutTakePower);
        // A deadline job counts from the end of its window, any other from its start.
        var dueInHours = (job.IsDeadlineJob ? job.DepartureWindowEndUtc : job.DepartureWindowStartUtc) - nowUtc;
        double h = dueInHours.TotalHours;
        // Short notice is tested first, so a job already past due (negative hours) also takes the
        // short-notice factor; the far-out factor applies only when FarOutHours is positive.
        if (h < o.ShortNoticeHours) perHour *= o.ShortNoticeTakeFactor;
        else if (o.FarOutHours > 0 && h > o.FarOutHours) perHour *= o.FarOutTakeFactor;
        perHour = Math.Min(perHour, o.MaxTakePercentPerHour / 100);
        // Independent hours compound, and fractional windows are allowed. Worked: 10% per hour
        // over 3 hours gives 1 - 0.9^3 = 0.271.
        return 1 - Math.Pow(1 - perHour, hours);
    }

    /// <summary>A whole count with that expected value: Knuth's under thirty, the normal approximation above it.</summary>
    public static int Poisson(double mean, Random random)
    {
        if (mean <= 0) return 0;
        if (mean > 30)
        {
            // Box–Muller: u lies in (0, 1], so its logarithm is finite.
            double u = 1 - random.NextDouble(), v = random.NextDouble();
            double n = Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v);
            // The normal draw is rounded and clamped so the count never goes below zero.
            return Math.Max(0, (int)Math.Round(mean + n * Math.Sqrt(mean)));
        }
        double limit = Math.Exp(-mean);
        int k = 0;
        // Uniform draws are multiplied until the product falls to e^-mean or below, counting the
        // steps; with mean 2 the limit is about 0.135.
        for (double p = random.NextDouble(); p > limit; p *= random.NextDouble()) k++;
        return k;
    }

    /// <summary>
    /// Each '#' becomes any digit, '%' a digit 1–9 and '@' a letter, and every other character is
    /// copied, so "N%##@" can give "N472K".
    /// </summary>
    public static string Registration(string pattern, Random random)
    {
        // N-series registrations draw from the letters without I and O.
        string letters = pattern.StartsWith('N') ? NNumberLetters : Letters;
        return string.Concat(pattern.Select(c => c switch
        {
            '#' => (char)('0' + random.Next(10)),
            '%' => (char)('1' + random.Next(9)), // a digit that is never zero
            '@' => letters[random.Next(letters.Length)],
            _ => c,
        }));
    }

    /// <summary>
    /// Halves round away from zero, so Of(5, 50) gives 3 rather than banker's 2.
    /// </summary>
    internal static int Of(int of, double percent) => (int)Math.Round(of * percent / 100.0, MidpointRounding.AwayFromZero);

}
