/*
 * Turns the lists an advisor already has loaded into one CityProfile. Every list is filtered
 * through a single case-insensitive test for membership in the region's airports, then sorted into
 * page order and mapped to DrawChip records by the chip builders further down. Build is the entry
 * point: it calls PlaceTypes when leisure interests are on, and ClientTypes folds those place
 * chips into the interest chips it derives from the year's events. Relative wording such as days
 * until an event or whether a resort is in season is computed against the Today passed in. Output
 * therefore depends only on the inputs.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Core.Airports;

/// <summary>
/// The metro profile a city page presents: every number the page shows, built from data the
/// advisor already has loaded, filtered to the metro's own airports.
/// </summary>
public static class CityProfiles
{
    /// <summary>
    /// The invariant culture keeps the "d MMM" dates and the N0 counts identical whatever the
    /// server's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The section of an interest drawn from resorts.</summary>
    public const string ResortsSection = "Resorts";

    /// <summary>The institution kind, and the interest section, for arts places.</summary>
    public const string ArtsSection = "Arts";

    /// <summary>The position of an institution kind in <see cref="DrawKinds.Institutions"/>;
    /// -1 when it is not there.</summary>
    static int Order(string kind)
    {
        // The loop never breaks, so a kind listed twice takes its last position. A kind that is
        // absent keeps -1 and would sort first, but Build drops such kinds before sorting.
        var fixed_ = -1;
        for (var i = 0; i < DrawKinds.Institutions.Count; i++)
            if (DrawKinds.Institutions[i] == kind) fixed_ = i;
        return fixed_;
    }

    /// <summary>The page's numbers from what the advisor already has, each list filtered to the
    /// region's airports.</summary>
    public static CityProfile Build(CityProfileInputs i)
    {
        var fields = i.Region.Airports;
        // ICAO codes match case-insensitively, so "egll" counts as a region airport when the
        // region lists "EGLL". Every list below is filtered through this one test.
        bool in_(string icao) => fields.Contains(icao, StringComparer.OrdinalIgnoreCase);

        // In the draw's kind order, then by name, with the clients tied to each.
        var institutions = i.Institutions
            .Where(x => in_(x.AirportIcao) && DrawKinds.Institutions.Contains(x.Kind))
            .OrderBy(x => Order(x.Kind), Comparer<int>.Default).ThenBy(x => x.Name, StringComparer.Ordinal)
            .Select(x => Institution(x, i.Tied.GetValueOrDefault(x.Id) ?? [], field: true))
            .ToList();
        // Upcoming events, soonest first.
        var events = i.Events
            .Where(e => in_(e.Icao) && e.Date >= i.Today)
            .OrderBy(e => e.Date).ThenBy(e => e.Name, StringComparer.Ordinal)
            .Select(e => Event(e.Name, e.Date, e.Tier, e.Icao, i.Today, field: true))
            .ToList();
        // League, then team within it.
        var teams = i.Teams
            .Where(t => in_(t.AirportIcao))
            .OrderBy(t => t.League, StringComparer.Ordinal).ThenBy(t => t.Name, StringComparer.Ordinal)
            .Select(Team)
            .ToList();
        // Where the teams play, listed after the teams: each venue with the soonest event it hosts.
        teams.AddRange(i.Venues
            .Where(v => in_(v.Icao))
            .OrderBy(v => v.Venue, StringComparer.Ordinal)
            .Select(v =>
            {
                // Searches every event, not only those at the region's airports, because venues
                // are matched by their normalised EventRules.Key. Past events are skipped, and
                // MinBy yields null when nothing is upcoming.
                var first = i.Events
                    .Where(e => e.Venue != null && EventRules.Key(e.Venue) == EventRules.Key(v.Venue) && e.Date >= i.Today)
                    .MinBy(e => e.Date);
                // A venue with an upcoming event reads like "Hosts Final, 7 Jun · EGLL"; otherwise
                // the detail is just its ICAO code.
                var detail = first != null
                    ? $"Hosts {first.Name}, {first.Date.ToString("d MMM", Inv)} · {v.Icao}"
                    : v.Icao;
                // Venue chips go into the teams list so the page shows them right after the teams.
                return new DrawChip("Venue", v.Venue, v.Icao, detail);
            }));
        // Known firms at the metro's airports, by name.
        var firms = i.KnownFirms
            .Where(f => in_(f.Icao))
            .OrderBy(f => f.Firm, StringComparer.Ordinal)
            .Select(f => new DrawChip("Firm", f.Firm, f.Icao, f.Icao, false, f.Id))
            .ToList();
        // The financial centre, when it is at one of the metro's airports.
        DrawChip? centre = i.Centre is { } c && in_(c.Icao)
            ? new DrawChip("Finance", c.City, c.Icao, $"Financial centre, GFCI rank {c.GfciRank.ToString(Inv)} · {c.Icao}")
            : null;

        // Heaviest weight comes first, with ties broken by ICAO. The name shown is the Places
        // entry for the airport when there is one, else the destination's own name.
        var resorts = i.Curated
            .Where(d => in_(d.Icao) && IsResort(d, i.Characters.GetValueOrDefault(d.Icao)))
            .OrderByDescending(d => d.Weight).ThenBy(d => d.Icao, StringComparer.Ordinal)
            .Select(d => Resort(d, i.Characters.GetValueOrDefault(d.Icao), i.Places.GetValueOrDefault(d.Icao) ?? d.Name, i.Today))
            .ToList();

        // With no second-home data there is no chip at all, rather than one counting zero clients.
        var pulse = i.SecondHomeMonths.Count > 0 ? SecondHomes(i.SecondHomeMonths, i.MySecondHomes) : null;
        var airports = i.Airports.Where(a => in_(a.Icao)).ToList();
        // The metro's travel across the year as shares of the yearly mean; null without a
        // twelve-month profile or with no travel in it.
        double[]? rhythm = null;
        var series = i.SeasonProfile;
        // Each month becomes a share of the yearly mean: a profile averaging 10 with July at 15
        // gives July 1.5. A profile of any other length is ignored, and an all-zero profile leaves
        // rhythm null instead of dividing by zero.
        if (series != null && series.Length == 12)
        {
            var mean = series.Average();
            if (mean > 0) rhythm = series.Select(m => m / mean).ToArray();
        }
        // The airport flag is true when any metro airport is measured, and negative OtherFirms
        // counts are clamped to zero. ClientTypes gets the year's events (empty when null), only
        // the teams at the metro, and place chips only when LeisureInterests is set.
        return new CityProfile(
            i.Region.Id,
            i.Region.Name,
            i.Region.Size.ToString(),
            i.Region.Country,
            airports,
            airports.Any(a => a.Measured),
            rhythm,
            i.Rhythm,
            institutions,
            events,
            teams,
            resorts,
            centre,
            firms,
            Math.Max(0, i.OtherFirms),
            pulse,
            60,
            ClientTypes(i.YearEvents ?? Array.Empty<RealEvent>(), i.EventOptions, [.. i.Teams.Where(t => in_(t.AirportIcao))], in_, i.TypeDays, 20,
                i.LeisureInterests ? PlaceTypes(i, in_) : null),
            null);
    }

    /// <summary>The place interests a metro speaks to: culture, from its arts institutions when a
    /// leisure destination there is near arts, and every other interest from the characters of
    /// its resorts, with the places that carry it.</summary>
    public static IReadOnlyList<DrawChip> PlaceTypes(CityProfileInputs i, Func<string, bool> here)
    {
        // Chips come out in the order of ClientInterests.PlaceInterests, one per interest the
        // metro can support.
        var m = new List<DrawChip>();
        // The metro's resorts are found once here and reused for every non-culture interest.
        var resorts = i.Curated.Where(d => here(d.Icao) && IsResort(d, i.Characters.GetValueOrDefault(d.Icao))).ToList();
        foreach (var key in ClientInterests.PlaceInterests)
            if (key == "culture-lover")
            {
                // Arts places at the metro, offered when one of its leisure destinations is near arts;
                // without the data to tell, any leisure destination will do.
                var count = i.Institutions.Count(x => here(x.AirportIcao) && x.Kind == ArtsSection);
                // Leisure destinations here decide whether arts places are worth offering.
                var leisure = i.Curated.Where(d => here(d.Icao) && d.TripTypes.Contains(TripType.Leisure)).ToList();
                // When leisure options, a position lookup and the arts data are all present, at
                // least one leisure destination must have an arts place counted near it. Without
                // them, any leisure destination at the metro is enough.
                var near = i.Leisure is { } options && i.PositionOf is { } positionOf && i.Arts is { } arts
                    ? leisure.Any(d => LeisureInterests.CountNear(arts, ArtsSection, d.Icao, positionOf, i.CityOf, options) > 0)
                    : leisure.Count > 0;
                // Both an arts institution and a qualifying leisure destination are required,
                // giving text such as "3 arts places".
                if (count > 0 && near)
                    m.Add(new DrawChip("Interest", Count(count, "arts place"), "", "", Interest: key, Section: ArtsSection));
            }
            else
            {
                // A metro with enough arts and hospital institutions also counts its city resorts
                // as food places.
                bool bigTable = i.FoodCityMinInstitutions > 0
                    && i.Institutions.Count(x => here(x.AirportIcao) && x.Kind is ArtsSection or "Hospital") >= i.FoodCityMinInstitutions;
                // A resort carries the interest when one of its filed characters is among those
                // ClientInterests.Characters maps the key to. For "foodie" a "city" resort also
                // counts when bigTable holds, which never happens while FoodCityMinInstitutions is
                // zero or below.
                var eats = resorts
                    .Where(d => i.Characters.GetValueOrDefault(d.Icao) is { } ch
                        && (ClientInterests.Characters(key).Any(ch.Contains)
                            || (key == "foodie" && bigTable && ch.Contains("city"))))
                    .OrderByDescending(d => d.Weight).ThenBy(d => d.Icao, StringComparer.Ordinal).ToList();
                // An interest with no matching resort produces no chip.
                if (eats.Count == 0) continue;
                // The text counts matching resorts, while the detail names at most three distinct
                // place names and adds a count of the rest. The two can differ when airports share
                // a place name.
                var places = eats.Select(d => i.Places.GetValueOrDefault(d.Icao) ?? d.Name).Distinct(StringComparer.Ordinal).ToList();
                m.Add(new DrawChip("Interest", Count(eats.Count, "place"), "",
                    string.Join(", ", places.Take(3)) + (places.Count > 3 ? " and " + Count(places.Count - 3, "more") : ""),
                    Interest: key, Section: ResortsSection));
            }

        return m;
    }

    /// <summary>What the clients here are of: the year's events at the metro's busiest fields that
    /// match each interest, the place interests merged in, and the games its teams play there.</summary>
    public static IReadOnlyList<DrawChip> ClientTypes(IReadOnlyList<RealEvent> year, EventOptions? options,
        IReadOnlyList<Team> teams, Func<string, bool> here, int days = 365, int mostFields = 20,
        IReadOnlyList<DrawChip>? places = null)
    {
        // Interest chips are appended in the order their keys are visited, and place and fan chips
        // follow.
        var m = new List<DrawChip>();
        var within = Within(days);
        // Keeps the busiest airports at the metro by event count, ties by code. At least one is
        // kept even when mostFields is zero or negative, and events without an airport are
        // ignored.
        var fields = year.Where(e => e.AirportIcao is { } icao && here(icao))
            .GroupBy(e => e.AirportIcao!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(Math.Max(1, mostFields)).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only events at those busiest airports are counted for interests and games.
        var hosting = year.Where(e => e.AirportIcao is { } icao && fields.Contains(icao)).ToList();
        // Without options no event-based interest chips are made. Event traits join the interest
        // keys only when place chips were passed, and Distinct stops a key shared by both from
        // producing two chips.
        if (options != null)
            foreach (var interest in ClientInterests.All.Select(ClientInterests.EventKey).Concat(places != null ? ClientInterests.EventTraits : Array.Empty<string>()).Distinct())
            {
                // Interests with no matching hosted event are skipped.
                var match = hosting.Where(e => EventRules.IsOfInterest(e, interest, options)).ToList();
                if (match.Count == 0) continue;
                // With the default 365 days, four matches read "4 events in the next year". Event
                // names and airports are each listed once.
                m.Add(new DrawChip("Interest", Count(match.Count, "event") + " in " + within, "", "",
                    Interest: interest,
                    Events: [.. match.Select(e => e.Name).Distinct(StringComparer.Ordinal)],
                    Fields: [.. match.Select(e => e.AirportIcao).Distinct(StringComparer.OrdinalIgnoreCase)!]));
            }

        // A place interest already drawn from events adds its places to that chip; otherwise it
        // stands as its own.
        foreach (var place in places ?? [])
        {
            // Merging into an existing chip replaces its detail, so a place chip reading "3
            // places" turns the event chip's detail into "And 3 places to stay". An unmatched
            // place chip is added unchanged.
            var i = m.FindIndex(c => c.Kind == "Interest" && c.Interest == place.Interest);
            if (i >= 0) m[i] = m[i] with { Detail = "And " + place.Text + " to stay" };
            else m.Add(place);
        }

        // The fans: the metro's teams, and the hosted games one of them plays in.
        if (teams.Count > 0)
        {
            // A hosted game counts when either its home or away side resolves, within its league,
            // to one of the metro's teams.
            var matches = hosting.Where(e => EventRules.FindTeam(e.HomeTeam, e.League, teams) != null
                || EventRules.FindTeam(e.AwayTeam, e.League, teams) != null).ToList();
            // The fans chip appears whenever the metro has teams. Its detail and event lists stay
            // empty or null when none of the hosted games involve them.
            m.Add(new DrawChip("Fans", Count(teams.Count, "team"), "",
                matches.Count > 0 ? Count(matches.Count, "game") + " in " + within : "",
                Events: matches.Count > 0 ? [.. matches.Select(e => e.Name).Distinct(StringComparer.Ordinal)] : null,
                Fields: matches.Count > 0
                    ? [.. matches.Select(e => e.AirportIcao).Distinct(StringComparer.OrdinalIgnoreCase)!]
                    : null));
        }

        return m;
    }

    /// <summary>The span events are counted over, in words the copy takes as-is: "the next week",
    /// "the next 2 weeks", "the next 30 days", "the next year".</summary>
    public static string Within(int days) => days switch
    {
        7 => "the next week",
        1 => "the next day",
        _ when days < 365 && days % 7 == 0 && days > 0 => "the next " + (days / 7).ToString(Inv) + " weeks",
        _ when days < 365 => "the next " + Math.Max(1, days).ToString(Inv) + " days",
        _ => "the next year",
    };

    // ── Chip builders ───────────────────────────────────────────────────────────────────────────

    /// <summary>An institution, of its own kind. The detail names its airport when
    /// <paramref name="field"/> is set, and how many clients are tied to it.</summary>
    public static DrawChip Institution(Institution x, IReadOnlyList<Guid> tied, bool field = true)
        => new(x.Kind, x.Name, x.AirportIcao,
            Join(field ? x.AirportIcao : "", tied.Count > 0 ? Count(tied.Count, "of your clients") + " tied" : ""),
            false, null, tied.Count > 0 ? tied : null);

    /// <summary>A team: its league, and its airport.</summary>
    public static DrawChip Team(Team t) => Team(t, true);

    /// <param name="field">The detail row carries the airport; a caller whose markers already name it passes false.</param>
    public static DrawChip Team(Team t, bool field)
        => new("Team", t.Name, t.AirportIcao, Join(t.League, field ? t.AirportIcao : ""));

    /// <summary>A notable event: its date, relative day ("today"/"tomorrow"/"in n days"), and tier when
    /// the source gave one; the row carries its airport when <paramref name="field"/> is set.</summary>
    /// <param name="today">The date the relative day counts from, passed in so the method stays pure.</param>
    /// <param name="field">Whether the detail row ends with the airport.</param>
    public static DrawChip Event(string name, DateOnly date, string tier, string icao, DateOnly today, bool field = true)
    {
        // Example: today 1 Mar and an event on 4 Mar give 3, which reads "in 3 days". A zero or
        // negative gap reads "today", though Build never passes past dates.
        var days = date.DayNumber - today.DayNumber;
        var when = days <= 0 ? "today" : days == 1 ? "tomorrow" : "in " + days.ToString(Inv) + " days";
        // The detail reads like "4 Mar · in 3 days · tier 1 · EGLL"; an empty tier and an unset
        // field drop their parts without a stray separator.
        return new("Event", name, icao,
            Join(date.ToString("d MMM", Inv) + " · " + when + (tier.Length > 0 ? " · tier " + tier : ""),
                field ? icao : ""));
    }

    /// <summary>Two details as one without a dangling separator.</summary>
    static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + " · " + b;

    /// <summary>Whether a curated destination is a resort: a leisure destination that either has
    /// characters filed for it or is busy only in some months of the year.</summary>
    public static bool IsResort(DestinationAirport d, IReadOnlySet<string>? characters)
        => d.TripTypes.Contains(TripType.Leisure) && ((characters is { Count: > 0 })
            || d.SeasonMonths.Count is > 0 and < 12);

    /// <summary>A resort: its characters when filed, its season (or "All year"), and its airport when
    /// <paramref name="field"/> is set. It is off when seasonal and out of season today.</summary>
    public static DrawChip Resort(DestinationAirport d, IReadOnlySet<string>? characters, string place, DateOnly today, bool field = true)
    {
        // An empty month list is read as all year, the same as a full one, so only one to eleven
        // months make a resort seasonal.
        var seasonal = d.SeasonMonths.Count is > 0 and < 12;
        var detail = new List<string>();
        // Characters are sorted ordinally and get their first letter capitalised, so the detail
        // does not depend on set order.
        if (characters is { Count: > 0 })
            detail.Add(string.Join(", ", characters.Order(StringComparer.Ordinal).Select(Title)));
        detail.Add(seasonal ? AirportDraws.Months(d.SeasonMonths) : "All year");
        if (field) detail.Add(d.Icao);
        // Off marks a seasonal resort whose months do not include today's month; a resort open all
        // year is never off.
        return new("Resort", place, d.Icao, string.Join(" · ", detail), OutOfSeason: seasonal && !d.SeasonMonths.Contains(today.Month));
    }

    /// <summary>The clients who keep a second home in the metro: how many, the months at least half
    /// of them stay, and how many of them are yours.</summary>
    /// <param name="homes">One month list per client keeping a second home, empty when the data does not say.</param>
    /// <param name="mine">The ids of those clients that are the advisor's own.</param>
    public static DrawChip SecondHomes(IReadOnlyList<IReadOnlyList<int>> homes, IReadOnlyList<Guid> mine)
    {
        // Index 0 is unused so that months 1 to 12 index the array directly.
        var byMonth = new int[13];
        // A client with an empty month list counts as present in every month.
        foreach (var months in homes)
            for (var m = 1; m <= 12; m++)
                if (months.Count == 0 || months.Contains(m)) byMonth[m]++;
        // A month is core when at least half the clients stay: with 3 clients it needs 2, since
        // 2×2 ≥ 3. With no clients every month passes, because 0 ≥ 0.
        var core = Enumerable.Range(1, 12).Where(m => byMonth[m] * 2 >= homes.Count).ToHashSet();
        // Either no core months or all twelve read "All year".
        var stay = core.Count is 0 or 12 ? "All year" : "Most stay " + AirportDraws.Months(core);
        var whom = mine.Count > 0 ? " · " + Count(mine.Count, "of your clients") : "";
        // The text agrees in number, as in "1 client keeps one here" or "3 clients keep one here".
        // The advisor's own client ids ride along only when there are some.
        return new("SecondHome", Count(homes.Count, "client") + " " + (homes.Count == 1 ? "keeps" : "keep") + " one here",
            "", stay + whom, false, null, mine.Count > 0 ? mine : null);
    }

    /// <summary>
    /// Nouns beginning with "of " stay unpluralised ("2 of your clients"), while others take an "s"
    /// unless the count is 1. N0 adds group separators, so 1200 reads "1,200".
    /// </summary>
    static string Count(int n, string noun) => noun.StartsWith("of ", StringComparison.Ordinal)
        ? n.ToString("N0", Inv) + " " + noun
        : n.ToString("N0", Inv) + " " + noun + (n == 1 ? "" : "s");

    /// <summary>
    /// Only the first character is upper-cased, and the rest is kept as filed.
    /// </summary>
    static string Title(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
