/*
 * Turns a UTC moment and a longitude into a local weekday and hour, classifies days against a
 * country's weekend, and uses that to weight and randomly draw departure times for each trip kind,
 * adjusted by holidays, holiday periods and school breaks. Monthly season profiles blend a
 * business table with the months of weighted seasonal places, and SeasonAt interpolates them
 * across month boundaries. A deterministic hash noise drives a world and a regional demand index,
 * which RatePercent turns into a bounded rate move. Given their options, the methods depend only
 * on their inputs, except the draws, which consume the passed Random.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

public static class WorldRhythm
{
    /// <summary>The degrees of longitude the sun crosses in an hour: the step of local time.</summary>
    public const double DegreesPerHour = 15;

    /// <summary>
    /// Local time comes from longitude alone at 15 degrees per hour, with no time zones or daylight
    /// saving; longitude 30 adds 2 hours, and -75 subtracts 5.
    /// </summary>
    public static DateTime Local(DateTime utc, double longitude) =>
        utc + TimeSpan.FromHours(longitude / DegreesPerHour);

    private static readonly IReadOnlySet<DayOfWeek> SaturdaySunday =
        new HashSet<DayOfWeek> { DayOfWeek.Saturday, DayOfWeek.Sunday };

    /// <summary>
    /// A named country with a non-empty configured list gets a new set built from those days; any
    /// other case gets Saturday and Sunday.
    /// </summary>
    public static IReadOnlySet<DayOfWeek> Weekend(string? country, RhythmWeekOptions o) =>
        country is { Length: > 0 } && o.WeekendByCountry.TryGetValue(country, out var days) && days.Count > 0
            ? days.ToHashSet()
            : SaturdaySunday;

    /// <summary>
    /// Classifies a day by its neighbours in the weekend set. With a Saturday–Sunday weekend,
    /// Saturday is FirstWeekendDay, Sunday LastWeekendDay, Monday FirstWorkDay, Friday LastWorkDay,
    /// Thursday PenultimateWorkDay, and Tuesday and Wednesday MidWorkDay. In a one-day weekend that
    /// day is LastWeekendDay.
    /// </summary>
    public static DayKind KindOf(DayOfWeek day, IReadOnlySet<DayOfWeek> weekend)
    {
        // Adding 7 keeps the modulo non-negative when shifting Sunday (0) back by one.
        DayOfWeek Shift(int by) => (DayOfWeek)(((int)day + by + 7) % 7);
        if (weekend.Contains(day))
            return weekend.Contains(Shift(+1)) ? DayKind.FirstWeekendDay : DayKind.LastWeekendDay;
        if (weekend.Contains(Shift(-1))) return DayKind.FirstWorkDay;
        if (weekend.Contains(Shift(+1))) return DayKind.LastWorkDay;
        return weekend.Contains(Shift(+2)) ? DayKind.PenultimateWorkDay : DayKind.MidWorkDay;
    }

    public static DayKind KindAt(DateTime utc, double longitude, string? country, RhythmWeekOptions o) =>
        KindOf(Local(utc, longitude).DayOfWeek, Weekend(country, o));

    /// Relative weight of a departure at this moment: the local day's posting coefficient,
    /// normalized so a full week averages 1. Flat when the table has no postings; on a
    /// weekday holiday it is raised by the holiday posting factor.
    public static double PostingFactor(DateTime utc, double longitude, string? country, RhythmOptions o,
        IReadOnlySet<DateOnly>? holidays = null)
    {
        if (!o.WeekOn || o.Week.PostingByDay.Count == 0) return 1.0;
        var weekend = Weekend(country, o.Week);
        // Averages the coefficient over all seven days, with missing kinds counting as 1, so
        // dividing by it gives a week average of 1. For example, 1.2 on five workdays and 0.5 on
        // two weekend days give a mean of 1.0, so a workday returns 1.2.
        var mean = Enum.GetValues<DayOfWeek>().Average(d =>
            o.Week.PostingByDay.GetValueOrDefault(KindOf(d, weekend).ToString(), 1.0));
        // A zero or negative mean would divide to infinity or flip signs.
        if (mean <= 0) return 1.0;
        var local = Local(utc, longitude);
        var factor = o.Week.PostingByDay.GetValueOrDefault(KindOf(local.DayOfWeek, weekend).ToString(), 1.0) / mean;
        // The boost applies only to holidays on local weekdays, matched on the local date; a
        // weekend holiday keeps the plain weekend factor.
        return o.HolidaysOn && holidays is { Count: > 0 } && !weekend.Contains(local.DayOfWeek)
               && holidays.Contains(DateOnly.FromDateTime(local))
            ? factor * o.Seasons.Holidays.PostingFactor
            : factor;
    }

    /// <summary>
    /// Gives a per-date multiplier for a departure kind. Executive and medical trips take the
    /// business factor on a holiday, times that of any containing period. Outbound leisure looks
    /// ahead for a holiday. Return leisure favours the day a run of days off ends and the last
    /// weekend day soon after a holiday. Sports and any other kind stay at 1.
    /// </summary>
    public static double HolidayFactor(DateOnly day, DepartureKind kind,
        IReadOnlySet<DateOnly> holidays, IReadOnlySet<DayOfWeek> weekend, RhythmOptions o)
    {
        // A day counts as off when it is a weekend day or a listed holiday.
        bool Off(DateOnly e) => weekend.Contains(e.DayOfWeek) || holidays.Contains(e);
        if (!o.HolidaysOn || !HasPull(holidays, o)) return 1.0;
        var h = o.Seasons.Holidays;
        switch (kind)
        {
            case DepartureKind.Executive:
            case DepartureKind.Medical:
                return (holidays.Contains(day) ? h.BusinessFactor : 1.0) * Period(day, holidays).Business;
            case DepartureKind.LeisureOut:
                // Because d starts at 1, a holiday on the day itself doesn't trigger the
                // before-factor. The larger of that factor and the school pull wins, and period
                // leisure factors aren't applied on this path.
                for (var d = 1; d <= h.LeisureBeforeDays; d++)
                    if (holidays.Contains(day.AddDays(d)))
                        return Math.Max(h.LeisureBeforeFactor, SchoolPull(day, kind, holidays, weekend, o));
                return SchoolPull(day, kind, holidays, weekend, o) * Period(day, holidays).Leisure;
            case DepartureKind.LeisureBack:
                // Matches the end of a run of days off: a holiday preceded by an off day and
                // followed by a working day, such as a Monday holiday after a Saturday–Sunday
                // weekend.
                if (holidays.Contains(day) && Off(day.AddDays(-1)) && !Off(day.AddDays(+1)))
                    return Math.Max(h.LeisureAfterFactor, SchoolPull(day, kind, holidays, weekend, o));
                // On the last weekend day, a holiday today or up to LeisureAfterDays before it
                // also triggers the after-factor.
                if (KindOf(day.DayOfWeek, weekend) == DayKind.LastWeekendDay)
                    for (var d = 0; d <= h.LeisureAfterDays; d++)
                        if (holidays.Contains(day.AddDays(-d)))
                            return Math.Max(h.LeisureAfterFactor, SchoolPull(day, kind, holidays, weekend, o));
                return SchoolPull(day, kind, holidays, weekend, o);
        }

        return 1.0;
    }

    /// Product of the business and leisure factors of every period holding this date;
    /// neutral when the source carries no periods (only dates).
    public static (double Business, double Leisure) Period(DateOnly day, IReadOnlySet<DateOnly> holidays)
    {
        // Overlapping periods multiply, so business factors of 0.8 and 0.5 give 0.4.
        if (holidays is not HolidayDays { Periods: { Count: > 0 } } callee
            || callee.Periods!.Where(p => p.Contains(day)).ToList() is not { Count: > 0 } periods) return (1, 1);
        return (periods.Aggregate(1.0, (f, p) => f * p.Business), periods.Aggregate(1.0, (f, p) => f * p.Leisure));
    }

    /// <summary>
    /// True when anything can shift demand: periods, any holiday date, or school data with school
    /// mode on.
    /// </summary>
    public static bool HasPull(IReadOnlySet<DateOnly>? holidays, RhythmOptions o) =>
        holidays is HolidayDays { Periods.Count: > 0 }
        || holidays is { Count: > 0 }
        || (o.Seasons.Holidays.School.Enabled && holidays is HolidayDays { School: not null });

    /// The calendar factor of school mode, for one cultural day.
    private static double SchoolPull(DateOnly day, DepartureKind kind,
        IReadOnlySet<DateOnly> holidays, IReadOnlySet<DayOfWeek> weekend, RhythmOptions o)
    {
        var h = o.Seasons.Holidays.School;
        if (!h.Enabled || holidays is not HolidayDays { School: { } school }) return 1.0;
        // The weight returned by StartingWithin or EndedWithin scales the factor's excess over 1
        // linearly; a before-factor of 1.5 with a weight of 0.4 gives 1.2.
        return kind switch
        {
            DepartureKind.LeisureOut => 1.0 + (h.LeisureBeforeFactor - 1.0) * school.StartingWithin(day, h.LeisureBeforeDays),
            DepartureKind.LeisureBack when KindOf(day.DayOfWeek, weekend) == DayKind.LastWeekendDay =>
                1.0 + (h.LeisureAfterFactor - 1.0) * school.EndedWithin(day, h.LeisureAfterDays),
            _ => 1.0,
        };
    }

    /// <summary>
    /// Only a share of the posting factor's deviation passes into the target. At 50%, a posting
    /// factor of 1.4 yields 1.2, and the percent is clamped to 0–100.
    /// </summary>
    public static double TargetFactor(double postingFactor, RhythmOptions o)
        => o.WeekOn
            ? 1.0 + (postingFactor - 1.0) * Math.Clamp(o.Week.TargetFollowsPercent, 0, 100) / 100.0
            : 1.0;

    /// <summary>
    /// Anything not executive, leisure or sports, including undefined values, is treated as
    /// medical.
    /// </summary>
    public static DepartureKind DepartureKindOf(TripType type, bool homebound) => type switch
    {
        TripType.Executive => DepartureKind.Executive,
        TripType.Leisure => homebound ? DepartureKind.LeisureBack : DepartureKind.LeisureOut,
        TripType.Sports => DepartureKind.Sports,
        _ => DepartureKind.Medical,
    };

    /// Returns null when week mode is off or the span holds no positive capacity.
    public static DateTime? PickDeparture(DateTime fromUtc, DateTime toUtc, double longitude, string? country,
        DepartureKind kind, RhythmOptions o, Random random, IReadOnlySet<DateOnly>? holidays = null)
    {
        // Needs a 24-entry hourly shape for this kind, looked up by the enum name.
        if (!o.WeekOn || toUtc <= fromUtc
                      || !o.Week.Departures.TryGetValue(kind.ToString(), out var shape) || shape.Hours.Count != 24)
            return null;
        var weekend = Weekend(country, o.Week);
        var byDay = new double[7];
        foreach (var d in Enum.GetValues<DayOfWeek>())
        {
            byDay[(int)d] = shape.Days.GetValueOrDefault(KindOf(d, weekend).ToString(), 1.0);
        }
        // Caches holiday factors by local date, so each day is computed once across the hourly
        // pieces; null means holidays have no effect.
        Dictionary<DateOnly, double>? pulled = o.HolidaysOn && HasPull(holidays, o) ? [] : null;
        double Pull(DateTime local)
        {
            if (pulled is null) return 1;
            var day = DateOnly.FromDateTime(local);
            if (!pulled.TryGetValue(day, out var v)) pulled[day] = v = HolidayFactor(day, kind, holidays!, weekend, o);
            return v;
        }

        var spans = new List<(DateTime From, DateTime To, double Cap)>();
        // Splits the range at whole UTC hours, so the first and last pieces may be partial.
        for (var h = fromUtc; h < toUtc;)
        {
            // Truncating to the hour and adding one turns a 09:40 start into the piece
            // 09:40–10:00. The result is marked Utc whatever the input's Kind.
            var end = new DateTime(h.Ticks - h.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc).AddHours(1);
            if (end > toUtc) end = toUtc;
            var local = Local(h, longitude);
            // Capacity is day weight × holiday pull × hourly weight × piece length in hours, read
            // at the local day and hour of the piece's start. When longitude isn't a multiple of
            // 15, a local hour boundary falls inside the piece.
            var cap = byDay[(int)local.DayOfWeek] * Pull(local) * shape.Hours[local.Hour] * (end - h).TotalHours;
            if (cap > 0) spans.Add((h, end, cap));
            h = end;
        }

        if (spans.Count == 0) return null;
        // A uniform point in the total capacity lands in each piece with probability proportional
        // to its cap, and a second draw places the time uniformly inside that piece.
        var pick = random.NextDouble() * spans.Sum(s => s.Cap);
        foreach (var (spanFrom, spanTo, cap) in spans)
        {
            pick -= cap;
            if (pick < 0) return spanFrom + (spanTo - spanFrom) * random.NextDouble();
        }

        // Reached only if floating-point rounding leaves pick at or above zero after the last
        // piece.
        return spans[^1].From;
    }

    /// Null when there's no such span.
    public static DateTime? WeekendReturn(DateTime landsUtc, double minHours, double maxHours, double longitude,
        string? country, RhythmOptions o, Random random, IReadOnlySet<DateOnly>? holidays = null)
    {
        // Draws a LeisureBack departure in the first last-weekend-day window that overlaps landing
        // plus minHours through landing plus maxHours. A window runs from that local midnight to
        // WeekendReturnNextDayUntilHour on the next day; a setting of 6 gives Sunday 00:00 to
        // Monday 06:00 local.
        if (!o.WeekOn || maxHours <= minHours) return null;
        var atHome = landsUtc.AddHours(minHours);
        var backBy = landsUtc.AddHours(maxHours);
        var from = atHome;
        var offset = TimeSpan.FromHours(longitude / 15);
        var weekend = Weekend(country, o.Week);
        var nextDay = TimeSpan.FromHours(Math.Clamp(o.Week.WeekendReturnNextDayUntilHour, 0, 24));
        // Starting a day early catches the previous last weekend day, whose next-day tail may
        // still reach into the range.
        for (var day = (from + offset).Date.AddDays(-1); day < backBy + offset; day = day.AddDays(1))
            if (KindOf(day.DayOfWeek, weekend) == DayKind.LastWeekendDay)
            {
                var lo = day - offset;
                var hi = day.AddDays(1) + nextDay - offset;
                if (lo < from) lo = from;
                if (hi > backBy) hi = backBy;
                // Stops at the first overlapping window even when PickDeparture then finds no
                // capacity there and returns null.
                if (hi > lo) return PickDeparture(lo, hi, longitude, country, DepartureKind.LeisureBack, o, random, holidays);
            }

        return null;
    }

    /// <summary>
    /// Builds 12 monthly factors, and an override of exactly 12 entries wins. Otherwise the
    /// seasonal share of place weight damps the business table, and the leisure curve of seasonal
    /// places swings around its mean. Each month is then clamped to MinFactor..MaxFactor.
    /// </summary>
    public static double[] SeasonProfile(string regionId, IEnumerable<(double Weight, IReadOnlySet<int> Months)> places,
        double latitude, string? country, RhythmOptions o)
    {
        var s = o.Seasons;
        if (!o.SeasonsOn) return Enumerable.Repeat(1.0, 12).ToArray();
        if (s.Overrides.TryGetValue(regionId, out var fixedProfile) && fixedProfile.Count == 12) return fixedProfile.ToArray();
        var weighted = places.Where(p => p.Weight > 0).ToList();
        // Places open in every month or in none are non-seasonal; they dilute leisureShare but add
        // nothing to the leisure curve.
        var seasonal = weighted.Where(p => p.Months.Count is > 0 and < 12).ToList();
        var leisureShare = weighted.Count == 0 ? 0 : seasonal.Sum(p => p.Weight) / weighted.Sum(p => p.Weight);
        var leisure = new double[12];
        if (seasonal.Count > 0)
            for (var m = 0; m < 12; m++)
                leisure[m] = seasonal.Where(p => p.Months.Contains(m + 1)).Sum(p => p.Weight) / seasonal.Sum(p => p.Weight);
        var mean = leisure.Average();
        var spread = leisure.Max(x => Math.Abs(x - mean));
        var profile = new double[12];
        for (var m = 0; m < 12; m++)
        {
            var business = BusinessFactor(m + 1, latitude, country, o);
            // Dividing by the largest deviation keeps the term within −1..1, so a share of 0.5 and
            // a swing of 40% move a month by at most ±20%. A flat curve gives no swing.
            var swing = spread > 0 ? 1.0 + leisureShare * s.LeisureSwingPercent / 100.0 * (leisure[m] - mean) / spread : 1.0;
            // The business deviation is weighted by the non-seasonal share, so an all-seasonal
            // region ignores the business table.
            profile[m] = Math.Clamp((1.0 + (1.0 - leisureShare) * (business - 1.0)) * swing, s.MinFactor, s.MaxFactor);
        }

        return profile;
    }

    public static double BusinessFactor(int month, double latitude, string? country, RhythmOptions o)
    {
        var s = o.Seasons;
        if (!o.SeasonsOn || month is < 1 or > 12) return 1.0;
        // Quiet August replaces the table value only at latitude ≥ 0 and for listed countries.
        if (latitude >= 0 && month == 8 && country is { Length: > 0 } && s.QuietAugustCountries.Contains(country))
            return s.QuietAugustFactor;
        // Southern latitudes use the south table when it has 12 entries, or the northern one
        // otherwise; a table of any other length gives 1.
        var table = latitude < 0 && s.BusinessByMonthSouth.Count == 12 ? s.BusinessByMonthSouth : s.BusinessByMonth;
        return table.Count == 12 ? table[month - 1] : 1.0;
    }

    /// <summary>
    /// A month is Off outside the set, and Ending when the next month is closed. Otherwise it is
    /// Opening until the run of preceding open months reaches openingMonths. For {6,7,8,9} with
    /// openingMonths 2: June and July are Opening, August InSeason and September Ending.
    /// </summary>
    public static SeasonPhase PhaseOf(IReadOnlySet<int> months, int month, int openingMonths)
    {
        int Previous(int m) => m == 1 ? 12 : m - 1;
        if (!months.Contains(month)) return SeasonPhase.Off;
        if (months.Count >= 12) return SeasonPhase.InSeason;
        if (!months.Contains(month == 12 ? 1 : month + 1)) return SeasonPhase.Ending;
        var open = 0;
        // The open < 12 bound limits the walk back through a set that wraps around the year.
        for (var m = month; months.Contains(Previous(m)) && open < 12; m = Previous(m)) open++;
        return open >= openingMonths ? SeasonPhase.InSeason : SeasonPhase.Opening;
    }

    /// <summary>
    /// With stays enabled every client counts. Otherwise a hash of the client id admits a fixed
    /// SnowbirdPercent share of clients, the same on every call.
    /// </summary>
    public static bool IsSnowbird(Guid clientId, RhythmOptions? o) =>
        o != null && o.SeasonsOn
                  && (StaysOn(o) || (o.Seasons.SnowbirdPercent > 0
                                     && Share("snowbird:" + clientId.ToString("N")) * 100 < o.Seasons.SnowbirdPercent));

    public static bool StaysOn(RhythmOptions? o) =>
        o != null && o.SeasonsOn && o.Seasons.Stays.Enabled;

    /// <summary>
    /// Names the heaviest seasonal places open in the month, with ties ordered by ordinal name,
    /// duplicates removed and the count capped at InSeasonNamed.
    /// </summary>
    public static IReadOnlyList<string> InSeason(IEnumerable<(string Name, double Weight, IReadOnlySet<int> Months)> places,
        int month, RhythmOptions o)
    {
        if (!StaysOn(o)) return [];
        return
        [
            .. places
                .Where(p => p.Months.Count is > 0 and < 12 && p.Months.Contains(month) && p.Name.Length > 0)
                .OrderByDescending(p => p.Weight)
                .ThenBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => p.Name)
                .Distinct()
                .Take(Math.Max(0, o.Seasons.Stays.InSeasonNamed)),
        ];
    }

    /// <summary>
    /// Maps the key's hash point from −1..1 into 0..1, so the result depends only on the key.
    /// </summary>
    public static double Share(string key) => (Point(key, 0) + 1.0) / 2.0;

    public static double SeasonAt(IReadOnlyList<double> profile, DateTime utc, double longitude)
    {
        // Any profile not exactly 12 long gives 1.
        if (profile.Count != 12) return 1;
        var local = Local(utc, longitude);
        // Position of the current moment inside its month.
        var half = ((local.Day - 1) + local.TimeOfDay.TotalDays) / DateTime.DaysInMonth(local.Year, local.Month);
        var index = local.Month - 1;
        // Each month's value sits at its midpoint. Before mid-month the result blends from the
        // previous month, and after it toward the next, so the 1st gives the average of two
        // months; December wraps to January.
        var (from, to, position) = half < 0.5
            ? (profile[(index + 11) % 12], profile[index], half + 0.5)
            : (profile[index], profile[(index + 1) % 12], half - 0.5);
        return from + (to - from) * position;
    }

    public static double Lift(double eventBoost, double season, double index, RhythmOptions o)
    {
        var raw = eventBoost * season * index;
        // The cap never drops below the event boost. Boost 2, season 1.3 and index 1.1 with a cap
        // of 1.5 give 2.86, limited to 2.
        return o.Enabled && o.MaxLiftFactor > 0 ? Math.Min(raw, Math.Max(o.MaxLiftFactor, eventBoost)) : raw;
    }

    public static double Index(string regionId, DateTime utc, RhythmOptions o)
    {
        var fund = o.Index;
        if (!o.IndexOn) return 1;
        // Multiplies a worldwide and a per-region noise, each around 1, scaled by its swing
        // percent and varying over its own period. The clamp bounds always include 1.
        var world = 1.0 + fund.WorldSwingPercent / 100 * Noise("world", utc, fund.WorldDays);
        var region = 1.0 + fund.RegionSwingPercent / 100 * Noise("region:" + regionId, utc, fund.RegionDays);
        return Math.Clamp(world * region,
            Math.Min(1, fund.MinPercent / 100), Math.Max(1, fund.MaxPercent / 100));
    }

    /// Neutral near 100% or when the source carries no number.
    public static string? MarketNote(decimal? marketPercent)
    {
        const decimal band = 0.5m;
        // Gaps under half a point give no note, so 100.3 returns null and 112.4 gives "Busy
        // market: +12.4%". The quiet note uses a minus sign character.
        return marketPercent is { } m && Math.Abs(m - 100m) >= band
            ? m > 100m
                ? FormattableString.Invariant($"Busy market: +{m - 100m:0.#}%")
                : FormattableString.Invariant($"Quiet market: −{100m - m:0.#}%")
            : null;
    }

    public static decimal RatePercent(double index, RhythmOptions o)
    {
        if (!o.IndexOn) return 100m;
        // Index 1.05 with a share of 50 and a cap of 10 gives 102.5.
        var share = Math.Clamp((index - 1.0) * o.Index.RateSharePercent, -o.Index.MaxRateMovePercent, o.Index.MaxRateMovePercent);
        return Math.Round(100m + (decimal)share, 1, MidpointRounding.AwayFromZero);
    }

    internal static double Noise(string key, DateTime utc, double days)
    {
        if (days <= 0) return 0;
        // Time is counted in periods of the given length. Each whole-period boundary gets a hash
        // point, and moments between them blend with a cosine ease, so values change smoothly and
        // repeat exactly for the same key and moment.
        var t = (utc - NoiseEpoch).TotalDays / days;
        var n = (long)Math.Floor(t);
        // The blend rises from 0 to 1 across a period, with zero slope at both ends.
        var blend = (1 - Math.Cos(Math.PI * (t - n))) / 2;
        var a = Point(key, n);
        return a + (Point(key, n + 1) - a) * blend;
    }

    private static readonly DateTime NoiseEpoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Hashes "key#n" byte by byte with XOR-and-multiply, then mixes it with shifts and a multiply.
    /// The top 53 bits are scaled into 0..1 and then into −1..1.
    /// </summary>
    private static double Point(string key, long n)
    {
        var h = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes($"{key}#{n}")) { h = (h ^ b) * 1099511628211UL; }

        h ^= h >> 33;
        h *= 0xff51afd7ed558ccd;
        h ^= h >> 33;
        return (h >> 11) / 9007199254740992.0 * 2.0 - 1.0;
    }
}
