/*
 * Assigns news rows to topic families by the first dot-separated segment of their kind, and builds
 * the filtered, day-sectioned list the page shows. Grouped walks the rows in input order and
 * remembers the last day it saw, so only the first row of each run of one day gets a header. It
 * rewrites rows as record copies.
 */
using System.Globalization;
using BelveRo.Core.News;

namespace BelveRo.App.Pages;

// NewsPage.NewsKinds.cs — family filtering and grouped sections for the
// newsroom page. Classification is pure. DayHeader and the HH:mm "When" are
// rendered here once, so each date appears as a header above its group.
public static class NewsKinds
{
    public const string Every = "Every kind";

    public static readonly IReadOnlyList<string> Families = new[] {
        Every, "Weather", "Events", "Operators", "FBOs", "Fuel", "Your company", "Other" };

    // One family per row, by its kind's prefix. Rule: weather/storm/disruption
    // → Weather · event → Events · operator → Operators · fbo → FBOs ·
    // fuel → Fuel · company/fleet/contract/tender → Your company · anything
    // else → Other.
    public static string Family(string kind)
    {
        // Split always yields at least one element, so a kind without a dot, such as "fleet", is
        // matched whole. Matching is case-sensitive, so "Weather.rain" falls to Other.
        var prefix = kind.Split('.')[0];
        return prefix switch {
            "weather" or "storm" or "disruption"                 => "Weather",
            "event"                                              => "Events",
            "operator"                                           => "Operators",
            "fbo"                                                => "FBOs",
            "fuel"                                               => "Fuel",
            "company" or "fleet" or "contract" or "tender"       => "Your company",
            _                                                    => "Other"
        };
    }

    // Filters rows by family, then sections them by the calendar day of
    // AtUtc. The first row of each day carries the day's header ("Today",
    // "Yesterday" or the date); the following rows of that day get "".
    // Dated rows get their "When" re-rendered as HH:mm; rows without a time
    // pass through unchanged.
    public static IReadOnlyList<NewsRow> Grouped(IEnumerable<NewsRow> rows, string family, DateTime nowUtc)
    {
        var result = new List<NewsRow>();
        // Holds the day of the last dated row. Sections follow input order, so a day that comes
        // back after another day gets a second header.
        DateOnly? currentDay = null;
        var today = DateOnly.FromDateTime(nowUtc);

        foreach (var row in rows.Where(r => family == Every || Family(r.Kind) == family))
        {
            // Undated rows keep their original When and get no header, and they do not reset
            // currentDay.
            if (row.AtUtc == default)
            {
                result.Add(row);
                continue;
            }
            var day = DateOnly.FromDateTime(row.AtUtc);
            // For example, a row dated one day before nowUtc's date gets "Yesterday", and a row
            // from an earlier year gets its year appended, as ddd d MMM yyyy.
            var header = day == currentDay ? "" :
                         day == today      ? "Today" :
                         day == today.AddDays(-1) ? "Yesterday" :
                         day.ToString(day.Year == today.Year ? "ddd d MMM" : "ddd d MMM yyyy",
                                      CultureInfo.InvariantCulture);
            currentDay = day;
            result.Add(row with {
                DayHeader = header,
                When = row.AtUtc.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z",
            });
        }
        return result;
    }
}
