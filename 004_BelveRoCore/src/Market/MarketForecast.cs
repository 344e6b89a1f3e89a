/*
 * Builds a per-day demand forecast for one region and turns it into bands a player can read. Week
 * takes the region's facts and the rules, and walks each civil day at the region's longitude. For
 * each day it computes expected jobs with event lift, the same without events, and a flat
 * baseline. It then splits the result across aircraft groups and attaches reasons. Of compares
 * each day's expected figures with the usual ones and bands them. The methods keep no state
 * between calls, so the same inputs always give the same forecast.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

/*
 * MarketForecast.cs -- turns the model into the numbers the player reads.
 *
 * A pure function from world facts to expected demand, no state, nothing to
 * age out.  For each region and date it says how big the sky will be next
 * week, once by group of aircraft, then why, and compares that with what a
 * week like it usually brings.
 */

namespace BelveRo.Core.Market;

public static class MarketForecast
{
    /// <summary>
    /// Shared text: the client-dates reason starts with ClientDatesLine, and Lean joins it or an
    /// event line to a lowercased group name.
    /// </summary>
    public const string ClientDatesLine = "Clients' own dates";
    public const string Lean = ", most for ";

    /// Days an event's lift is averaged over.
    public static double LiftWindowDays(EventTripOptions o) =>
        Math.Max(1, Math.Max(o.WindowDays, o.BoostWindowDays));

    /// <summary>
    /// Returns one ForecastFigures per day, at least one day, starting with the region's local
    /// today.
    /// </summary>
    public static IReadOnlyList<ForecastFigures> Week(
        ForecastInputs x, ForecastRules r, DateTime nowUtc)
    {
        // Local and Unspecified kinds are both rejected, because every window below is built in
        // UTC.
        if (nowUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Time must be UTC.", nameof(nowUtc));

        var o = r.Forecast;
        var rhythm = r.Rhythm;
        int days = Math.Max(1, o.Days);
        // civil days at this region by its own clock
        TimeSpan offset = TimeSpan.FromHours(x.Longitude / WorldRhythm.DegreesPerHour);
        DateOnly today = DateOnly.FromDateTime(WorldRhythm.Local(nowUtc, x.Longitude));
        var groups = Groups(o);
        IReadOnlyDictionary<AircraftClass, int>? history = x.History;
        // Counted history decides the group shares when it has any entries; otherwise the open
        // board stands in for it.
        var shares = BaseShares(history is { Count: > 0 } ? history : x.OpenBoard,
            r.ClassPrior, o);

        // the model, asked at a point in time
        double window = LiftWindowDays(r.EventTrips);
        // Cache keyed by the start date and the date one lift window later. Every instant that
        // maps to the same pair reuses one event list and one boost.
        var counted = new Dictionary<(DateOnly, DateOnly),
            (double Importance, IReadOnlyList<ForecastEvent> On)>();
        (double Importance, IReadOnlyList<ForecastEvent> On) Counted(DateTime t)
        {
            var key = (DateOnly.FromDateTime(t), DateOnly.FromDateTime(t.AddDays(window)));
            if (!counted.TryGetValue(key, out var c))
            {
                // An event counts if its inclusive days overlap the span, so an event ending the
                // day before the key's start is left out.
                var on = x.Events.Where(e => e.FirstDay <= key.Item2 && e.LastDay >= key.Item1).ToList();
                counted[key] = c = (WorldMarket.EventBoost(on.Sum(e => e.Importance), r.EventTrips), on);
            }
            return c;
        }
        double SeasonAt(DateTime t) =>
            rhythm.SeasonsOn ? WorldRhythm.SeasonAt(x.SeasonProfile, t, x.Longitude) : 1.0;
        // Without events, 1.0 takes the place of the event boost, so season and the regional index
        // still apply.
        double Lift(DateTime t, bool events) =>
            WorldRhythm.Lift(events ? Counted(t).Importance : 1.0, SeasonAt(t),
                WorldRhythm.Index(x.RegionId, t, rhythm), rhythm);
        double Expected(DateTime from, DateTime to, Func<DateTime, double> factor) =>
            WorldMarket.ExpectedPosts(x.Size, from, to, x.Longitude, r.Market, x.Companies, factor);
        double Rhythm(DateTime t) =>
            WorldRhythm.PostingFactor(t, x.Longitude, x.Country, rhythm, x.Holidays);

        // expectation for each civil day at the region
        var dayRange = Enumerable.Range(0, days).Select(d =>
        {
            var date = today.AddDays(d);
            // Local midnight expressed in UTC: an offset of +2 hours puts the day's start at 22:00
            // UTC the previous day.
            DateTime from = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) - offset;
            return (Date: date, From: from, To: from.AddDays(1));
        }).ToList();
        // expected and usual differ only in the event boost; the gap between them is what the day
        // owes to events.
        var expected = dayRange.Select(s => Expected(s.From, s.To, t => Rhythm(t) * Lift(t, true))).ToList();
        var usual = dayRange.Select(s => Expected(s.From, s.To, t => Rhythm(t) * Lift(t, false))).ToList();
        // Client dates are given out with the event-lifted expectation, so they cap at a share of
        // that figure.
        var byDay = DatesByDay(x.Dates,
            dayRange.Select(s => (s.From, s.To)).ToList(), expected,
            r.DatesMaxSharePercent, nowUtc);

        var week = new List<ForecastFigures>(days);
        for (int d = 0; d < days; d++)
        {
            var (date, from, to) = dayRange[d];
            // A constant factor of 1 drops both the posting rhythm and the lift, giving the flat
            // figure each day is compared with.
            double rhythm0 = Expected(from, to, _ => 1.0);

            // posting's share, by how much of this day the event accounts for
            var mid = from.AddHours(12);
            // Events are taken from midday, which sets which events the reasons and the group
            // split name for this day.
            var on = Counted(mid).On;
            double importance = on.Sum(e => e.Importance);
            var clientDates = byDay[d];
            // Jobs booked on clients' own dates come out of the expectation first; the rest is
            // split between events and the plain rhythm.
            double clients = Math.Max(0, expected[d] - clientDates.Count);
            // The event part is the relative gain over usual, applied to the remaining jobs. For
            // example, expected 10, usual 8 and 2 client dates give 8 × 2/10 = 1.6 event jobs and
            // 6.4 plain ones. A day below usual gets none.
            double eventPart = expected[d] > 0
                ? clients * Math.Max(0, expected[d] - usual[d]) / expected[d] : 0;
            double plain = clients - eventPart;

            var byGroup = new Dictionary<string, double>();
            var plainByGroup = new Dictionary<string, double>();
            foreach (var g in groups)
            {
                double share = shares.GetValueOrDefault(g.Key);
                // Each event takes the event part by its share of total importance and spreads it
                // by its tier's mix. Client dates count whole in their own group, and dates whose
                // class has no group land in no group.
                byGroup[g.Key] = plain * share
                               + (importance <= 0 ? 0
                                     : on.Sum(e => eventPart * e.Importance / importance
                                                   * EventShare(e.Tier, g.Key, shares, o)))
                               + clientDates.Count(c => GroupOf(c.Class, o) == g.Key);
                plainByGroup[g.Key] = rhythm0 * share;
            }

            week.Add(new ForecastFigures(date, from, to, expected[d], rhythm0,
                byGroup, plainByGroup, clientDates.Count,
                Reasons(x, r, date, mid, on, Lift(mid, true), Lift(mid, false),
                    clientDates, groups, shares)));
        }
        return week;
    }

    /// Folds figures into what a player sees: the band each day lands in
    /// against a usual week, overall and for each group.
    public static RegionForecast Of(string regionId, string regionName,
        IReadOnlyList<ForecastFigures> week, IReadOnlyList<string> notes,
        ForecastOptions o)
    {
        var days = new List<ForecastDay>();
        days.AddRange(week.Select(d =>
        {
            // Ratio falls back to 1 when usual is not positive, so such days band as the zero-edge
            // count for a ratio of 1.
            var ratio = Ratio(d.Expected, d.Usual);
            var band = Band(ratio, o.BandEdges);
            var byClass = new List<ForecastGroupBand>();
            // Groups with no usual jobs are skipped, so a day's group list may be shorter than the
            // configured groups.
            byClass.AddRange(Groups(o).Where(g => d.UsualByGroup.GetValueOrDefault(g.Key) > 0)
                .Select(g => new ForecastGroupBand(g.Key, g.Name,
                    Band(Ratio(d.ExpectedByGroup.GetValueOrDefault(g.Key), d.UsualByGroup[g.Key]),
                        o.BandEdges))));
            return new ForecastDay(d.Date, band, byClass, d.Reasons);
        }));
        return new RegionForecast(regionId, regionName, days, notes);
    }

    /// the expected figures over the usual ones; 1 when there is no usual
    /// figure to compare with.
    public static double Ratio(double expected, double usual) =>
        usual <= 0 ? 1.0 : expected / usual;

    /// which band the ratio sits in: each edge the ratio reaches moves it one
    /// band up, to at most the fourth.
    public static ForecastBand Band(double ratio, IReadOnlyList<double> edges) =>
        edges.Count == 0 ? ForecastBand.Usual
            : (ForecastBand)Math.Min(edges.Count(e => ratio >= e), 3);

    /// which group a class counts in.
    public static string? GroupOf(AircraftClass c, ForecastOptions o)
    {
        // Classes are matched by their rate key. The first group with a non-empty key that lists
        // it wins, and a class in no group gives null.
        string key = ClassProfiles.RateKey(c);
        return o.ClassGroups.FirstOrDefault(g => g.Key.Length > 0 && g.Classes.Contains(key))?.Key;
    }

    /// the share each group takes: the counted jobs, filled out by the prior
    /// weighted as PriorJobs jobs.
    public static IReadOnlyDictionary<string, double> BaseShares(
        IReadOnlyDictionary<AircraftClass, int> counts,
        IReadOnlyDictionary<string, double> prior, ForecastOptions o)
    {
        var groups = Groups(o);
        if (groups.Count == 0)
            return new Dictionary<string, double>();
        // Prior weights are summed per group, with negatives treated as zero. When they all sum to
        // zero, every group gets an equal share.
        var priorOf = groups.ToDictionary(g => g.Key,
            g => g.Classes.Sum(j => Math.Max(0, prior.GetValueOrDefault(j))));
        double priorTotal = priorOf.Values.Sum();
        var priorShare = groups.ToDictionary(g => g.Key,
            g => priorTotal > 0 ? priorOf[g.Key] / priorTotal : 1.0 / groups.Count);
        var counted = groups.ToDictionary(g => g.Key, _ => 0.0);
        foreach (var (c, n) in counts)
            if (n > 0 && GroupOf(c, o) is { } g) counted[g] += n;
        double total = counted.Values.Sum();
        double weight = Math.Max(0, o.PriorJobs);
        if (total + weight <= 0)
            return priorShare;
        // Shares sum to one. With prior shares 0.75/0.25, counts 2/0 and PriorJobs 4, group A gets
        // (2+3)/6 ≈ 0.83 and B gets (0+1)/6 ≈ 0.17.
        return groups.ToDictionary(g => g.Key, g => (counted[g.Key] + weight * priorShare[g.Key])
                                                    / (total + weight));
    }

    /// the clients' dates each day takes, earliest start first, up to a share
    /// of that day's expectation.
    public static IReadOnlyList<IReadOnlyList<ForecastDate>> DatesByDay(
        IReadOnlyList<ForecastDate> dates, IReadOnlyList<(DateTime From, DateTime To)> days,
        IReadOnlyList<double> expected, double maxSharePercent, DateTime nowUtc)
    {
        // Dates already past their last moment are dropped. The rest are sorted by start, which
        // the per-day Take relies on for earliest first.
        var pool = dates.Where(d => d.LastMomentUtc > nowUtc).OrderBy(d => d.StartUtc).ToList();
        var byDay = new List<IReadOnlyList<ForecastDate>>(days.Count);
        for (int d = 0; d < days.Count; d++)
        {
            var (from, to) = days[d];
            // A zero or negative percent gives no dates. Rounding is away from zero, so an
            // expectation of 7.5 at 20% gives a cap of 2.
            int cap = maxSharePercent <= 0 ? 0
                : (int)Math.Round(expected[d] * Math.Min(100, maxSharePercent) / 100,
                    MidpointRounding.AwayFromZero);
            // A date fits a day if it can be posted before the day ends and is still open after it
            // starts.
            var its = pool.Where(x => x.PostAtUtc < to && x.LastMomentUtc > from).Take(cap).ToList();
            // Removing taken dates keeps each date on at most one day.
            foreach (var x in its) pool.Remove(x);
            pool.RemoveAll(x => x.LastMomentUtc <= to);   // no later day can take them
            byDay.Add(its);
        }
        return byDay;
    }

    /// <summary>
    /// Empty keys are skipped here just as GroupOf skips them, so shares and group lookups agree.
    /// </summary>
    private static List<ForecastClassGroup> Groups(ForecastOptions o) =>
        o.ClassGroups.Where(g => g.Key.Length > 0).ToList();

    /// the share of an event's jobs a group takes.  A tier the options know
    /// splits them by its own mix; otherwise the base shares apply.
    private static double EventShare(string? tier, string group,
        IReadOnlyDictionary<string, double> shares, ForecastOptions o)
    {
        // A tier mix is used only if it has positive weight. The group's part is divided by that
        // positive total, and a missing group counts as zero.
        if (tier is { Length: > 0 } &&
            o.EventClassShares.TryGetValue(tier, out var mix) &&
            mix.Values.Where(v => v > 0).Sum() is var total and > 0)
            return Math.Max(0, mix.GetValueOrDefault(group)) / total;
        return shares.GetValueOrDefault(group);
    }

    /// every thing that moves the day off a plain week, largest first, each
    /// with the number it moves the week by.
    private static IReadOnlyList<string> Reasons(ForecastInputs x, ForecastRules r,
        DateOnly date, DateTime mid, IReadOnlyList<ForecastEvent> on,
        double liftWith, double liftWithout,
        IReadOnlyList<ForecastDate> dates, IReadOnlyList<ForecastClassGroup> groups,
        IReadOnlyDictionary<string, double> shares)
    {
        var o = r.Forecast;
        var b = r.Rhythm;
        // Threshold as a fraction: 5 percent becomes 0.05. An event, weekly or holiday line needs
        // at least this much effect to show.
        double from = o.ReasonFromPercent / 100.0;
        // group, weight, text
        var lines = new List<(int Group, double By, string Text)>();

        // regional events: how much they add, and which types they draw
        double importance = on.Sum(e => e.Importance);
        // The lift from events, as a fraction over the lift without them, is shared among the
        // day's events by importance.
        double liftPart = liftWithout > 0 ? liftWith / liftWithout - 1 : 0;
        foreach (var e in on.OrderByDescending(e => e.Importance)
                     .ThenBy(e => e.Name, StringComparer.Ordinal))
        {
            double by = importance > 0 ? liftPart * e.Importance / importance : 0;
            if (by >= from) lines.Add((0, by, EventLine(e, by, groups, shares, o)));
        }

        // the weekly rhythm, the holiday itself, then the clients' dates
        double weekly = WorldRhythm.PostingFactor(mid, x.Longitude, x.Country, b);
        // Called without holidays, this isolates the weekday effect. The holiday line below
        // divides it back out.
        if (Math.Abs(weekly - 1) >= from)
            lines.Add((0, Math.Abs(weekly - 1),
                WeekPart(WorldRhythm.KindAt(mid, x.Longitude, x.Country, b.Week)) + ": " + BusyMonth.Signed(weekly)));
        double holiday = weekly > 0
            ? WorldRhythm.PostingFactor(mid, x.Longitude, x.Country, b, x.Holidays) / weekly : 1;
        if (Math.Abs(holiday - 1) >= from)
            lines.Add((0, Math.Abs(holiday - 1),
                (x.HolidayNames.GetValueOrDefault(date) ?? "A public holiday") +
                ": offices closed, " + BusyMonth.Signed(holiday)));
        if (dates.Count > 0)
        {
            // Dates in no group are ignored. A group is named only if it holds more than half of
            // all dates.
            var most = dates.GroupBy(d => GroupOf(d.Class, o)).Where(g => g.Key != null)
                .MaxBy(g => g.Count());
            var onGroup = most != null && most.Count() * 2 > dates.Count
                ? groups.FirstOrDefault(g => g.Key == most.Key)
                : null;
            string lean = onGroup != null ? Lean + Lower(onGroup.Name) : "";
            lines.Add((1, dates.Count, ClientDatesLine + lean));
        }

        // getaways in the days before a holiday
        if (b.HolidaysOn && x.Holidays is { Count: > 0 } hols)
        {
            // Looks forward from the next day, and only the nearest holiday within the window
            // gives a line.
            for (int d = 1; d <= b.Seasons.Holidays.LeisureBeforeDays; d++)
                if (hols.Contains(date.AddDays(d)))
                {
                    lines.Add((2, 0,
                        "Getaways before " + (x.HolidayNames.GetValueOrDefault(date.AddDays(d)) ??
                                              "a public holiday")));
                    break;
                }
        }
        if (b.HolidaysOn && b.Seasons.Holidays.School is { Enabled: true } school &&
            x.Holidays is HolidayDays { School: { } breaks } &&
            breaks.StartingWithin(date, school.LeisureBeforeDays) > 0)
            lines.Add((2, 0, "School holidays begin" +
                (x.Country is { Length: > 0 } c ? " in " + c : "") + ": family getaways"));

        var take = new List<string>();
        // Events, rhythm and holidays come first, by size of effect; then client dates; then
        // getaways, which have no size. MaxReasons cuts the list after this order.
        take.AddRange(lines.OrderBy(l => l.Group).ThenByDescending(l => l.By)
            .Take(Math.Max(0, o.MaxReasons)).Select(l => l.Text));
        return take;
    }

    private static string EventLine(ForecastEvent e, double move,
        IReadOnlyList<ForecastClassGroup> groups, IReadOnlyDictionary<string, double> shares,
        ForecastOptions o)
    {
        // The lean shown is the group whose event share most exceeds its base share, by over 5%,
        // with ties broken by key. Without a tier mix, every group's ratio is 1, so no lean shows.
        string tier = e.Tier is { Length: > 0 } ? $" ({e.Tier})" : "";
        // against the group's usual share: the group furthest above it, if
        // by more than five per cent
        var leaning = groups
            .Where(g => shares.GetValueOrDefault(g.Key) > 0)
            .Select(g => (Group: g, Over: EventShare(e.Tier, g.Key, shares, o) / shares[g.Key]))
            .Where(x => x.Over > 1.05)
            .OrderByDescending(x => x.Over).ThenBy(x => x.Group.Key, StringComparer.Ordinal)
            .FirstOrDefault().Group;
        string lean = leaning != null ? Lean + Lower(leaning.Name) : "";
        // The move is shown as a factor 1 + move through BusyMonth.Signed.
        return $"{e.Name}{tier}: {BusyMonth.Signed(1 + move)}{lean}";
    }

    /// <summary>
    /// Both weekend days share one label, and the last two working days share another; any other
    /// kind counts as midweek.
    /// </summary>
    private static string WeekPart(DayKind kind) => kind switch
    {
        DayKind.FirstWeekendDay or DayKind.LastWeekendDay => "Weekend",
        DayKind.FirstWorkDay => "Start of the working week",
        DayKind.PenultimateWorkDay or DayKind.LastWorkDay => "End of the working week",
        _ => "Midweek",
    };

    /// <summary>
    /// Lowercases only the first letter, and leaves a name unchanged if its second letter is
    /// uppercase or it has one character.
    /// </summary>
    private static string Lower(string name) =>
        name.Length > 1 && !char.IsUpper(name[1]) ? char.ToLowerInvariant(name[0]) + name[1..] : name;
}
