/*
 * Turns per-country school-break rules into dated breaks. Start resolves a rule's anchor, which is
 * Easter, a Chinese-calendar date or a recurring day in a month, to a first day in a given year.
 * Breaks applies every rule for a country to each year that could touch a window. It yields only
 * the breaks that overlap the window, each with an Id unique to its rule and year.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;
using BelveRo.Core.Events;

namespace BelveRo.Core.Market;

/// <summary>
/// A school holiday one country keeps, as a rule: an anchor in a month, an offset from it, and a length.
/// </summary>
/// <param name="Anchor">Easter, a Chinese-calendar date, or a recurring day in <paramref name="Month"/>.</param>
/// <param name="Offset">Days after the anchor.</param>
public sealed record SchoolRule(
    string Country, string Name, int Month, string Anchor, int Offset, int Days, string Source);

public static class SchoolCalendars
{
    /// <summary>The first day of a rule's break in a year, or <c>null</c> where a Chinese-calendar
    /// anchor has no date in it.</summary>
    public static DateOnly? Start(SchoolRule r, int year)
    {
        // Anchor names are matched case-insensitively.
        if (r.Anchor.Equals("easter", StringComparison.OrdinalIgnoreCase))
            return Easter(year).AddDays(r.Offset);
        // The cast to nullable lets FirstOrDefault return null when there is no date, rather than
        // the DateOnly default, so such a year is skipped.
        if (r.Anchor.StartsWith("chinese:", StringComparison.OrdinalIgnoreCase))
            return CultureCalendar.Starts(r.Anchor, year).Cast<DateOnly?>().FirstOrDefault() is { } d
                ? d.AddDays(r.Offset) : default(DateOnly?);

        // Any other anchor is parsed as a recurring day within the rule's Month, and the offset is
        // added after that.
        var (nth, weekday, dayOfMonth, fromEnd) = RecurringEvents.Anchor(r.Anchor, m => m);
        return RecurringEvents.AnchorDay(year, r.Month, nth, weekday, dayOfMonth, fromEnd).AddDays(r.Offset);
    }

    /// <summary>
    /// Reads school-calendars.csv (country, name, month, anchor, offset, days, source) into rules.
    /// A row that does not parse is left out and the reason added to <paramref name="dropped"/>.
    /// </summary>
    public static IReadOnlyList<SchoolRule> Parse(TextReader reader, List<string> dropped)
    {
        var rules = new List<SchoolRule>();
        foreach (var row in CsvTable.Read(reader, "school-calendars.csv").Rows)
        {
            try
            {
                int Whole(string column) => int.TryParse(row.Required(column), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)
                    ? n : throw new FormatException($"school-calendars.csv line {row.Line}: {column} must be a whole number, not \"{row.Get(column)}\".");
                var month = Whole("month");
                var days = Whole("days");
                if (month is < 1 or > 12 || days < 1)
                    throw new FormatException($"school-calendars.csv line {row.Line}: month must be 1 to 12 and days at least 1.");
                var rule = new SchoolRule(row.Required("country"), row.Required("name"), month, row.Required("anchor"),
                    row.Get("offset") is { Length: > 0 } ? Whole("offset") : 0, days, row.Get("source"));
                // The anchor must resolve, or every year of the rule would fail later.
                _ = Start(rule, DateTime.UtcNow.Year);
                rules.Add(rule);
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                dropped.Add(e.Message);
            }
        }
        return rules;
    }

    /// <summary>One country's breaks between two days, as whole runs.</summary>
    /// <remarks>Inclusive at BOTH ends: a break that overlaps the window at all is returned.</remarks>
    public static IEnumerable<SchoolBreak> Breaks(IEnumerable<SchoolRule> rules, string country,
                                                  DateOnly from, DateOnly to)
    {
        // Counting starts one year before the window, so a break that starts late in the previous
        // year and runs into the window is still found.
        foreach (var r in rules.Where(r => string.Equals(r.Country, country, StringComparison.OrdinalIgnoreCase)))
        for (int year = from.Year - 1; year <= to.Year; year++)
        {
            DateOnly start;
            switch (Start(r, year))
            {
                case { } s:
                    start = s;
                    break;
                default:
                    continue;
            }
            // The last day is start + Days − 1. A break is skipped only if it ends before `from`
            // or starts after `to`, so partial overlaps are kept.
            if (start.AddDays(r.Days - 1) < from || start > to) continue;
            yield return new SchoolBreak
            {
                Id = $"rule:{r.Country}:{r.Name}:{year}", CountryCode = r.Country, Name = r.Name,
                Start = start, End = start.AddDays(r.Days - 1), IsNationwide = true,
            };
        }
    }

    /// <summary>Gregorian Easter Sunday, by the Meeus/Jones/Butcher algorithm.</summary>
    /// <remarks>
    /// A SCHOOL HOLIDAY tied to it, not the holiday itself: which week Easter falls in and
    /// whether Maundy Thursday and Good Friday are off are separate facts about a country,
    /// and one list does not hold both.
    /// </remarks>
    public static DateOnly Easter(int year)
    {
        // All the steps use integer division and remainders. The last two steps turn h + l − 7m +
        // 114 into a month and a day: values from 93 to 123 give March, and 124 and above give
        // April.
        int a = year % 19, b = year / 100, c = year % 100;
        int d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31;
        int day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }
}
