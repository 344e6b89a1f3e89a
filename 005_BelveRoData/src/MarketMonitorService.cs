/*
 * Builds a market-monitor report from the save database by reading the market snapshots, posted
 * jobs, claim records and active company aircraft in a window that ends now and reaches back the
 * requested number of hours. ReportAsync (MarketMonitorService.Report.cs) drives the work: it takes the
 * books' figures from LoadAsync and the companies' from ReadAsync, folds the snapshots into per-class
 * rows and summary figures, passes them to Series for the chart and to Observations for the
 * plain-English judgements, and finally awaits RhythmsAsync for the regional, weekday and hour
 * data. The two region lookups read the regions CSV
 * once and keep the result in instance fields. The constants decide when a figure becomes a
 * warning.
 */
using System.Text.Json;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// Assesses the live job market: who booked the open-market work, how long claims waited,
/// whether the boards keep up with their targets and how busy the NPC fleets are.
/// </summary>
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    /// <summary>
    /// A fixed en-US culture, so percentages and decimals use the same separators whatever the host
    /// culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Us =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    private static readonly string[] CompanyRows = ["Company"];

    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly CharterOptions _options;
    /// <summary>
    /// When this is null, ReportAsync reads the system clock.
    /// </summary>
    private readonly TimeProvider? _time;
    /// <summary>
    /// When this is null or its CSV path does not exist, both region lookups return an empty map
    /// and cache it.
    /// </summary>
    private readonly CharterDataFiles? _files;
    private readonly Core.Operators.OperatorOptions? _operatorBooks;
    private readonly CharterBoardService? _board;
    private readonly Core.Market.WorldFiguresOptions? _worldFigures;
    private readonly Core.Clients.ClientMoneyOptions? _money;
    /// <summary>
    /// These caches are filled on the first call to RegionSizes or RegionNames and are never
    /// cleared, so the CSV is read at most once per instance.
    /// </summary>
    private IReadOnlyDictionary<string, RegionSize>? _sizes;
    private IReadOnlyDictionary<string, string>? _names;

    public MarketMonitorService(
        IDbContextFactory<SaveDbContext> saveFactory, CharterOptions options,
        TimeProvider? time = null, CharterDataFiles? files = null, Core.Operators.OperatorOptions? operatorBooks = null,
        CharterBoardService? board = null, Core.Market.WorldFiguresOptions? worldFigures = null,
        Core.Clients.ClientMoneyOptions? money = null)
    {
        this._saveFactory = saveFactory;
        this._options = options;
        this._time = time;
        this._files = files;
        this._operatorBooks = operatorBooks;
        this._board = board;
        this._worldFigures = worldFigures;
        this._money = money;
    }

    /// <summary>
    /// The number of top-scoring regions that RhythmAsync keeps.
    /// </summary>
    private const int RhythmRegions = 8;
    /// <summary>
    /// Observations warns when the NPC share of ended open-market jobs reaches this percentage.
    /// </summary>
    private const double NpcHeavyPercent = 75.0;
    private const double ExpiredStalePercent = 50.0;
    /// <summary>
    /// An NPC take counts as quick if it happens within this many hours of posting. Observations
    /// also warns when the average NPC wait falls below it.
    /// </summary>
    private const double QuickTakeHours = 6.0;
    /// <summary>
    /// Observations warns when the board holds less than this percentage of its target.
    /// </summary>
    private const double LowFillPercent = 80.0;
    /// <summary>
    /// This threshold is used twice: once for a class's NPC share and once for the share of NPC
    /// contractor aircraft that are away from base.
    /// </summary>
    private const double BusyFleetPercent = 90.0;
    /// <summary>
    /// The least number of ended jobs, or NPC takes, before any share is judged. It applies to the
    /// whole market and to each class.
    /// </summary>
    private const int MinEnded = 20;
    /// <summary>
    /// A sold job farther than this counts as long haul. A job of exactly 3500 nm counts as short.
    /// </summary>
    private const int LongHaulNm = 3500;

    /// <summary>
    /// The region id-to-name map is built once. If an id is repeated, the first row's name is kept.
    /// </summary>
    private IReadOnlyDictionary<string, string> RegionNames()
    {
        if (_names is not null)
        {
            return _names;
        }

        var hub = this._files?.RegionsCsv;
        if (hub is null || !File.Exists(hub))
        {
            return this._names = new Dictionary<string, string>();
        }

        // The reader is disposed when the method returns, which is after ToDictionary has read
        // every row.
        using var reader = new StreamReader(hub);
        return this._names = AirportTierRules.ParseRegions(reader)
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);
    }

    /// <summary>
    /// The region id-to-size map is built once. Unlike RegionNames, this map does not group by id,
    /// so a repeated id makes ToDictionary throw.
    /// </summary>
    private IReadOnlyDictionary<string, RegionSize> RegionSizes()
    {
        if (_sizes is not null)
        {
            return _sizes;
        }

        var hub = this._files?.RegionsCsv;
        if (hub is null || !File.Exists(hub))
        {
            return this._sizes = new Dictionary<string, RegionSize>();
        }

        using var reader = new StreamReader(hub);
        return this._sizes = AirportTierRules.ParseRegions(reader).ToDictionary(r => r.Id, r => r.Size);
    }

    private const int MaxPoints = 96;

    /// <summary>
    /// Per stretch between runs: the board's posting, NPC-take and expiry rates and the claims
    /// accepted, each per hour. Long windows are bucketed down to 96 columns (means - a plot,
    /// not a count).
    /// </summary>
    private static List<MonitorPoint> Series(
        List<(MarketSnapshot Run, Dictionary<AircraftClass, MarketClassCounts> Counts)> runs,
        List<Claim> claims)
    {
        var series = new List<MonitorPoint>();
        if (runs.Count == 0)
        {
            return series;
        }

        // Runs per bucket, rounded up. For example, 200 runs give 3 per bucket and 67 points, and
        // 96 or fewer runs give one point each.
        var per = (int)Math.Ceiling(runs.Count / (double)MaxPoints);
        // The first bucket starts at the first run's time minus the hours that run covered.
        var start = runs[0].Run.TakenUtc.AddHours(-runs[0].Run.Hours);
        for (int i = 0; i < runs.Count; i += per)
        {
            var bucket = runs.Skip(i).Take(per).ToList();
            var end = bucket[^1].Run.TakenUtc;
            double fromMoment = (end - start).TotalHours;
            // The span has a floor of 0.25 h, so runs with equal timestamps do not divide by zero.
            double h = Math.Max(0.25, fromMoment);
            // A claim counts when it was accepted after the bucket start and up to its end. A null
            // acceptance time never compares true.
            int accepted = claims.Count(c => c.AcceptedUtc > start && c.AcceptedUtc <= end);
            series.Add(new MonitorPoint(
                end,
                bucket[^1].Run.OpenMarket,
                bucket[^1].Run.OpenGigs,
                bucket.Average(k => k.Counts.Values.Sum(_ => _.Posted)) / h,
                bucket.Average(k => k.Counts.Values.Sum(_ => _.NpcTaken)) / h,
                bucket.Average(k => k.Counts.Values.Sum(_ => _.Expired)) / h,
                accepted / h));
            // Each bucket starts where the previous one ended, so buckets do not overlap.
            start = end;
        }

        return series;
    }

    /// <summary>
    /// Class names that do not parse as an AircraftClass are dropped, and the parse is
    /// case-sensitive. A JSON null becomes an empty map.
    /// </summary>
    private static Dictionary<AircraftClass, MarketClassCounts> Counts(string json) =>
        (JsonSerializer.Deserialize<Dictionary<string, MarketClassCounts>>(json) ?? [])
        .Where(kv => Enum.TryParse<AircraftClass>(kv.Key, out _))
        .ToDictionary(kv => Enum.Parse<AircraftClass>(kv.Key), kv => kv.Value);

    private static string Name(AircraftClass c)
    {
        // The display name must not be empty, because the first character is indexed.
        var name = ClassProfiles.DisplayName(c);
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>The plain-English read of the numbers - the judgement this report exists to make.</summary>
    private static List<MonitorObservation> Observations(
        IReadOnlyList<MonitorClassRow> classes,
        int ended, int npc, int expired, int claimed, double waited, int quick,
        int openMarket, MarketSnapshot? last, int fleet, int busy,
        IReadOnlyList<double> scales, bool demandOn)
    {
        // Rounds to a whole percent. Every caller below first makes sure the whole is above zero.
        string P(double part, double whole) => (100.0 * part / whole).ToString("0", Us);
        var notes = new List<MonitorObservation>();
        // With no snapshot there is nothing to judge, so the only note is this info note.
        if (last is null)
        {
            notes.Add(new MonitorObservation("Info", "The market hasn't run since the monitor began: its counts start with the next world tick."));
            return notes;
        }

        // At most one of these four market notes is added. For example, 30 NPC takes of 40 ended
        // is 75%, which gives the NPC-heavy warning. If NPC were at 50% and expired at 50%, the
        // stale warning would be given.
        if (ended < MinEnded)
        {
            notes.Add(new MonitorObservation("Info", $"Only {ended} open-market jobs ended in this window: too few to judge the NPC operators yet."));
        }
        else if (100.0 * npc / ended >= NpcHeavyPercent)
        {
            notes.Add(new MonitorObservation("Warn", $"NPC operators booked {P(npc, ended)}% of the open-market jobs that ended (companies {P(claimed, ended)}%, expired {P(expired, ended)}%): little left for players. Market.NpcTakePercentPerHour sets their pace."));
        }
        else if (100.0 * expired / ended >= ExpiredStalePercent)
        {
            notes.Add(new MonitorObservation("Warn", $"{P(expired, ended)}% of the open-market jobs that ended expired unbooked: stale boards. NPC operators could book more (Market.NpcTakePercentPerHour)."));
        }
        else
        {
            notes.Add(new MonitorObservation("Good", $"Of the open-market jobs that ended, NPC operators booked {P(npc, ended)}%, companies {P(claimed, ended)}%, and {P(expired, ended)}% expired."));
        }

        // Total NPC wait hours divided by NPC takes. For example, 100 h over 25 takes is 4.0 h,
        // which is below 6, so the note is added.
        if (npc >= MinEnded && waited / npc < QuickTakeHours)
        {
            notes.Add(new MonitorObservation("Warn", $"NPC operators booked jobs {waited / npc:0.0} h after posting on average, {P(quick, npc)}% within {QuickTakeHours:0} h: short-notice work rarely reaches players."));
        }

        // For example, 700 open jobs against a target of 1000 is 70%, which gives a warning. A
        // target of 0 skips the check.
        if (last.Target > 0 && 100.0 * openMarket / last.Target < LowFillPercent)
        {
            notes.Add(new MonitorObservation("Warn", $"The boards hold {P(openMarket, last.Target)}% of their target ({openMarket:N0} of {last.Target:N0}): postings aren't keeping up."));
        }

        // Each class is judged on its own and needs at least 20 ended jobs. A null share never
        // matches the pattern.
        foreach (var c in classes.Where(r => r.NpcTaken + r.Claimed + r.Expired >= MinEnded && r.NpcSharePercent is >= BusyFleetPercent))
        {
            notes.Add(new MonitorObservation("Warn", $"{Name(c.Class)}: NPC operators booked {c.NpcSharePercent:0}% of the jobs that ended."));
        }

        if (fleet > 0 && 100.0 * busy / fleet >= BusyFleetPercent)
        {
            notes.Add(new MonitorObservation("Warn", "NPC fleets are " + P(busy, fleet) + "% busy: few idle aircraft are left for freelance gigs."));
        }

        // The last scale is taken as the top. A region counts when it is within 0.5 of that value
        // and above 100. For example, the scales 100, 120, 120 and 119.6 give 3 of 4, which is at
        // least half, so the note is added.
        if (demandOn && scales.Count > 0)
        {
            var atTop = scales.Count(s => s >= scales[^1] - 0.5 && s > 100);
            if (atTop * 2 >= scales.Count)
            {
                notes.Add(new MonitorObservation("Info", $"Payouts are at their top ({scales[^1]:0}%) in {atTop} of {scales.Count} regions: few players fly there yet."));
            }
        }

        return notes;
    }

    /// <summary>
    /// Percent with no whole: an em dash, never a false zero%.
    /// </summary>
    internal static string Percent(double part, double whole) =>
        whole > 0 ? (100.0 * part / whole).ToString("0", Us) + "%" : "–";

    /// <summary>
    /// The share of every key in the given order - zeros included, so no bar goes missing.
    /// </summary>
    internal static IReadOnlyList<MonitorBar> Bars<T>(IEnumerable<T> keys, IReadOnlyList<T> all, Func<T, string> label)
        where T : notnull
    {
        // Keys missing from the list still add to the total but get no bar. The total has a floor
        // of 1, so empty input gives all-zero bars. For example, Mon, Mon, Tue over seven days
        // gives 66.7, 33.3 and five zeros.
        var counts = keys.GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
        int total = Math.Max(1, counts.Values.Sum());
        var bars = new List<MonitorBar>();
        bars.AddRange(all.Select(k => new MonitorBar(label(k), Math.Round(100.0 * counts.GetValueOrDefault(k) / total, 1))));
        return bars;
    }

    /// <summary>
    /// Uses the first three letters of the enum name.
    /// </summary>
    internal static string DayName(DayOfWeek d) => d.ToString()[..3];

    internal static string HourName(int h) => h.ToString("00", Us);

    internal static string Spread(IEnumerable<double> values)
    {
        // The middle element is at Count/2, which is the upper middle for an even count: the
        // values 1 to 4 give 3. An empty input throws.
        var sorted = values.Order().ToList();
        return $"{sorted[sorted.Count / 2].ToString("0.00", Us)} median, {sorted[0].ToString("0.00", Us)} to {sorted[^1].ToString("0.00", Us)}";
    }

    /// <summary>
    /// Nulls are dropped first. Only an input with no values returns null; otherwise it returns the
    /// upper middle, as in Spread.
    /// </summary>
    internal static double? Median(IEnumerable<double?> values) =>
        values.OfType<double>().Order().ToList() is var sorted && sorted.Count == 0
            ? null
            : sorted[sorted.Count / 2];

    /// <summary>
    /// The class, gig flag and acceptance time of a claim. Series uses the time to count
    /// acceptances per bucket.
    /// </summary>
    private sealed record Claim(AircraftClass Class, bool IsGig, DateTime? AcceptedUtc);

    private sealed record OpenJob(AircraftClass Class, bool IsGig, decimal Price, double Hours, double DistanceNm);
}
