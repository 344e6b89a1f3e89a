/*
 * Builds the one-line homescreen reading for a place. The UTC time is turned into local time by
 * longitude, the weekend kind comes from the country, and each departure kind's shape is weighed
 * for that local hour. The heaviest kind is then worded as quiet, steady or peak. A festival,
 * period or public holiday can add a colour clause, and it shows only when a HolidayDays set is
 * passed in.
 */
using System.Globalization;

namespace BelveRo.Core.Market;

/// <summary>
/// The homescreen reading: which kind of departure dominates a place's LOCAL hour, and what
/// is on across the world now.
/// </summary>
public static class RhythmLines
{
    /// <summary>Below this departure weight the hour reads as quiet.</summary>
    public const double QuietBelow = 0.15;

    /// <summary>At and above this weight the hour reads as a peak.</summary>
    public const double PeakFrom = 1.3;

    /// <summary><c>null</c> where the weekend has nothing to say about the hour.</summary>
    public static string? Now(string place, DateTime utc, double longitude, string country,
                              RhythmOptions o, IReadOnlySet<DateOnly>? holidays = null)
    {
        // The check for an empty departure list also guards the First() call below.
        if (!o.WeekOn || o.Week.Departures.Count is 0) return null;
        var local = WorldRhythm.Local(utc, longitude);
        var weekend = WorldRhythm.Weekend(country, o.Week);
        var day = WorldRhythm.KindOf(local.DayOfWeek, weekend);

        // Ties in weight go to the kind name in ordinal order, so the same inputs always pick the
        // same kind.
        var weights = o.Week.Departures
            .Select(kv => (Kind: kv.Key, Weight: Weight(kv.Value, day, local.Hour)))
            .OrderByDescending(x => x.Weight)
            .ThenBy(x => x.Kind, StringComparer.Ordinal);
        var (kind, weight) = weights.First();

        // A public holiday that falls on the weekend is not called one.
        var date = DateOnly.FromDateTime(local);
        // The HolidaysOn switch controls only the public-holiday flag. A date that falls on one of
        // the country's weekend days is never flagged.
        var off = o.HolidaysOn && holidays is not null
                  && holidays.Contains(date)
                  && !weekend.Contains(local.DayOfWeek);
        // The season lookup runs only when the set is a HolidayDays, and it does not depend on
        // HolidaysOn. Festivals are searched before periods, and the first span containing the
        // date wins.
        var inSeason = holidays is HolidayDays h
            ? h.Festivals.Concat(h.Periods).FirstOrDefault(s => s.Contains(date))?.Name
            : null;

        // A quiet hour overrides the kind entirely, whatever kind is heaviest.
        var read = weight < QuietBelow ? "a quiet hour, almost no one leaves"
                 : Phrase(kind, day, weight >= PeakFrom);
        // A season name takes precedence over the public-holiday clause, so only one colour clause
        // ever appears.
        var colour = inSeason is { Length: > 0 } ? ", " + inSeason : off ? ", a public holiday" : "";
        // Formatting with the invariant culture keeps the day name in English whatever the
        // machine's culture is.
        return $"{local.ToString("dddd", CultureInfo.InvariantCulture)} {PartOfDay(local.Hour)} in {place}{colour}: {read}.";
    }

    /// <summary>The line, or <c>null</c> where nothing is on. Nothing is said about size.</summary>
    public static string? InSeason(IReadOnlyList<string> names)
        => names.Count is 0 ? null : "In season: " + string.Join(", ", names) + ".";

    // The time of day an hour falls in.
    public static string PartOfDay(int hour) => hour switch
    {
        >= 17 and < 21 => "evening",
        >= 21 or < 5   => "night",
        >= 5 and < 8   => "early morning",
        < 12           => "morning",
        _              => "afternoon"
    };

    /// <summary>
    /// The day factor is looked up by the DayKind name and defaults to 1 when missing. The hour
    /// factor applies only when Hours has exactly 24 entries. For example, Days["WeekendFirst"] =
    /// 1.5 and Hours[18] = 1.0 give 1.5, which is at least PeakFrom, so that hour reads as a peak.
    /// </summary>
    private static double Weight(DepartureShape shape, DayKind day, int hour)
        => shape.Days.GetValueOrDefault(day.ToString(), 1)
           * (shape.Hours.Count is 24 ? shape.Hours[hour] : 1);

    /// <summary>The clause for the busiest kind of departure in the hour.</summary>
    private static string Phrase(string kind, DayKind day, bool peak) => kind switch
    {
        "Executive" when !peak => "mostly business departures",
        "Executive"            => "business departures peak",
        "LeisureOut"           => day is DayKind.FirstWeekendDay or DayKind.LastWeekendDay
                                  ? (peak ? "weekend getaways peak" : "mostly weekend getaways")
                                  : (peak ? "leisure departures peak" : "mostly leisure departures"),
        "LeisureBack" when !peak => "mostly clients heading home",
        "LeisureBack"            => "clients flying home from the weekend peak",
        "Sports" when !peak    => "mostly sports trips",
        "Sports"               => "teams and fans on the move",
        "Medical" when !peak   => "mostly medical visits",
        "Medical"              => "medical visits peak",
        _ when !peak           => "a steady hour",
        _                      => "departures peak"
    };
}
