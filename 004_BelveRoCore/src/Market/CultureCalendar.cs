/*
 * Turns a rule written as "kind:rest" and a Gregorian year into the Gregorian dates that the rule
 * falls on in that year, and caches each rule-year pair so later lookups skip the calendar work.
 * Compute splits the rule at its first colon and reads a month-day with MonthDay or
 * HebrewMonthDay. It then converts that month-day in every culture-calendar year that overlaps the
 * Gregorian year and keeps only the results inside it, so a rule can give no start, one start or
 * two. Any conversion that throws ArgumentOutOfRangeException is caught by Try and only drops that
 * date. MonthEnd maps a start found this way to the last day of its month in the rule's calendar.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace BelveRo.Core.Market;

/// Start dates, in one civil year, for culture-calendar rules: a fixed month-day, a Hijri,
/// Chinese, Hebrew or Persian month-day, Israel's Independence Day, and the first new moon
/// in a window. Computed with the .NET calendars.
public static class CultureCalendar
{
    private static readonly System.Globalization.UmAlQuraCalendar Hijri = new();
    private static readonly System.Globalization.ChineseLunisolarCalendar Chinese = new();
    private static readonly System.Globalization.HebrewCalendar Hebrew = new();
    private static readonly System.Globalization.PersianCalendar Persian = new();
    /// <summary>
    /// Keyed by the raw rule text, so two spellings of one rule are cached apart but give the same
    /// dates; each cached list is shared by every caller who asks for that key.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, int), IReadOnlyList<DateOnly>> Cache = new();

    public static IReadOnlyList<DateOnly> Starts(string rule, int year) =>
        Cache.GetOrAdd((rule, year), k => Compute(k.Item1, k.Item2));

    private static IReadOnlyList<DateOnly> Compute(string rule, int year)
    {
        // Every kind below builds candidates from more than one culture year, and this test keeps
        // only those inside the asked-for Gregorian year.
        bool InYear(DateTime s) => s.Year == year;
        // BCL's calendars (Hijri, Persian) throw outside their tables' range — a bad feed
        // title, or a forecast year nothing books. A failed year is no starts, nothing worse.
        var list = new List<DateOnly>();
        if (year < 1950 || year > 2070)              // the tables' own range
            return Array.Empty<DateOnly>();
        var colon = rule.IndexOf(':');
        // With no colon, or a colon in first place, the whole rule becomes the kind unlowered and
        // rest is empty; a bare "fixed" then fails MonthDay and yields no start.
        var (kind, rest) = colon > 0 ? (rule[..colon].Trim().ToLowerInvariant(), rule[(colon + 1)..].Trim()) : (rule, "");
        switch (kind)
        {
            case "fixed":
                var (fm, fd) = MonthDay(rest);
                // The day is clamped to the month's length, so "fixed:2-29" in a non-leap year
                // gives 28 February.
                if (fm > 0) list.Add(new DateOnly(year, fm, Math.Min(fd, DateTime.DaysInMonth(year, fm))));
                break;
            case "hijri":
                var (hm, hd) = MonthDay(rest);
                if (hm > 0)
                    for (int h = Hijri.GetYear(new DateTime(year, 1, 1)); h <= Hijri.GetYear(new DateTime(year, 12, 31)); h++)
                        if (Try(() => Hijri.ToDateTime(h, hm, hd, 0, 0, 0, 0)) is { } hs && InYear(hs)) list.Add(DateOnly.FromDateTime(hs));
                break;
            case "chinese":
                var (cm, cd) = MonthDay(rest);
                if (cm > 0)
                    for (int cy = year - 1; cy <= year; cy++)
                    {
                        var leap = Chinese.GetLeapMonth(cy);
                        // GetLeapMonth gives the position of the inserted month, so names at or
                        // after it sit one place later; with leap 5, named month 8 is month 9.
                        var month = leap > 0 && cm >= leap ? cm + 1 : cm;          // a leap month's name
                        if (Try(() => Chinese.ToDateTime(cy, month, cd, 0, 0, 0, 0)) is { } cs && InYear(cs)) list.Add(DateOnly.FromDateTime(cs));
                    }
                break;
            case "hebrew":
                // This parse only checks the rule; the month is parsed again per Hebrew year
                // below, because leap years shift Adar and later months.
                var (mo, dd) = HebrewMonthDay(rest, false);
                if (mo > 0)                          // the day & month, whichever year's they land in
                    for (int hy = Hebrew.GetYear(new DateTime(year, 1, 1)); hy <= Hebrew.GetYear(new DateTime(year, 12, 31)); hy++)
                    {
                        var (m, d) = HebrewMonthDay(rest, Hebrew.IsLeapYear(hy));
                        if (Try(() => Hebrew.ToDateTime(hy, m, d, 0, 0, 0, 0)) is { } hs && InYear(hs)) list.Add(DateOnly.FromDateTime(hs));
                    }
                break;
            case "persian":
                var (pm, pd) = MonthDay(rest);
                if (pm > 0)
                    for (int py = Persian.GetYear(new DateTime(year, 1, 1)); py <= Persian.GetYear(new DateTime(year, 12, 31)); py++)
                        if (Try(() => Persian.ToDateTime(py, pm, pd, 0, 0, 0, 0)) is { } ps && InYear(ps)) list.Add(DateOnly.FromDateTime(ps));
                break;
            case "israel":
                if (rest.Equals("independence", StringComparison.OrdinalIgnoreCase))
                    for (int iy = Hebrew.GetYear(new DateTime(year, 1, 1)); iy <= Hebrew.GetYear(new DateTime(year, 12, 31)); iy++)
                    {
                        // Iyar 5 in that year's numbering, before the weekday move.
                        var (m, d) = HebrewMonthDay("iyar-5", Hebrew.IsLeapYear(iy));
                        if (Try(() => Hebrew.ToDateTime(iy, m, d, 0, 0, 0, 0)) is { } s)
                        {   // the day moves off Friday, Saturday and Monday
                            // Friday and Saturday both move back to Thursday, and Monday moves
                            // forward to Tuesday; the move comes before the year test, so that
                            // test sees the moved date.
                            s = s.DayOfWeek switch { DayOfWeek.Friday => s.AddDays(-1), DayOfWeek.Saturday => s.AddDays(-2),
                                                     DayOfWeek.Monday => s.AddDays(1), _ => s };
                            if (InYear(s)) list.Add(DateOnly.FromDateTime(s));
                        }
                    }
                break;
            case "newmoon":
                // Expects "newmoon:MM-DD..MM-DD" within one year; the first day in the window that
                // is day 1 of a Chinese month is the only start kept.
                var parts = rest.Split("..");
                if (parts.Length != 2) break;
                var (loM, loD) = MonthDay(parts[0]);
                var (hiM, hiD) = MonthDay(parts[1]);
                if (loM <= 0 || hiM <= 0) break;
                if (loM > 12 || hiM > 12 || loD > DateTime.DaysInMonth(year, loM) || hiD > DateTime.DaysInMonth(year, hiM)) break;
                var lo = new DateOnly(year, loM, loD);
                var hi = new DateOnly(year, hiM, hiD);
                for (var d = lo; d <= hi; d = d.AddDays(1))
                    if (Chinese.GetDayOfMonth(d.ToDateTime(TimeOnly.MinValue)) == 1) { list.Add(d); break; }
                break;
        }
        return list;
    }

    /// The last day of the month that start falls in, in the rule's own calendar.
    public static DateOnly MonthEnd(string rule, DateOnly start)
    {
        // The calendar the rule writes its month in — Hijri for "hijri:…", Hebrew for "hebrew:…",
        // Persian for "persian:…", Chinese otherwise.
        var cal = rule.StartsWith("hijri", StringComparison.OrdinalIgnoreCase) ? (Calendar)Hijri
            : rule.StartsWith("hebrew", StringComparison.OrdinalIgnoreCase) ? (Calendar)Hebrew
            : rule.StartsWith("persian", StringComparison.OrdinalIgnoreCase) ? (Calendar)Persian : Chinese;
        var d = start.ToDateTime(TimeOnly.MinValue);
        // Adds the days left in the month; day 10 of a 29-day month gives start plus 19 days.
        return start.AddDays(cal.GetDaysInMonth(cal.GetYear(d), cal.GetMonth(d)) - cal.GetDayOfMonth(d));
    }

    /// A Hebrew "month-day" in the feed's words ("tishrei-1", "nisan-15", "elul-29") or in
    /// numbers; named months from Adar on move up by one in a leap year.
    private static (int m, int d) HebrewMonthDay(string s, bool leap)
    {
        var dash = s.LastIndexOf('-');
        // The day is taken after the last dash, so "nisan-15" splits into "nisan" and 15; an
        // unparsable day gives (0, 0), which callers treat as no date.
        if (dash <= 0 || !int.TryParse(s[(dash + 1)..], out var d)) return (0, 0);
        var name = s[..dash].ToLowerInvariant();
        // A numeric month is returned as written, without the leap-year shift that named months
        // get.
        if (int.TryParse(name, out var m)) return (m, d);
        // In a leap year the extra month sits before Adar, so "nisan-15" gives (8, 15) there and
        // (7, 15) otherwise; unknown names give month 0.
        var b = leap ? 1 : 0;
        var m2 = name switch { "tishrei" => 1, "heshvan" => 2, "kislev" => 3, "tevet" => 4, "shevat" => 5,
                               "adar" => 6 + b, "nisan" => 7 + b, "iyar" => 8 + b, "sivan" => 9 + b,
                               "tammuz" => 10 + b, "av" => 11 + b, "elul" => 12 + b, _ => 0 };
        return (m2, d);
    }

    private static (int m, int d) MonthDay(string s)
    {
        var p = s.Split('-');
        // Months up to 13 are allowed so that thirteen-month calendars can be addressed; days are
        // only checked against 31, and the conversions reject any day the month lacks.
        return p.Length == 2 && int.TryParse(p[0], out var m) && int.TryParse(p[1], out var d)
            && m is > 0 and <= 13 && d is > 0 and <= 31 ? (m, d) : (0, 0);
    }

    /// <summary>
    /// Only ArgumentOutOfRangeException is turned into null; any other exception still reaches the
    /// caller.
    /// </summary>
    private static DateTime? Try(Func<DateTime> f) { try { return f(); } catch (ArgumentOutOfRangeException) { return null; } }
}
