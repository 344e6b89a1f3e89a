/*
 * Holds each country's cultural calendar, read from JSON as zones of countries, and dates its
 * festivals and holiday periods for a window. Festivals and Periods find the country's zone, keep
 * the days that country observes, and expand each rule into dated spans through CultureCalendar.
 * WeekLine picks the earliest span in the coming days after moving festivals onto nearby official
 * holidays with Acted, and PeriodOn multiplies the weights of the periods running on one date.
 * CultureOptions gates every step, and the country lookup is built from Zones on first use, so
 * Zones must be filled before any query.
 */
using System.Globalization;
using System.Text.Json;

namespace BelveRo.Core.Market;

/// <summary>Switches for the cultural calendar: spending abroad, festivals, holiday periods and
/// archetypes, each only in effect while the whole layer is enabled.</summary>
    public sealed class CultureOptions
    {
        /// <summary>Master switch: off, none of the culture layers apply.</summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Each sub-switch defaults to on, so setting Enabled alone turns on all four layers; the
        /// properties ending in On combine each switch with Enabled.
        /// </summary>
        public bool Abroad { get; set; } = true;
        public bool Festivals { get; set; } = true;
        public bool Periods { get; set; } = true;
        public bool Archetypes { get; set; } = true;
        public bool AbroadOn => Enabled && Abroad;
        public bool FestivalsOn => Enabled && Festivals;
        public bool PeriodsOn => Enabled && Periods;
        public bool ArchetypesOn => Enabled && Archetypes;
        public double AbroadPercent { get; set; } = 40;
        public double AbroadInSeasonFactor { get; set; } = 3;
        /// <summary>How many days a rule-dated festival may sit from an official holiday and still
        /// be moved onto it.</summary>
        public int NagerWithinDays { get; set; } = 2;
    }

/// <summary>A festival or holiday period given by a named calendar rule.</summary>
    public sealed class CultureDay
    {
        /// <summary>
        /// Acted matches a festival against the official list's festivals by this name together
        /// with the start date.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Passed unchanged to CultureCalendar.Starts and MonthEnd; Starts may give several start
        /// dates in one year, and each becomes its own span.
        /// </summary>
        public string Rule { get; set; } = "";
        /// <summary>
        /// Days added to every start before the end is worked out, so an offset of −1 with Days 2
        /// covers the eve and the day itself.
        /// </summary>
        public int Offset { get; set; }
        /// <summary>Days it lasts; zero or less, the calendar's month end for the rule decides.</summary>
        public int Days { get; set; } = 1;
        /// <summary>Demand weights while the day runs; 1 leaves demand as it is.</summary>
        public double Business { get; set; } = 1;
        /// <summary>
        /// PeriodOn multiplies these weights across overlapping periods, and Pull compares them
        /// with 1 to choose its words.
        /// </summary>
        public double Leisure { get; set; } = 1;
        /// <summary>Countries that keep the day; unset or empty, every country of the zone keeps it.</summary>
        public List<string>? Countries { get; set; }
        /// <summary>Words for what the day does to travel; unset, they follow from the weights.</summary>
        public string? Pull { get; set; }
        public string Source { get; set; } = "";
    }

/// <summary>Places a zone's travellers go abroad, and in which months.</summary>
    public sealed class AbroadPlace
    {
        public List<string>? Countries { get; set; }
        public List<string> Places { get; set; } = new();
        public List<int> Months { get; set; } = new();
        public double Weight { get; set; } = 1;
        public string Source { get; set; } = "";
    }
/// <summary>
/// Groups countries under one calendar of festivals, periods, abroad places and archetypes;
/// countries are matched to it ignoring case.
/// </summary>
public sealed class CultureZone
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Countries { get; set; } = new();
        public List<CultureDay> Festivals { get; set; } = new();
        public List<CultureDay> Periods { get; set; } = new();
        public List<AbroadPlace> Abroad { get; set; } = new();
        public Dictionary<string, double> Archetypes { get; set; } = new();
    }

/// <summary>A culture day dated for one occurrence, with its demand weights and the countries
/// that keep it.</summary>
    public sealed record CultureSpan(
        string Name,
        DateOnly Start,
        DateOnly End,
        double Business,
        double Leisure,
        string? PullWords = null,
        IReadOnlyList<string>? Countries = null)
    {
        /// <summary>
        /// Both ends are inclusive, so a one-day span has Start equal to End and contains just that
        /// date.
        /// </summary>
        public bool Contains(DateOnly d) => d >= Start && d <= End;
    }

/// <summary>The culture zones by country, and the festivals and periods they date.</summary>
public sealed class CultureZones
    {
                /// <summary>Reads the zones from JSON, with comments allowed.</summary>
        public static CultureZones Parse(string json)
        {
            // A JSON null literal deserialises to null and is replaced by an empty set of zones,
            // so the result is never null.
            return JsonSerializer.Deserialize<CultureZones>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip }) ?? new();
        }

        /// <summary>The zone a country belongs to, or null.</summary>
        public CultureZone? ZoneOf(string country)
            => country is { Length: > 0 } ? ZoneByCountry().GetValueOrDefault(country) : null;

                /// <summary>
                /// Cache for ZoneByCountry, filled on the first lookup and never rebuilt, so zones
                /// or countries changed afterwards are not seen.
                /// </summary>
                private Dictionary<string, CultureZone>? _byCountry;

                /// <summary>
                /// Order matters: a country listed in several zones belongs to the earliest, and
                /// spans come out in each zone's list order.
                /// </summary>
                public List<CultureZone> Zones { get; set; } = new();

        /// <summary>
        /// A day with no country list, or an empty one, is kept by every country of its zone;
        /// otherwise the country must be listed, ignoring case.
        /// </summary>
        private static bool Keeps(CultureDay d, string country)
            => d.Countries is not { Count: > 0 } || d.Countries.Contains(country, StringComparer.OrdinalIgnoreCase);

        /// <summary>The festivals a country's region shares within a window.</summary>
        public IEnumerable<CultureSpan> Festivals(string country, DateOnly from, DateOnly to)
        {
            var z = ZoneOf(country);
            // A null or empty country, or one in no zone, yields no spans rather than failing.
            return z == null ? Array.Empty<CultureSpan>() : Spans(z.Festivals.Where(f => Keeps(f, country)), from, to);
        }

        /// <summary>The periods a country's region shares within a window.</summary>
        public IEnumerable<CultureSpan> Periods(string country, DateOnly from, DateOnly to)
        {
            var z = ZoneOf(country);
            return z == null ? Array.Empty<CultureSpan>() : Spans(z.Periods.Where(f => Keeps(f, country)), from, to);
        }

        /// <summary>The words for a span: its own, else for a period what its weights say, and for
        /// a festival family travel.</summary>
        public static string Pull(CultureSpan s, bool festival)
            => !string.IsNullOrEmpty(s.PullWords) ? s.PullWords!
             : !festival
                ? s.Business < 1 && s.Leisure < 1 ? "quieter all round"
                 : s.Business < 1 ? "business quieter"
                 : s.Leisure > 1 ? "more getaways"
                 : "as usual"
             : "families travel";

                /// <summary>Move a rule-dated festival onto the official holidays found within the given
        /// number of days. Returns the span unchanged without a list, when the list already holds it,
        /// or without a match.</summary>
        public static CultureSpan Acted(CultureSpan s, HolidayDays? held, int within)
        {
            // Returns early with no official list, or when the list's Festivals already hold this
            // name on this start, so such a festival keeps its own dates.
            if (held == null || held.Festivals.Any(f => f.Name == s.Name && f.Start == s.Start))
            {
                return s;
            }

            // Candidates are held dates within the given number of days of the rule start, sorted,
            // and the earliest is taken rather than the closest: start Apr 10 with within 2 and
            // holidays on Apr 9 and Apr 11 gives Apr 9.
            var near = held.Where(d => Math.Abs(d.DayNumber - s.Start.DayNumber) <= within)
                .Order()
                .ToList();
            if (near.Count == 0)
            {
                return s;
            }
            var start = near[0];
            var end = start;
            // The end grows only over consecutive held days and never past the original length: a
            // three-day span Apr 10 to 12 moved onto held days Apr 9 and 10 becomes Apr 9 to 10,
            // and a one-day span stays one day.
            while (held.Contains(end.AddDays(1)) && end < start.AddDays(Math.Max(0, s.End.DayNumber - s.Start.DayNumber)))
            {
                end = end.AddDays(1);
            }

            // Name, weights, words and countries carry over; only the dates change.
            return s with { Start = start, End = end };
        }

        /// <summary>"Apr 19 to Apr 20" or "Mar 30", the reading's day span.</summary>
        public static string Days(CultureSpan s)
        {
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps the month abbreviations in English whatever the machine's
            // culture is.
            return s.Start == s.End ? s.Start.ToString("MMM d", inv) : s.Start.ToString("MMM d", inv) + " to " + s.End.ToString("MMM d", inv);
        }

        /// <summary>The culture line for a country over the coming days.</summary>
        public string? WeekLine(string country, DateOnly from, CultureOptions o, HolidayDays? held = null, int days = 7)
        {
            if (!o.Enabled)
            {
                return null;
            }
            // The window runs from from to from plus days, both inclusive, so the default of 7
            // covers eight dates.
            var to = from.AddDays(days);
            // Only festivals are moved onto official holidays; periods keep their rule dates.
            IEnumerable<(CultureSpan s, bool festival)> f = o.FestivalsOn
                ? Festivals(country, from, to).Select(s => (Acted(s, held, o.NagerWithinDays), true))
                : Array.Empty<(CultureSpan, bool)>();
            IEnumerable<(CultureSpan s, bool festival)> p = o.PeriodsOn
                ? Periods(country, from, to).Select(s => (s, false))
                : Array.Empty<(CultureSpan, bool)>();
            // Acted can move a festival earlier, so spans that now end before from are dropped
            // here; OrderBy is stable, so on equal starts a festival beats a period because
            // festivals come first in the concatenation.
            var next = f.Concat(p)
                .Where(x => x.s.End >= from)
                .OrderBy(x => x.s.Start)
                .FirstOrDefault();
            // With nothing found, FirstOrDefault gives the default tuple, whose span is null. A
            // found span reads like "Harvest week: Apr 19 to Apr 20 · families travel".
            return next.s == null ? null : $"{next.s.Name}: {Days(next.s)} · {Pull(next.s, next.festival)}";
        }

        /// <summary>The business and leisure weights of the periods running on a date, multiplied,
        /// and the first one's name; 1, 1 and null when none runs.</summary>
        public (double Business, double Leisure, string? Name) PeriodOn(string country, DateOnly day)
        {
            // A missing country leaves demand as it is and names no period.
            if (country == null || country.Length == 0)
            {
                return (1, 1, null);
            }
            // Any span running on the day passes the window test in Spans, because it ends on or
            // after the day; the 40-day lookback only moves the first year searched, so periods
            // that started in that year or the year before it are found.
            var active = Periods(country, day.AddDays(-40), day).Where(s => s.Contains(day)).ToList();
            // Weights multiply, e.g. business weights of 0.8 and 0.9 on the same day give 0.72;
            // the name is that of the first active span in zone order, then year order.
            return active.Count == 0 ? (1, 1, null) : (active.Aggregate(1.0, (x, s) => x * s.Business), active.Aggregate(1.0, (x, s) => x * s.Leisure), active[0].Name);
        }

        private static IEnumerable<CultureSpan> Spans(IEnumerable<CultureDay> days, DateOnly from, DateOnly to)
        {
            foreach (var d in days)
            {
                // Starting a year early catches spans dated by last year's rule that run into the
                // window, such as a period starting in late December seen from a January window.
                for (var year = from.Year - 1; year <= to.Year; year++)
                {
                    foreach (var start in CultureCalendar.Starts(d.Rule, year))
                    {
                        var s = start.AddDays(d.Offset);
                        // Days 1 gives a single day with end equal to start; zero or less asks
                        // CultureCalendar.MonthEnd for the end from the rule and the shifted
                        // start.
                        var e = d.Days > 0 ? s.AddDays(d.Days - 1) : CultureCalendar.MonthEnd(d.Rule, s);
                        // Inclusive overlap test: any span touching the window is returned,
                        // including one that starts before from.
                        if (e >= from && s <= to)
                        {
                            // Spans are produced lazily, in day order, then year, then start
                            // order, and carry the day's own Pull words and country list.
                            yield return new(d.Name, s, e, d.Business, d.Leisure, d.Pull, d.Countries);
                        }
                    }
                }
            }
        }

                /// <summary>Zones by country, built once and case-insensitive; a country listed in two
        /// zones keeps the first.</summary>
        private Dictionary<string, CultureZone> ZoneByCountry()
            => _byCountry ??= Zones.SelectMany(z => z.Countries.Select(c => (c, z))).GroupBy(x => x.c, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().z, StringComparer.OrdinalIgnoreCase);
}
