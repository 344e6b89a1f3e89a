/*
 * Filters out noisy provider listings, then merges listings in source-priority order. Each
 * incoming row is checked against already-kept rows in nearby day buckets; a match folds the row's
 * missing details into the earlier, better-ranked row instead of adding a new one. Matching relies
 * on shared helpers: Key folds text into accent-free lowercase keys cached process-wide,
 * SimilarNames compares word sets, and SamePlace compares airports, then coordinates, then cities.
 * Importance, Tier and PullPercent turn the configured league, category, stage and tier tables
 * into a score and a distance falloff. FindTeam resolves competitor strings through per-list
 * indexes held weakly against the list instance.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using BelveRo.Core.Clients;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Events;

/// <summary>How the merged list picks its rows.</summary>
public static class EventRules
{
    /// <summary>Drop low-value Ticketmaster listings (parking, passes, suites, packages, VIP listings and tours outside music and comedy) and listings that start before the range.</summary>
    public static bool IsTicketmasterNoise(RealEvent e, DateOnly rangeStart)
    {
        // Runs before the name tests, so a row dated before the range is dropped whatever it is
        // called.
        if (e.LocalDate < rangeStart) return true;
        // Lowercasing lets the lowercase noise phrases match as plain substrings regardless of
        // case; for example, "Stadium Parking Pass" hits on "parking".
        var name = " " + e.Name.ToLowerInvariant();
        // Category only affects the tour test: a music or comedy "World Tour" survives while a
        // sports "Stadium Tour" is dropped, and a whole-word VIP is dropped in every category.
        return TicketmasterNoise.Any(name.Contains)
            || VipWord.IsMatch(e.Name)
            || (e.Category is not (EventCategory.Music or EventCategory.Theatre) && TourWord.IsMatch(e.Name));
    }

    /// <summary>
    /// These phrases are matched as substrings of the lowercased name, so each one also hits inside
    /// longer words; for example, "suite" is found in "suites".
    /// </summary>
    private static readonly string[] TicketmasterNoise =
    [
        "parking", "parkwhiz", "justpark", "museum", "season ticket", "suite", "upgrade", "meet & greet", "meet and greet",
        "package", "2-day", "3-day", "4-day", "general admission pass", "gift card", "voucher",
    ];

    /// <summary>Whole-word “tour(s)” and “vip”, which a substring test would also find inside other words.</summary>
    private static readonly System.Text.RegularExpressions.Regex TourWord =
        new(@"\btours?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex VipWord =
        new(@"\bvip\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Collapse duplicates, keeping the row from the source that ranks first. Different providers carry different subsets, so big sporting events would otherwise appear two or three times. Rows match within a day (ten days when one is a recurring row) on the fixture when both have one, otherwise on place and name; the surviving row fills its gaps from the rows it absorbs.</summary>
    /// <param name="regionOf">Airport to region, null if unknown. Two different airports in the same region count as the same place.</param>
    public static List<RealEvent> Merge(
        IEnumerable<RealEvent> events,
        IReadOnlyList<string> sourcePriority,
        Func<string, string?>? regionOf = null)
    {
        // Maps a source name to its position in sourcePriority; TryAdd keeps the first position
        // when a name is listed twice. Sources not listed get Count, which ranks them after every
        // listed source.
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < sourcePriority.Count; i++) rank.TryAdd(sourcePriority[i], i);
        var kept = new List<RealEvent>();
        var byDay = new Dictionary<int, List<int>>(); // indexes into kept, by local day
        // Kept separate so that an ordinary row can scan ten days of recurring rows while scanning
        // only its own day, plus or minus one, for everything else.
        var recurringByDay = new Dictionary<int, List<int>>(); // the same, for recurring rows only
        // Sorting by rank and then by ordinal Id makes the result independent of input order. The
        // first row to claim a slot is always the best-ranked one, so later rows can only be
        // absorbed into it.
        foreach (var e in events.OrderBy(e => rank.GetValueOrDefault(e.Source, sourcePriority.Count)).ThenBy(e => e.Id, StringComparer.Ordinal))
        {
            // This is an index into kept. The loops keep the lowest matching index, and because
            // rows are kept in rank order, that is the best-ranked candidate. The `at < match`
            // test skips SameEvent for candidates that could not improve on it.
            var match = -1;
            var recurring = e.Source == "Recurring";
            var win = recurring ? 10 : 1; // recurring rows match over a wider window
            // Example: a recurring row on day 100 scans buckets 90 to 110 of all kept rows, while
            // an ordinary row on day 100 scans 99 to 101.
            for (var day = e.LocalDate.DayNumber - win; day <= e.LocalDate.DayNumber + win; day++)
            if (byDay.TryGetValue(day, out var bucket))
            foreach (var at in bucket)
            if (match < 0 || at < match)
            if (SameEvent(kept[at], e, regionOf))
                match = at;
            // An ordinary row also looks ten days out, but only at recurring rows, because a
            // recurring pair is allowed ten days either way. Recurring rows within one day were
            // already seen in byDay, and seeing them again cannot change the lowest index.
            if (!recurring)
            for (var day = e.LocalDate.DayNumber - 10; day <= e.LocalDate.DayNumber + 10; day++)
            if (recurringByDay.TryGetValue(day, out var group))
            foreach (var at in group)
            if (match < 0 || at < match)
            if (SameEvent(kept[at], e, regionOf))
                match = at;
            // With no match, the row is filed under its own day at the index it is about to take
            // in kept, and also under recurringByDay if it is recurring.
            if (match < 0)
            {
                if (!byDay.TryGetValue(e.LocalDate.DayNumber, out var sameDay)) byDay[e.LocalDate.DayNumber] = sameDay = [];
                sameDay.Add(kept.Count);
                if (recurring)
                {
                    if (!recurringByDay.TryGetValue(e.LocalDate.DayNumber, out var sameDayRecurring)) recurringByDay[e.LocalDate.DayNumber] = sameDayRecurring = [];
                    sameDayRecurring.Add(kept.Count);
                }
                kept.Add(e);
                continue;
            }

            // The higher-ranked row wins the slot, but it inherits whichever details the loser had and it did not: a listing with nothing but a title may rank higher than a record that knows exactly which airport is nearby, so throwing the match away would be a loss rather than a cleanup.
            var winner = kept[match];
            // Only null fields are filled, so values the winner already has are never overwritten
            // by a lower-ranked row.
            winner.Venue ??= e.Venue;
            winner.City ??= e.City;
            winner.Country ??= e.Country;
            // Latitude and longitude move as a pair, so the winner never ends up with one
            // coordinate from each row.
            if (winner.Latitude == null && e.Latitude != null)
                (winner.Latitude, winner.Longitude) = (e.Latitude, e.Longitude);
            winner.Stage ??= e.Stage;
            winner.AirportIcao ??= e.AirportIcao;
            // Teams also move as a pair, and only when the winner names neither team.
            if (winner.HomeTeam == null && winner.AwayTeam == null)
                (winner.HomeTeam, winner.AwayTeam) = (e.HomeTeam, e.AwayTeam);
            // The larger importance is kept, so merging never lowers a row's importance.
            winner.Importance = Math.Max(winner.Importance, e.Importance);
            // When the absorbed row is recurring, the kept row takes its Id. It also takes the
            // recurring row's League and Category, unless the kept row came from Calendar.
            if (recurring)
            {
                winner.Id = e.Id;
                if (winner.Source != "Calendar")
                    (winner.League, winner.Category) = (e.League, e.Category);
            }
        }
        // Rows come back in rank-then-Id order, not in input order.
        return kept;
    }

    private static bool SameEvent(RealEvent a, RealEvent b, Func<string, string?>? regionOf)
    {
        // Rows from the same source never merge, so one provider's own duplicates all survive.
        if (a.Source == b.Source) return false;
        var recurring = a.Source == "Recurring" || b.Source == "Recurring";
        // This is the same window the caller scans. For example, days 100 and 102 can match only
        // when one of the two rows is recurring.
        if (Math.Abs(a.LocalDate.DayNumber - b.LocalDate.DayNumber) > (recurring ? 10 : 1)) return false;
        if (recurring) // a recurring row matches only a team-less row at the same place with a similar name
            return a.HomeTeam == null && b.HomeTeam == null && SamePlace(a, b, regionOf) && SimilarNames(a.Name, b.Name);
        // When both fixtures are known, the teams decide alone, in either home/away order. A
        // mismatch returns false without trying the final, place or name tests below.
        if (a.HomeTeam != null && a.AwayTeam != null && b.HomeTeam != null && b.AwayTeam != null)
            return Same(a.HomeTeam, b.HomeTeam) && Same(a.AwayTeam, b.AwayTeam) || Same(a.HomeTeam, b.AwayTeam) && Same(a.AwayTeam, b.HomeTeam);
        // Finals of one league on one date are one event, whatever teams each row names.
        if (a.Stage == "Final" && b.Stage == "Final" && a.LocalDate == b.LocalDate && LeagueAlias(a.League) == LeagueAlias(b.League)) return true;
        // Events without teams unite by place and name.
        if (a.HomeTeam == null && b.HomeTeam == null && SamePlace(a, b, regionOf) && SimilarNames(a.Name, b.Name)) return true;
        // This is the last resort: the same date, the same folded name and the same folded venue.
        // Row a must have a venue for this test to pass.
        return a.LocalDate == b.LocalDate && Same(a.Name, b.Name) && a.Venue != null && Same(a.Venue, b.Venue ?? "");
    }

    /// <summary>Same place = the same airport (or two airports of one region) when both rows name one, otherwise within 35 nm by coordinates, otherwise the same city.</summary>
    private static bool SamePlace(RealEvent a, RealEvent b, Func<string, string?>? regionOf)
    {
        // Airports decide whenever both rows name one, even if their coordinates would say
        // otherwise. A region match needs a non-null region for the first airport.
        if (a.AirportIcao is { } ai && b.AirportIcao is { } bi)
            return ai == bi || (regionOf is not null && regionOf(ai) is { } ap && ap == regionOf(bi));
        // Coordinates are used only when both rows carry both values; a distance of exactly 35 nm
        // still counts as the same place.
        if (a.Latitude is { } alat && a.Longitude is { } alon && b.Latitude is { } blat && b.Longitude is { } blon)
            return GeoMath.DistanceNm(alat, alon, blat, blon) <= 35;
        // Without airports or full coordinates, only the folded city names decide, and a missing
        // city on either side means different places.
        return a.City != null && b.City != null && Same(a.City, b.City);
    }

    /// <summary>Do two names plausibly name the same event? The shared words must include one that is not generic and make up at least 60% of the shorter name's words.</summary>
    public static bool SimilarNames(string a, string b)
    {
        var wa = Words(a);
        var wb = Words(b);
        // A name that yields no usable words, such as one made only of a year, never matches.
        if (wa.Count == 0 || wb.Count == 0) return false;
        List<string> hit = wa.Intersect(wb).ToList();
        // Example: "Monaco Grand Prix 2025" gives {monaco, grand, prix} and "Grand Prix de Monaco"
        // gives {grand, prix, de, monaco}. Three words are shared, monaco is not generic, and 3 ≥
        // ceil(0.6 × 3) = 2, so the names match.
        return hit.Any(w => !GenericWords.Contains(w)) && hit.Count >= Math.Ceiling(0.6 * Math.Min(wa.Count, wb.Count));
    }

    /// <summary>Words that carry no identity between events on their own.</summary>
    private static readonly HashSet<string> GenericWords = new(StringComparer.Ordinal)
    {
        "the", "of", "and", "for", "in", "at", "on", "de", "la", "le", "du", "des", "del", "di", "el", "en",
        "annual", "international", "world", "summit", "conference", "conf", "festival", "fest", "grand", "prix", "open", "cup", "championship", "championships",
        "awards", "award", "show", "week", "expo", "fair", "edition", "games", "final", "finals", "tournament", "meeting", "forum", "day", "days", "leaders",
    };

    private static readonly System.Text.RegularExpressions.Regex NonWord =
        new(@"[^\p{L}\p{Mn}\p{N}]+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches whole tokens such as 2025 or 3rd. These are removed so that edition numbers never
    /// count as shared or differing words.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex YearOrOrdinal =
        new(@"^(\d{4}|\d+(st|nd|rd|th))$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Distinct lowercased tokens of letters and digits, at least two long, without years and ordinals.</summary>
    private static HashSet<string> Words(string name) =>
        NonWord.Split(name.Normalize(System.Text.NormalizationForm.FormD))
            .Select(w => new string([.. w.Where(char.IsLetterOrDigit)]).ToLowerInvariant())
            .Where(w => w.Length >= 2 && !YearOrOrdinal.IsMatch(w))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Fold the full names of the major leagues onto their abbreviations, so “National Basketball Association” and “NBA” share a key.</summary>
    private static string LeagueAlias(string? league) => Key(league) switch
    {
        "nationalbasketballassociation" => "nba",
        "nationalhockeyleague" => "nhl",
        "nationalfootballleague" => "nfl",
        "majorleaguebaseball" => "mlb",
        var l => l,
    };

    /// <summary>How much an event’s arrival is worth, 0 .. 1. The league (and, for those absent from the table, the provider’s category) sets the base; the stage multiplies it, since a final or a playoff decides something and a qualifier does not.</summary>
    public static double Importance(RealEvent e, EventOptions options)
    {
        // A known league wins over the category even when its configured value is lower; if
        // neither is known, the base is 0.
        double baseline = options.LeagueImportance.TryGetValue(e.League, out var league)
            ? league
            : options.CategoryImportance.TryGetValue(e.Category.ToString(), out var category) ? category : 0;
        // A stage missing from StageFactor multiplies by 1. Example: a league worth 0.6 at a stage
        // with factor 1.5 scores 0.9.
        double factor = e.Stage is { } s && options.StageFactor.TryGetValue(s, out var f) ? f : 1.0;
        // The score is rounded to two decimals; no clamp is applied here.
        return Math.Round(baseline * factor, 2);
    }

    /// <summary>Whether the event’s importance reaches the configured major line (never when that line is zero).</summary>
    public static bool IsMajor(RealEvent e, EventOptions options) => options.MajorAt > 0 && e.Importance >= options.MajorAt;

    /// <summary>The highest tier whose minimum this importance clears, or none.</summary>
    public static EventTier? Tier(RealEvent e, EventOptions options) =>
        options.Tiers.Where(t => e.Importance >= t.MinImportance).MaxBy(t => t.MinImportance);

    /// <summary>What share of people the event pulls at this distance: the tier’s pull, falling off as 1 / (1 + (nm/reach)²), so it halves at the tier’s reach. Nothing below the lowest tier or for a tier without reach.</summary>
    public static double PullPercent(RealEvent e, double nm, EventOptions options, int tiersUp = 0)
    {
        // This is the highest tier whose minimum the stored Importance reaches; null means the
        // event is below every tier.
        var tier = Tier(e, options);
        if (tier == null) return 0;
        // Lift the event that many tiers higher, stopping at the top tier.
        if (tiersUp > 0)
        {
            // Tiers are sorted highest first, so subtracting tiersUp from the index moves up, and
            // Math.Max stops at the top tier. Example: with tiers at 0.3, 0.6 and 0.9, an event in
            // the 0.3 tier moves to 0.6 with tiersUp 1 and to 0.9 with tiersUp 5.
            var descending = options.Tiers.OrderByDescending(t => t.MinImportance).ToList();
            tier = descending[Math.Max(0, descending.IndexOf(tier) - tiersUp)];
        }
        // This also prevents dividing by zero reach below.
        if (tier.ReachNm <= 0) return 0;
        // Example: a pull of 40 with a reach of 200 nm gives 40 at 0 nm, 20 at 200 nm, and 8 at
        // 400 nm, which is 40 / (1 + 4).
        return tier.PullPercent / (1 + Math.Pow(nm / tier.ReachNm, 2));
    }

    /// <summary>Whether this event matches a client interest: the interest’s rule lists the categories and leagues it covers.</summary>
    public static bool IsOfInterest(RealEvent e, string interest, EventOptions options) =>
        options.Interests.TryGetValue(BelveRo.Core.Clients.ClientInterests.EventKey(interest), out var rule)
        && (rule.Categories.Contains(e.Category.ToString()) || rule.Leagues.Contains(e.League));

    // Built once per team list, not once per call: callers query in a loop and every query would otherwise re-scan all teams and their aliases.
    private static readonly ConditionalWeakTable<IReadOnlyList<Team>, TeamIndex> TeamIndexes = [];

    /// <summary>
    /// Count is recorded at build time so that FindTeam can detect a list whose size has changed;
    /// only a size change triggers a rebuild.
    /// </summary>
    private sealed class TeamIndex(IReadOnlyList<Team> teams)
    {
        public int Count { get; } = teams.Count;
        public TeamPool All { get; } = new(teams);
        /// <summary>
        /// Teams are grouped by LeagueAlias, so teams listed under "National Hockey League" and
        /// under "NHL" share one pool.
        /// </summary>
        public Dictionary<string, TeamPool> ByLeague { get; } = teams.GroupBy(t => LeagueAlias(t.League))
            .ToDictionary(g => g.Key, g => new TeamPool([.. g]));
    }

    private sealed class TeamPool
    {
        public TeamPool(IReadOnlyList<Team> teams)
        {
            foreach (var t in teams)
            {
                // TryAdd keeps the first team for a repeated name, key or alias; a later team with
                // the same entry can be found only through its other entries.
                ByName.TryAdd(t.Name, t);
                ByKey.TryAdd(Key(t.Name), t);
                foreach (var alias in t.Aliases ?? [])
                    ByAlias.TryAdd(Key(alias), t);
            }
        }

        public Dictionary<string, Team> ByName { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Team> ByKey { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Team> ByAlias { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>The team a provider’s competitor string refers to, by exact name, folded name or alias; the event’s own league is searched first, then all teams.</summary>
    public static Team? FindTeam(string name, string? league, IReadOnlyList<Team> teams)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The index is built on first use. The table holds the list weakly, so the index does not
        // outlive the list.
        var index = TeamIndexes.GetValue(teams, t => new TeamIndex(t));
        if (index.Count != teams.Count) TeamIndexes.AddOrUpdate(teams, index = new TeamIndex(teams)); // a list whose size changed since it was indexed is indexed again
        // The event's own league first, all teams as the fallback.
        var pool = league != null && index.ByLeague.TryGetValue(LeagueAlias(league), out var byLeague) ? byLeague : index.All;
        var a = (name, key: Key(name));
        // The search widens to all teams only after a league pool missed, so a name filed under
        // another league can still resolve.
        return Lookup(pool, a)
            ?? (pool != index.All ? Lookup(index.All, a) : null);
    }

    /// <summary>Exact name first, then the folded name, then an alias.</summary>
    private static Team? Lookup(TeamPool p, in (string name, string key) a) =>
        p.ByName.GetValueOrDefault(a.name) ?? p.ByKey.GetValueOrDefault(a.key) ?? p.ByAlias.GetValueOrDefault(a.key);
    /// <summary>
    /// Compares folded keys, so case, accents, punctuation and one trailing club suffix are all
    /// ignored.
    /// </summary>
    private static bool Same(string? a, string? b) => Key(a) == Key(b);

    /// <summary>Club suffixes dropped from the end of a key, the first that fits, when more than three characters remain.</summary>
    private static readonly string[] ClubSuffixes = ["afc", "fc", "cf", "sc"];

    // Folded keys, remembered up to 50,000 entries; beyond that, keys are folded without being stored.
    private static readonly ConcurrentDictionary<string, string> Keys = new(StringComparer.Ordinal);

    public static string Key(string s)
    {
        // A hit returns the key folded earlier for exactly this input string.
        if (Keys.TryGetValue(s, out var cached)) return cached;
        // FormD splits an accented letter into its base letter and a combining mark. The loop
        // drops the mark along with every other character that is not a letter or digit.
        var chars = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(chars.Length);
        foreach (var c in chars)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        // Accents are gone above; a trailing club suffix goes here, so “Zlín FC” and “Zlin” share a key.
        var k = sb.ToString();
        // At most one suffix is removed, tried in array order, so "Wimbledon AFC" loses "afc"
        // rather than only "fc". A short key such as "afc" stays unchanged because too few
        // characters would remain.
        foreach (var suffix in ClubSuffixes) if (k.Length > suffix.Length + 3 && k.EndsWith(suffix, StringComparison.Ordinal)) { k = k[..^suffix.Length]; break; }
        // TryAdd keeps whichever fold for this string was stored first; the fold itself does not
        // depend on the cache.
        if (Keys.Count < 50_000) Keys.TryAdd(s, k);
        return k;
    }
}
