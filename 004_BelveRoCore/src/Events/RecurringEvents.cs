/*
 * Turns rows of a recurring-events table into RecurringRule records, then expands those rules into
 * dated RealEvent editions inside a date window. Parse reads the table through CsvTable and builds
 * each rule with Row, which checks the months, the anchor, the optional start time and the
 * category. A bad row raises a FormatException that names its line. Editions walks each rule year
 * by year and places each month's first day with AnchorDay. It then adds the offset and length and
 * yields the editions that touch the window. Anchor's tuple is exactly what AnchorDay takes.
 */
using System.Globalization;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Events;

/// <summary>
/// One recurring event — an F1 race, Le Mans, or a Grand Slam final. The rows live in
/// Data/Seed/recurring_events.csv, so a race calendar edit needs no C# changes.
///
///   Months       semicolon-separated months the event runs, e.g. the Slams' 1;7;8;9, Le Mans' 6
///   Anchor       how a day is picked in each of a year's months:
///                  1 Sat / -1 Sun   the nth or nth-last such weekday (1 to 4, or -1 to -4)
///                  Sun>=10          first Sunday on or after the 10th
///                  D15              the 15th of the month
///   AirportIcao  the venue's airport. One airport, or several keyed by year:
///                "1990:EGLL;1991:EGZZ;*:VIDP" — a year with no entry, and no "*", means no venue.
///   Days         how many days an edition runs.
/// </summary>
public sealed record RecurringRule(
    string Key,
    string Name,
    EventCategory Category,
    string League,
    IReadOnlyList<int> Months,
    int Nth,
    DayOfWeek Weekday,
    int DayOfMonth,
    int OffsetDays,
    int Days,
    int EveryYears,
    int FromYear,
    IReadOnlyDictionary<string, string> Fields,
    string City,
    string Country,
    double Importance,
    /// <summary>For a "Sun>=10": the first such weekday on or after the day of the month.</summary>
    bool OnOrAfter = false,
    /// <summary>What time of day the event starts (UTC), when it has one. Null leaves the
    /// instant at the calendar's start.</summary>
    TimeOnly? StartUtc = null)
{
    /// <summary>The venue that applies in a given year.</summary>
    public string FieldIn(int year) =>
        Fields.TryGetValue(year.ToString(CultureInfo.InvariantCulture), out var icao) ? icao
        : Fields.GetValueOrDefault("*");

    /// <summary>True when the series is held at all in this year.</summary>
    public bool HeldIn(int year) => EveryYears <= 1 || ((year - FromYear) % EveryYears + EveryYears) % EveryYears == 0;
}

public static class RecurringEvents
{
    /// <summary>
    /// Prefixes every edition's Id and fills its Source, so recurring editions are told apart from
    /// other event sources.
    /// </summary>
    public const string SourceName = "Recurring";

    public const int MatchDays = 10;

    public static List<RecurringRule> Parse(TextReader reader, List<string>? skipped = null)
    {
        var rules = new List<RecurringRule>();
        foreach (var row in CsvTable.Read(reader, "Recurring events").Rows)
        {
            // With no skipped list the exception filter never matches, so the first bad row ends
            // the whole parse; with one, the row's message is kept and parsing goes on.
            try
            {
                var rule = Row(row);
                // Keys compare ordinally and case-sensitively; the first row with a key is kept
                // and any later one is reported, not substituted.
                if (rules.Any(r => r.Key == rule.Key))
                    throw new FormatException($"Recurring events line {row.Line}: the key \"{rule.Key}\" is used twice.");
                rules.Add(rule);
            }
            catch (FormatException ex) when (skipped is not null) { skipped.Add(ex.Message); }
        }
        return rules;
    }

    /// <summary>
    /// Builds one rule from a row; every rejection is a FormatException whose message starts with
    /// the row's line number via Where.
    /// </summary>
    private static RecurringRule Row(CsvRow row)
    {
        string Where(string what) => $"Recurring events line {row.Line}: {what}";

        var key = row.Required("Key");
        // Empty entries are dropped and repeats are kept, so "1;;7 " gives [1, 7] and "7;7" gives
        // two July editions.
        var months = row.Required("Months").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(m =>
                        {
                            if (!int.TryParse(m, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mo) || mo is < 1 or > 12)
                                throw new FormatException(Where($"a month of \"{row.Get("Months")}\" isn't 1 to 12."));
                            return mo;
                        })
                        .ToList();
        var (nth, weekday, dayOfMonth, onOrAfter) = Anchor(row.Required("Anchor"), Where);
        // A blank StartUtc leaves the time null; otherwise it must be 24-hour "HH:mm", so "14:00"
        // parses and "2pm" is rejected.
        TimeOnly? startUtc = row.Get("StartUtc") is { Length: > 0 } s
            ? TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t
                : throw new FormatException(Where($"the start \"{s}\" isn't HH:mm (UTC)."))
            : null;
        // "1990:EGLL;1991:EGZZ;*:VIDP", or just an ICAO throughout.
        var fields = row.Get("AirportIcao").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(f => f.Split(':') is [var yearPart, var icaoPart]
                            ? (Year: yearPart, Icao: icaoPart)
                            : (Year: "*", Icao: f))
                        .ToDictionary(f => f.Year, f => f.Icao.ToUpperInvariant(), StringComparer.Ordinal);
        var name = row.Required("Name");
        if (!EnumNames.TryParse<EventCategory>(row.Required("Category"), out var category))
            throw new FormatException(Where($"unknown category \"{row.Get("Category")}\"."));

        // Missing or non-numeric Offset and FromYear fall back to 0; Days and EveryYears fall back
        // to 1 and are clamped to at least 1, so an edition never ends before it starts and HeldIn
        // never divides by zero.
        return new RecurringRule(key, name, category, row.Get("League"), months, nth, weekday, dayOfMonth,
            Int(row.Get("Offset"), 0), Math.Max(1, Int(row.Get("Days"), 1)),
            Math.Max(1, Int(row.Get("EveryYears"), 1)), Int(row.Get("FromYear"), 0),
            fields, row.Get("City"), row.Get("Country"), row.Double("Importance"), onOrAfter, startUtc);
    }

    /// <summary>
    /// Null, empty or non-integer text gives the fallback rather than an error.
    /// </summary>
    private static int Int(string? s, int fallback) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>"1 Sat" → the 1st Saturday; "-1 Sun" → the last Sunday; "D15" → the 15th.</summary>
    public static (int Nth, DayOfWeek Weekday, int Day, bool OnOrAfter) Anchor(string text, Func<string, string> where)
    {
        // Forms are tried in order: "D" day, then "weekday>=floor", then "n weekday". A D31 is
        // allowed here and clamped later, so D31 in April lands on the 30th.
        if (text.StartsWith('D') && int.TryParse(text[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) && day is >= 1 and <= 31)
            return (0, DayOfWeek.Sunday, day, false);
        // "Sun>=10": the first Sunday on or after the 10th of the month.
        if (text.Split(">=") is [var wd, var d]
            && WeekdayOf(wd) is { } weekday
            && int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out var floor) && floor is >= 1 and <= 28)
            return (0, weekday, floor, true);
        // Place 0 is refused because nth 0 is what marks the two day-based forms.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts is [var nText, var wText]
            && int.TryParse(nText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nth) && nth is >= -4 and <= 4 and not 0
            && WeekdayOf(wText) is { } w)
            return (nth, w, 0, false);
        throw new FormatException(where($"the anchor \"{text}\" isn't \"1 Sat\", \"-1 Sun\", \"Sun>=10\" or \"D15\" (a weekday's place 1 to 4 or -1 to -4)."));
    }

    /// <summary>
    /// Matches a case-insensitive prefix of three letters or more against the weekday names, so
    /// "sat" and "Satur" give Saturday and "Sa" gives null. The cast to nullable makes no match
    /// yield null rather than Sunday, the enum's default.
    /// </summary>
    private static DayOfWeek? WeekdayOf(string name) =>
        name.Length < 3 ? null
        : Enum.GetValues<DayOfWeek>().Cast<DayOfWeek?>()
              .FirstOrDefault(d => d!.Value.ToString().StartsWith(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The date a year's anchor falls on — nth ≥ 0 from the start of the month, nth
    /// negative from the end. On-or-after (Sun&gt;=10) anchors: nth 0, weekday, floor = first such
    /// weekday on or after the floor date.</summary>
    public static DateOnly AnchorDay(int year, int month, int nth, DayOfWeek weekday, int day = 0, bool onOrAfter = false)
    {
        // Example: Sun>=10 in a month whose 10th is a Wednesday gives (0 - 3 + 7) % 7 = 4, so the
        // 14th.
        if (nth == 0 && onOrAfter)
        {
            var floor = new DateOnly(year, month, day);
            return floor.AddDays(((int)weekday - (int)floor.DayOfWeek + 7) % 7);
        }
        // A fixed day past the month's end falls back to the last day.
        if (nth == 0)
            return new DateOnly(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));
        // Example: 2 Sat in a month starting on Monday gives (6 - 1 + 7) % 7 = 5, so the 6th, plus
        // 7 gives the 13th. A 4th weekday is at most the 28th, so it always fits.
        if (nth > 0)
        {
            var first = new DateOnly(year, month, 1);
            return first.AddDays(((int)weekday - (int)first.DayOfWeek + 7) % 7 + 7 * (nth - 1));
        }
        // Example: -1 Sun when the month ends on Wednesday the 31st gives 31 - 3, the 28th; each
        // further place steps back a week.
        var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return last.AddDays(-(((int)last.DayOfWeek - (int)weekday + 7) % 7) - 7 * (-nth - 1));
    }

    /// <summary>The events a set of rules puts in a window, one per held edition.</summary>
    public static IEnumerable<RealEvent> Editions(IEnumerable<RecurringRule> rules, DateOnly from, DateOnly to)
    {
        // Starting a year early catches an edition anchored in the previous year that runs or is
        // offset into the window, such as a late-December event.
        foreach (var r in rules)
            for (var year = from.Year - 1; year <= to.Year; year++)
            {
                // Example: EveryYears 4 from 2000 holds 2004 and 1996 but not 2001; the double
                // modulo keeps years before FromYear correct, since C# % keeps the sign.
                if (!r.HeldIn(year)) continue;
                foreach (var month in r.Months)
                {
                    var start = AnchorDay(year, month, r.Nth, r.Weekday, r.DayOfMonth, r.OnOrAfter).AddDays(r.OffsetDays);
                    var end = start.AddDays(r.Days - 1);
                    // Inclusive overlap test: an edition that only partly falls in the window is
                    // still returned whole.
                    if (end < from || start > to) continue;

                    // SourceId is the event's natural key; the month is added when the rule runs in more than one.
                    var sourceId = r.Months.Count > 1 ? $"{r.Key}-{year}-{month:00}" : $"{r.Key}-{year}";
                    // A one-day edition gets no end date, and an empty city or country becomes
                    // null. AirportIcao is null when the year has no entry and no "*".
                    yield return new RealEvent
                    {
                        Id = SourceName + ":" + sourceId,
                        Source = SourceName,
                        SourceId = sourceId,
                        Category = r.Category,
                        League = r.League,
                        Name = r.Name,
                        StartUtc = start.ToDateTime(r.StartUtc ?? EventCalendar.CalendarStart, DateTimeKind.Utc),
                        LocalDate = start,
                        EndLocalDate = end == start ? null : end,
                        City = r.City.Length > 0 ? r.City : null,
                        Country = r.Country.Length > 0 ? r.Country : null,
                        AirportIcao = r.FieldIn(year),
                        Importance = r.Importance,
                    };
                }
            }
    }
}
