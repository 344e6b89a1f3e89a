/*
 * Turns one airport's gathered inputs into an ordered list of display lines: demand rank,
 * destination profile, seasonal swing, institutions, teams, upcoming events, resident and
 * second-home clients, head offices and offices. Build reads an AirportDrawInputs and
 * AirportDrawOptions and appends each section only when its data is present, so the list's order
 * is always the order of those sections. The private helpers share one formatting style for
 * counts, name lists, months and ordinals, all through the invariant culture. When no section
 * applies, a single fallback line is returned, so the list is never empty.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Airports;

/// <summary>
/// What draws clients to an airport, in order — demand, the destination itself, the season,
/// institutions, the teams it's home to, events, clients and their second homes, head offices and
/// offices, with a single line saying nothing does when none of them applies. A pure function.
/// </summary>
public static class AirportDraws
{
    /// <summary>
    /// Numbers and month names are formatted with the invariant culture, so text reads the same on
    /// every machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>"A, B, C, and 2 others"; only a count when no name is known.</summary>
    private static string Named(IReadOnlyList<string> known, int others, int top, string noun)
    {
        // With no names, only the count is shown, e.g. "2 firms". Otherwise names beyond top are
        // added to the others: known A, B, C, D with top 3 and 2 others gives "A, B, C, and 3
        // others".
        if (known.Count == 0) return Count(others, noun);   // Only a count, where nothing's been seen itself
        string list = string.Join(", ", known.Take(top)); int rest = Math.Max(0, known.Count - top) + others;
        return rest > 0 ? list + ", and " + Count(rest, "other") : list;
    }
    /// <summary>The player's own, as "Yours: A, B and 2 more"; empty when there are none.</summary>
    private static string Yours(IReadOnlyList<string> names, int top) =>
        names.Count > 0 ? "Yours: " + string.Join(", ", names.Take(top)) + More(names.Count - top, " ") : "";
    /// <summary>
    /// The middle-dot separator is used only when both parts are non-empty, so an empty side never
    /// leaves a dangling dot.
    /// </summary>
    private static string Join(string a, string b) => a.Length > 0 && b.Length > 0 ? a + " · " + b : a + b;
    /// <summary>
    /// Gives nothing for zero or negative n, so callers can pass "count minus top" without
    /// checking. Yours passes a leading space, giving "Yours: A, B, C and 2 more".
    /// </summary>
    private static string More(int n, string lead = "") => n > 0 ? lead + "and " + n.ToString(Inv) + " more" : "";
    /// <summary>
    /// Groups thousands, e.g. "1,234 clients". Only exactly 1 is singular, so zero reads "0
    /// clients".
    /// </summary>
    private static string Count(int n, string noun) => n.ToString("N0", Inv) + " " + noun + (n == 1 ? "" : "s");

    /// <summary>
    /// Only the first character is upper-cased; the rest is kept as given.
    /// </summary>
    private static string Title(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Callers pass only 1 to 12; 6 gives "Jun".
    /// </summary>
    private static string MonthName(int m) => System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m);

    /// <summary>The months as people read them — a run as "Jun-Sep", otherwise listed one by one.</summary>
    public static string Months(IReadOnlySet<int> months)
    {
        // Out-of-range months are dropped before sorting.
        var ms = months.Where(m => m is >= 1 and <= 12).OrderBy(m => m).ToList();
        if (ms.Count == 0) return "";
        int start = 0;
        // Finds where a run begins: the first month whose predecessor, wrapping from the last
        // entry to the first, isn't the month before it. For {1, 2, 11, 12}, index 2 (Nov) is the
        // first break, so the run becomes Nov, Dec, Jan, Feb and reads "Nov-Feb". With all twelve
        // there's no break, so the run starts at Jan.
        for (int i = 0; i < ms.Count; i++) if (ms[(i - 1 + ms.Count) % ms.Count] % 12 + 1 != ms[i]) { start = i; break; }
        var run = ms.Skip(start).Concat(ms.Take(start)).ToList();
        // A single month never counts as a run, so {6} reads "Jun" rather than "Jun-Jun".
        bool contiguous = run.Zip(run.Skip(1)).All(x => x.First % 12 + 1 == x.Second) && run.Count > 1;
        return contiguous ? MonthName(run[0]) + "-" + MonthName(run[^1]) : string.Join(", ", run.Select(MonthName));
    }

    private static string Ordinal(int n)
    {
        // 11, 12 and 13 take "th" despite their last digit, so 112 is "112th" while 22 is "22nd".
        int m = n % 100;
        if (m is 11 or 12 or 13) return n + "th";
        return (n % 10) switch { 1 => n + "st", 2 => n + "nd", 3 => n + "rd", _ => n + "th" };
    }

    /// <summary>
    /// Known institution kinds get a plural label; any other kind is shown as given.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "University" => "Universities", "Hospital" => "Hospitals", "Club" => "Clubs",
        "Convention" => "Conventions", "Studio" => "Studios", _ => kind,
    };

    public static IReadOnlyList<AirportDraw> Build(AirportDrawInputs i, AirportDrawOptions o)
    {
        var lines = new List<AirportDraw>();
        // top is at least 1, so every section shows at least one name even if the options say
        // zero.
        int top = Math.Max(1, o.TopPerKind);

        if (i.Demand is var (rank, of, pct, region, joint))
        {
            // The share is capped at both ends, so rounding never shows "0" or "100": 0.4 is
            // "Under 1", 99.7 is "Over 99", 42.6 is "43".
            string share = pct < 1 ? "Under 1" : pct >= 99.5 ? "Over 99" : pct.ToString("0", Inv);
            // Only an unshared first place reads "Busiest". A shared first reads "Joint 1st", and
            // rank 3 reads "3rd", as in "3rd of 12 in Region".
            string sharpest = rank == 1 && !joint ? "Busiest" : (joint ? "Joint " + Ordinal(rank) : Ordinal(rank));
            lines.Add(new AirportDraw("demand", "Demand",
                $"{sharpest} of {of} in {region}", $"{share}% of the region's new clients make their home here"));
        }
        if (i.Curated is { } c)
        {
            // Characters are title-cased and joined with middle dots; without any, a generic
            // phrase stands in.
            string who = i.Characters is { Count: > 0 } cs ? string.Join(" · ", cs.Select(Title)) : "A destination of its own";
            string types = string.Join(", ", c.TripTypes.OrderBy(t => t));
            int months = c.SeasonMonths.Count;
            // No season months, or all twelve, reads "all year".
            string season = months > 0 && months < 12 ? "in season " + Months(c.SeasonMonths) : "all year";
            lines.Add(new AirportDraw("destinations", "Destination", who,
                $"Weight {c.Weight.ToString("0.#", Inv)} of 10 · {types} · {season}",
                CityProfiles.IsResort(c, i.Characters) ? [CityProfiles.Resort(c, i.Characters, c.Name, i.Today)] : null));
        }
        // Needs exactly twelve monthly values and a positive average; otherwise there's no season
        // line and no division by zero.
        if (i.SeasonProfile is { Length: 12 } sp && sp.Average() is var avg && avg > 0)
        {
            // Against the airport's own year; shown only when it actually swings.
            double now = sp[i.Today.Month - 1] / avg;
            // IndexOf picks the first match, so on ties the earliest month is named peak or
            // quietest.
            int peakMonth = Array.IndexOf(sp, sp.Max()) + 1, quietMonth = Array.IndexOf(sp, sp.Min()) + 1;
            // With the default swing of 0.25 and an average of 100, a current month of 130 gives
            // 1.3, "Busier than usual now"; 80 gives 0.8, "Quieter than usual now".
            string heading = now >= 1 + o.SeasonSwing ? "Busier than usual now"
                : now <= 1 - o.SeasonSwing ? "Quieter than usual now" : "A usual month now";
            // The line appears when any month swings past the threshold, even if the current month
            // is usual.
            if (sp.Max() / avg >= 1 + o.SeasonSwing || sp.Min() / avg <= 1 - o.SeasonSwing)
                lines.Add(new AirportDraw("season", "Season", heading,
                    "Busiest in " + MonthName(peakMonth) + ", quietest in " + MonthName(quietMonth)));
        }
        // One line per institution kind, kinds and names both in ordinal order.
        foreach (var kind in i.Institutions.GroupBy(x => x.Kind).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var names = kind.OrderBy(x => x.Name, StringComparer.Ordinal).ToList();
            var known = names.Select(x => x.Name).ToList();
            // Chips go to the first top institutions of the listed kinds, each with its tied ids
            // or an empty list when none are recorded.
            var chips = DrawKinds.Institutions.Contains(kind.Key)
                ? names.Take(top).Select(x => CityProfiles.Institution(x, i.Tied?.GetValueOrDefault(x.Id) ?? Array.Empty<Guid>())).ToList()
                : null;   // Any other kind is left without chips
            // Both the caption and Rest carry the same "and N more" text.
            lines.Add(new AirportDraw("institutions", KindName(kind.Key), string.Join(", ", known.Take(top)),
                More(known.Count - top), chips, More(known.Count - top)));
        }
        // The teams based here, by league, then by name.
        if (i.Teams.Count > 0)
        {
            // The label is singular for a single team; each name carries its league in brackets.
            var all = i.Teams.OrderBy(t => t.League, StringComparer.Ordinal).ThenBy(t => t.Name, StringComparer.Ordinal).ToList();
            var names = all.Select(t => t.Name + " (" + t.League + ")").ToList();
            lines.Add(new AirportDraw("teams", names.Count == 1 ? "Team" : "Teams", string.Join(", ", names.Take(top)),
                More(names.Count - top),
                new List<DrawChip>(all.Take(top).Select(t => CityProfiles.Team(t))),
                More(names.Count - top)));
        }
        // Past events are dropped; only the soonest top remain, same-day events ordered by name.
        foreach (var e in i.Events.Where(e => e.Date >= i.Today).OrderBy(e => e.Date).ThenBy(e => e.Name, StringComparer.Ordinal).Take(top))
        {
            int inDays = e.Date.DayNumber - i.Today.DayNumber;
            // Day difference: 0 is "today", 1 "tomorrow", 5 "in 5 days".
            string when = inDays == 1 ? "tomorrow" : inDays == 0 ? "today" : $"in {inDays} days";
            lines.Add(new AirportDraw("events", "Event", e.Name, e.Date.ToString("d MMM", Inv) + " · " + when +
                (e.Kind.Length > 0 ? " · tier " + e.Kind : ""), [CityProfiles.Event(e.Name, e.Date, e.Kind, i.Icao, i.Today)]));
        }
        // A non-null known-second-homes list selects separate client and second-home lines with a
        // chip; null falls back to one combined line.
        if (i.KnownSecondHomes is { } knownHomes)
        {
            if (i.Residents > 0) lines.Add(new AirportDraw("clients", "Clients", Count(i.Residents, "client") + " live here",
                Yours(i.KnownClients, top)));
            if (i.SecondHomes > 0)
            {                                       // How often they're here, in the pull's own caption
                // The how-often text comes from the second-home profile built from each client's
                // months, and is empty when there are none.
                string overview = i.SecondHomeMonths is { Count: > 0 } months ? CityProfiles.SecondHomes(months, Array.Empty<Guid>()).Detail : "";
                // The verb agrees with the count: "1 client keeps", "3 clients keep".
                string kept = i.SecondHomes == 1 ? "keeps" : "keep";
                lines.Add(new AirportDraw("clients", "Second homes", Count(i.SecondHomes, "client") + " " + kept + " a second home here",
                    Yours(knownHomes, top),
                    [new DrawChip("SecondHome", Count(i.SecondHomes, "client") + " " + kept + " one here", i.Icao,
                        Join(overview, Yours(knownHomes, top)),
                        Clients: i.MySecondHomes is { Count: > 0 } mine ? mine : null)]));
            }
        }
        else if (i.Residents + i.SecondHomes > 0)
        {
            // Combined form: either or both counts, joined with a middle dot.
            var counts = new List<string>();
            if (i.Residents > 0) counts.Add(Count(i.Residents, "client") + " live here");
            if (i.SecondHomes > 0) counts.Add(Count(i.SecondHomes, "client") + " keep a second home here");
            lines.Add(new AirportDraw("clients", "Clients", string.Join(" · ", counts),
                Yours(i.KnownClients, top)));
        }
        // Names come from HeadOffices, but the chips and Rest come from KnownHeadIds. With 5 known
        // firms, top 3 and 2 others, Rest reads "and 4 other firms".
        if (i.HeadOffices.Count + i.OtherHeadOffices > 0)
        {
            // Head offices are named by their firm; the known ones are chipped.
            lines.Add(new AirportDraw("firms", "Head offices",
                Named(i.HeadOffices, i.OtherHeadOffices, top, "firm"), "",
                i.KnownHeadIds is { Count: > 0 } heads
                    ? new List<DrawChip>(heads.Take(top).Select(f => new DrawChip("Firm", f.Name, i.Icao, "", false, f.ClientId))) : null,
                i.KnownHeadIds is { Count: > 0 } head && head.Count - top + i.OtherHeadOffices > 0
                    ? "and " + Count(Math.Max(0, head.Count - top) + i.OtherHeadOffices, "other firm") : ""));
        }
        if (i.Offices.Count + i.OtherOffices > 0)
        {
            // Offices get a name list only, with no chips or rest text.
            lines.Add(new AirportDraw("firms", "Offices", Named(i.Offices, i.OtherOffices, top, "firm"), ""));
        }
        // Keeps the list non-empty when no section applied.
        if (lines.Count == 0)
            lines.Add(new AirportDraw("demand", "Clients", "Nothing draws clients here yet", ""));
        return lines;
    }
}
