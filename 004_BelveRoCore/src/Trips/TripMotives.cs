/*
 * Builds a trip's motive, a key, a tag, a one-line reason and a billing kind, by trying sources in
 * a fixed order and returning the first that has a template pool. Describe settles the client-side
 * airport and the month, then walks the order. Its local Foe turns a key into a line: Eligible
 * drops lines whose season or place fence fails, Index picks a per-trip start, Fitting takes the
 * first filled line within MaxLineWords, and Fill swaps slots for client, place and event values.
 * The string helpers tidy possessives, articles and casing in the filled text.
 */
namespace BelveRo.Core.Trips;

using System.Globalization;
using System.Text.RegularExpressions;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

/// <summary>
/// Composes a trip's motive from the client dossier.
/// Order: ferry → weather → team charter → event group → event → archetype → client dossier (states, home,
/// institution ties, HQ, meetings, second homes, interests, holidays, teams) → trip type.
/// Every line is client-filled when the client is known, and place-filled (institution, hospital, city,
/// facility) when it isn't.
/// </summary>
public static partial class TripMotives
{
    /// <summary>The widest a pool line may be, in words.</summary>
    public const int MaxLineWords = 12;

    /// <summary>The widest a headline sentence may be, in words.</summary>
    public const int MaxSentenceWords = 20;
    private static readonly IReadOnlySet<TripType> LeisureOnly = new HashSet<TripType> { TripType.Leisure };
    private static readonly IReadOnlySet<int> NoMonths = new HashSet<int>();

    /// <summary>Proper nouns that keep their capital when a title is woven mid-sentence.</summary>
    private static readonly HashSet<string> ProperWords = new(StringComparer.Ordinal) { "Olympic" };

    /// <summary>
    /// Any step with no pool for its key still returns, through Plain, so every trip gets a motive.
    /// The trip-type switch at the end catches unknown clients and dossiers where nothing matched.
    /// </summary>
    public static TripMotive Describe(Trip t, Client? c, MotiveContext ctx)
    {
        // ClientToIcao wins outright. Otherwise legs A→B then B→A, ending at origin A, give B; a
        // single-leg trip uses DestinationIcao.
        IReadOnlyList<ItineraryLeg> legs = Itinerary.Of(t);
        // A return trip can end at its own origin; the client's presence is then their *other* end,
        // so motives read the last leg that reaches outside the firm (the hop back included).
        string dest = t.ClientToIcao ?? (legs.Count > 1 && legs[^1].ToIcao == t.OriginIcao ? legs[0].ToIcao : t.DestinationIcao);
        ClientProfile? p = c?.Profile;
        // The deadline month, or the departure window's when there is none, drives both the season
        // fences in Eligible and the second-home months below.
        int month = (t.DeadlineUtc ?? t.DepartureWindowStartUtc).Month;

        // Situational overrides first — they're about weather / events, not the client.
        if (t.IsFerry) { return Foe("ferry", DossierKind.Ferry); }
        // With passengers aboard the weather story is a stranded group; an empty aircraft reads as
        // a weather repositioning.
        if (t.WeatherCause != null) { return t.Pax != 0 ? Foe("weather:stranded", DossierKind.Weather) : Foe("weather:ferry", DossierKind.Weather); }

        // A group job is one prose per crew kind — the sales pitch, not the boarding note.
        if (t.TenderKind == TenderKind.TeamCharter) { return Foe("teamCharter", DossierKind.Sports); }
        if (t.TenderKind == TenderKind.EventGroup) { return Foe("eventGroup", DossierKind.Event); }
        // A named event bills as Sports only on a Sports trip; every other type bills it as Event.
        if (t.EventName != null) { return Foe("event", t.Type == TripType.Sports ? DossierKind.Sports : DossierKind.Event); }

        // A client's archetype, when it has its own pool, gives the voice.
        if (c != null && GroupKey(c) is { } archetype && ctx.Templates.Motives.ContainsKey(archetype))
        {
            // This check is made only when the pool exists, so an archetype without lines falls
            // through to the dossier rather than to a plain line.
            return Foe(archetype, GroupKind(t.Type));
        }

        // Named clients get a dossier-aware motive.
        if (c != null && p != null)
        {
            // Early states (a medical follow-up, hosting at home) come before home and institution ties.
            if (StateMotive(t, c, dest, ctx, early: true) is { } early) { return Foe(early.Key, early.Kind); }
            // Home applies only when the trip ends at home and did not start there; a trip from
            // home back to home falls through.
            if (dest == c.HomeIcao && (t.ClientFromIcao ?? t.OriginIcao) != c.HomeIcao) { return Foe("home", DossierKind.Home); }
            var institutions = InstitutionIndex.Of(ctx.Institutions);
            // Institution ties at this airport — the tie owns the motive, the role decides the line
            // and how the trip is billed (a hospital trip is Medical; a gala keeps the main story).
            IEnumerable<(InstitutionTie Tie, Institution? Inst)> hosts = p.Ties
                .Select(x => (Tie: x, Inst: institutions.Find(x.Id)))
                .Where(x => x.Inst?.AirportIcao == dest);
            // The Inst filter above keeps only institutions at dest, so Inst is set here. Ties are
            // tried best fit first, then by tie id for a stable order. The first whose "Kind:Role"
            // key has a pool wins, and ties without one are passed over.
            foreach ((InstitutionTie tie, Institution inst) in hosts.OrderByDescending(x => Fits(t.Type, x.Inst.Kind, x.Tie.Role)).ThenBy(x => x.Tie.Id, StringComparer.Ordinal))
            {
                string key = $"{inst.Kind}:{tie.Role}";
                // The kind bills the trip: a hospital patient or surgeon makes it Medical, while a
                // hospital board seat stays Business.
                if (ctx.Templates.Motives.ContainsKey(key)) { return Foe(key, KindOf(inst.Kind, tie.Role), inst, tie.Role); }
            }
            // A deal elsewhere still waits on this trip.
            if (StateMotive(t, c, dest, ctx, early: false) is { } due) { return Foe(due.Key, due.Kind); }
            if (dest == p.HqIcao) { return Foe("hq", DossierKind.Business); }
            if (p.MeetingIcaos.Contains(dest) && t.Type == TripType.Executive) { return Foe("meeting", DossierKind.Business); }
            // A second home qualifies with no months listed, in one of its listed months, or on
            // any Leisure trip whatever the month.
            if (p.SecondHomes.FirstOrDefault(h => h.Icao == dest) is { } home
                && (home.Months.Count == 0 || home.Months.Contains(month) || t.Type == TripType.Leisure))
            {
                return Foe("secondHome", DossierKind.Leisure);
            }
            // Interests before the geographic generic.
            if (t.Type == TripType.Leisure && ctx.LeisureInterests
                && InterestKey(p, dest, ctx, month, c.HomeIcao) is { } passion)
            {
                return Foe(passion, DossierKind.Leisure);
            }
            if (p.HolidayIcaos.Contains(dest)) { return Foe("holiday", DossierKind.Leisure); }
            // The supporter outranks the ordinary away game.
            var followed = p.Teams.Select(k => ctx.Teams.FirstOrDefault(x => x.Key == k)).OfType<Team>().ToList();
            // Team keys that match no known team drop out through OfType, so a stale key never
            // counts as followed.
            Team? fan = followed.FirstOrDefault(x => x.AirportIcao == dest);
            if (fan != null) { return Foe("team", DossierKind.Sports, role: null, team: fan.Name); }
            if (t.Type == TripType.Sports)
            {
                // An away game is a team at dest in the same league as any followed team; that
                // team's name fills the {team} slot.
                Team? away = ctx.Teams.FirstOrDefault(x => x.AirportIcao == dest && followed.Any(f => f.League == x.League));
                if (away != null) { return Foe("awayGame", DossierKind.Sports, role: null, team: away.Name); }
            }
            if (p.MeetingIcaos.Contains(dest)) { return Foe("meeting", DossierKind.Business); }
        }

        switch (t.Type)
        {
            case TripType.Medical:
            {
                Institution? hospital = InstitutionIndex.Of(ctx.Institutions).OfKind("Hospital").FirstOrDefault(i => i.AirportIcao == dest);
                TripMotive? medical = hospital != null
                    ? Foe("medical", DossierKind.Medical, hospital)
                    : ctx.Places.TryGetValue(dest, out PlaceNote? medicalPlace) && medicalPlace.Note.Length > 0
                        ? Foe("medical", DossierKind.Medical, new Institution("", TripDossier.Facility(medicalPlace.Note), "Hospital", medicalPlace.Market, "", dest))
                        : Foe("business", DossierKind.Medical) with { Tag = "Medical travel", Line = $"Medical travel to {City(dest, ctx)}." };
                return medical; // a medical trip is never billed as business or leisure, even without a named clinic
            }
            case TripType.Leisure: return Foe("leisure", DossierKind.Leisure);
            case TripType.Sports: return Foe("sports", DossierKind.Sports);
            default: return Foe("business", DossierKind.Business);
        }

        // Captures t, c, dest, month and ctx from Describe, so every motive is filled against the
        // same airport and month.
        TripMotive Foe(string key, DossierKind kind, Institution? inst = null, string? role = null, string? team = null)
        {
            if (!ctx.Templates.Motives.TryGetValue(key, out MotiveTemplate? template)) { return Plain(key, kind, inst); }
            string line = Fitting(Eligible(template.Lines, ctx.Places.GetValueOrDefault(dest), month), Index(t.Id, key), l => Fill(l, t, c, dest, inst, team, ctx), inst);
            return new TripMotive(key, template.Tag, line, kind, inst, role);
        }

        // No pool for this key: a plain line from the trip type or the institution.
        TripMotive Plain(string key, DossierKind kind, Institution? inst) =>
            new(key, kind.ToString(), inst == null ? $"{t.Type} trip to {City(dest, ctx)}." : "Visit to " + inst.Name + ".", kind, inst, null);
    }

    /// <summary>
    /// A deal or a hosting story for this leg, when the client's mandatory states say one waits here
    /// (<c>null</c> when there's none, when the atlas is off, or when no template covers it).
    /// Which state key wins when two are live falls to the atlas's declared weight and key order
    /// (see <see cref="ClientStates.On"/>), not to any order kept here.
    /// </summary>
    private static (string Key, DossierKind Kind)? StateMotive(Trip t, Client c, string dest, MotiveContext ctx, bool early)
    {
        ClientStatesOptions? o = ctx.States;
        // A missing atlas and a disabled one are treated the same: no state story.
        if (o is not { Enabled: true }) { return null; }
        // Uses the same date as Describe's month, so a state's timing and the line's season agree.
        DateTime when = t.DeadlineUtc ?? t.DepartureWindowStartUtc;
        // First match in weight order wins.
        foreach (ClientState s in ClientStates.On(c, o, when))
        {
            (string Key, DossierKind Kind)? pick = s.Key switch
            {
                "Recovering" when early && t.Type == TripType.Medical && s.PlaceIcao == dest && s.DateUtc is { } d
                    && Math.Abs((when - d).TotalDays) <= (o.DateFlexDays + 2) => ("state:followUp", DossierKind.Medical),
                "Hosting" when early && dest == c.HomeIcao && (t.ClientFromIcao ?? t.OriginIcao) != c.HomeIcao
                    => ("state:hosting", DossierKind.Home),
                "Deal" when !early && t.Type == TripType.Executive
                    => ("state:deal:" + (s.Source ?? "earnings").Split(':')[0], DossierKind.Business),
                "Summit" when !early && t.Type == TripType.Executive && Near(s.PlaceIcao, dest, ctx, o)
                    => ("state:summit", DossierKind.Business),
                "Circuit" when !early && t.Type == TripType.Executive && Near(s.PlaceIcao, dest, ctx, o)
                    => ("state:circuit", DossierKind.Business),
                "Celebrating" when !early && t.Type == TripType.Leisure => ("state:celebrating", DossierKind.Leisure),
                _ => null,
            };
            // A state whose key has no pool does not stop the search; the next live state is
            // tried.
            if (pick is { } hit && ctx.Templates.Motives.ContainsKey(hit.Key)) { return hit; }
        }

        return null;
    }

    /// <summary>
    /// The motive key of the client's strongest leisure interest that this place answers in this month
    /// (<c>interest:&lt;key&gt;</c>), when a template covers it: culture by the arts near the airport, the
    /// rest by the place's listed characters, each in its season as seen from the client's home.
    /// </summary>
    private static string? InterestKey(ClientProfile p, string dest, MotiveContext ctx, int month, string homeIcao)
    {
        if (ctx.Leisure is not { } o || p.LeisureKeys.Count == 0) { return null; }
        PlaceNote? place = ctx.Places.GetValueOrDefault(dest);
        // The season rules read the place as a destination: its latitude and its season months.
        var at = new DestinationAirport(dest, "", place?.Latitude ?? ctx.LatitudeOf?.Invoke(dest) ?? 0, 0, 0, null, 0,
            new HashSet<TripType>(), place?.Season ?? NoMonths, false);
        double homeLatitude = ctx.LatitudeOf?.Invoke(homeIcao) ?? 0;
        // Stronger interests first; equal ones keep the profile's order.
        foreach (string key in p.LeisureKeys.OrderByDescending(k => p.LeisureStrengths?.GetValueOrDefault(k) ?? 0))
        {
            bool reads = key == ClientInterests.CultureLover
                ? ctx.ArtsNear?.Invoke(dest) > 0
                : place?.Character is { } characters && ClientInterests.Characters(key).Any(characters.Contains);
            if (!reads || !LeisureInterests.InSeason(key, at, month, homeLatitude, o)) { continue; }
            string motive = "interest:" + key;
            if (ctx.Templates.Motives.ContainsKey(motive)) { return motive; }
        }

        return null;
    }

    /// <summary>At the milestone's airport, or — where the atlas knows both — within motive reach of it.</summary>
    private static bool Near(string? place, string dest, MotiveContext ctx, ClientStatesOptions o)
    {
        // A missing or empty milestone place never matches, even when dest is also empty.
        if (place == null || place.Length == 0) { return false; }
        if (string.Equals(place, dest, StringComparison.OrdinalIgnoreCase)) { return true; }
        // Distance is tested only when a position lookup exists and knows both airports. An
        // unknown position counts as not near, even if the two are close.
        if (ctx.PositionOf?.Invoke(place) is { } a && ctx.PositionOf(dest) is { } b)
        {
            return GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) <= o.MotivePlaceNm;
        }

        return false;
    }

    /// <summary>Word count, as the headline gate counts it — fragments without a letter or digit are free.</summary>
    public static int Words(string text) => text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(char.IsLetterOrDigit));

    /// <summary>
    /// The pool line a client gets: the first eligible template that fits, filled (with the
    /// institution-only fallback if none does).
    /// </summary>
    public static string Fitting(IReadOnlyList<string> lines, int index, Func<string, string> fill, Institution? inst)
    {
        // Starting at the trip's index, the first filled line within the budget wins.
        string? any = null;
        // Example: Words("Back to Oslo — again.") is 4, since the dash has no letter or digit and
        // is free.
        for (int n = 0; n < lines.Count; n++)
        {
            // Taking index modulo the count first keeps the sum in range for any non-negative
            // index.
            string line = fill(lines[(index % lines.Count + n) % lines.Count]);
            // The first filled line is kept whatever its length, as the last resort when neither
            // this loop nor the institution name gives a line.
            any ??= line;
            if (Words(line) <= MaxLineWords) { return line; }
        }
        // Nothing fit: the institution's name, then the first line as filled.
        if (inst?.Name is { Length: > 0 } name && Words(name) + 1 <= MaxLineWords) { return $"At {name}."; }
        // Reached only when the name alone is at least MaxLineWords long, so it is returned bare
        // and over budget.
        if (inst?.Name is { Length: > 0 } only) { return inst.Name + "."; }
        return any;
    }

    /// <summary>The archetype key for a client, when set (<c>group:&lt;archetype&gt;</c>).</summary>
    public static string? GroupKey(Client c) => c.ArchetypeId.Length > 0 ? "group:" + c.ArchetypeId : null;

    /// <summary>
    /// Archetype motives bill only as Leisure, Sports or Business, so a Medical or Executive trip
    /// on an archetype pool bills as Business.
    /// </summary>
    public static DossierKind GroupKind(TripType type) => type switch
    {
        TripType.Leisure => DossierKind.Leisure,
        TripType.Sports => DossierKind.Sports,
        _ => DossierKind.Business,
    };

    /// <summary>
    /// The lines that run here this month: those fenced by a <c>[condition]</c> (summer, winter, ski, or a
    /// place character within its season) that holds, plus the unfenced ones. When none run, every line
    /// with its fence stripped.
    /// </summary>
    public static IReadOnlyList<string> Eligible(IReadOnlyList<string> lines, PlaceNote? place, int month)
    {
        bool south = place?.Latitude is < 0;
        // The and patterns bind before or, so the north has summer May–September and winter
        // November–March, with the months swapped south of the equator. April and October are
        // neither season.
        bool summer = south ? month is >= 1 and <= 3 or 11 or 12 : month is >= 5 and <= 9;
        bool winter = south ? month is >= 5 and <= 9 : month is >= 1 and <= 3 or 11 or 12;
        var kept = new List<string>();
        var plain = new List<string>();
        foreach (string line in lines)
        {
            if (line.StartsWith('['))
            {
                int close = line.IndexOf(']');
                // A fence needs at least one character between the brackets; "[]" or a missing
                // bracket leaves the line unfenced and always eligible.
                if (close > 1)
                {
                    // Conditions are trimmed and lowercased, so "[ Summer ]" works. Any word other
                    // than summer, winter or ski is matched against the place's character.
                    string condition = line[1..close].Trim().ToLowerInvariant();
                    bool fits = condition switch
                    {
                        "summer" => summer,
                        "winter" => winter,
                        "ski" => place?.Character?.Contains("ski") == true && winter,
                        _ => place?.Character?.Contains(condition) == true && (place.Season is not { Count: > 0 } s || s.Contains(month)),
                    };
                    // A fence that fails drops its line for this month. A place with no season
                    // list passes a character fence in any month.
                    if (!fits) { continue; }

                    kept.Add(line[(close + 1)..].TrimStart());
                    continue;
                }
            }

            kept.Add(line);
            plain.Add(line);
        }

        // When no fenced line holds and no unfenced line exists, every line comes back with its
        // fence removed, so the season alone never empties the pool. An empty pool stays empty.
        return kept.Count > 0 ? kept : plain.Count > 0 ? plain : lines.Select(l => l.StartsWith('[') && l.IndexOf(']') is > 1 and var c ? l[(c + 1)..].TrimStart() : l).ToList();
    }

    /// <summary>
    /// How well an institution's role fits the job. The kind decides what the engagement <i>is</i>
    /// (a hospital engagement is a patient or a surgeon) — within it a claimed tie beats a passing association.
    /// </summary>
    private static int Fits(TripType type, string kind, string role) => (type, kind) switch
    {
        (TripType.Medical, "Hospital") => 3,
        (TripType.Leisure, "Arts" or "Club") => 3,
        (TripType.Sports, "Club") => 2,
        (TripType.Medical, "Research") => 2,
        (TripType.Executive, "Finance" or "Government" or "Convention" or "University" or "Research" or "Studio") => 3,
        (TripType.Executive, "Hospital") when role == "surgeon" => 3,
        (TripType.Executive, "Arts") when role == "performer" => 3,
        (TripType.Executive, "Hospital") when role is "board" or "donor" => 2,
        _ => 0,
    };

    /// <summary>
    /// Hospital roles other than patient or surgeon, such as board or donor, bill as Business;
    /// every Arts or Club tie bills as Leisure except an Arts performer.
    /// </summary>
    private static DossierKind KindOf(string kind, string role) => kind switch
    {
        "Hospital" when role is "patient" or "surgeon" => DossierKind.Medical,
        "Arts" when role == "performer" => DossierKind.Event,
        "Arts" or "Club" => DossierKind.Leisure,
        _ => DossierKind.Business,
    };

    private static string Fill(string line, Trip t, Client? c, string dest, Institution? inst, string? team, MotiveContext ctx)
    {
        // The client record's name wins over the name typed on the trip.
        string name = (c?.Name ?? t.ClientName).Trim();
        (string first, string last) = PersonName.Split(name);
        // If the split yields no first name, "The client" stands in; if it yields no last name,
        // the whole name does.
        first = first.Length > 0 ? first : "The client";
        last = last.Length > 0 ? last : name;
        // Without any company, one is made from the last name, as "the Jones company".
        string company = c?.Company ?? t.ClientCompany ?? "the " + last + " company";
        // An empty or "Retired" industry reads "business". LowerFirst keeps acronyms, so "IT"
        // stays "IT" and "Shipping" becomes "shipping".
        string industry = c?.Profile.Industry is { Length: > 0 } i && i != "Retired" ? LowerFirst(i) : "business";
        // Replacements are literal, and an unknown slot stays in the text. {city} uses the
        // institution's own city only when the institution sits at dest.
        string filled = line
            .Replace("{client}", name.Length > 0 ? name : "The client")
            .Replace("{first}", first)
            .Replace("{last}", last)
            .Replace("{company}", company)
            .Replace("{industry}", industry)
            .Replace("{city}", inst?.City is { Length: > 0 } ic && inst.AirportIcao == dest ? ic : City(dest, ctx))
            .Replace("{from}", City(t.OriginIcao, ctx))
            .Replace("{institution}", inst?.Name ?? City(dest, ctx))
            .Replace("{team}", team ?? "home side")
            .Replace("{event}", t.EventName ?? "the event")
            .Replace("{cause}", t.WeatherCause ?? "the weather")
            .Replace("{pax}", t.Pax.ToString(CultureInfo.InvariantCulture));
        // Institution, company and client names that carry their own 's are kept as written.
        return TidyPossessives(filled, inst?.Name, company, name);
    }

    /// <summary>
    /// Resolves an airport code to a readable place through the airport-name lookup and the place
    /// notes.
    /// </summary>
    private static string City(string icao, MotiveContext ctx) => TripDossier.Place(icao, ctx.AirportName, ctx.Places);

    /// <summary>A proper noun's possessive: <c>Northwind's</c>, but a name ending in s takes the bare apostrophe.</summary>
    public static string Possessive(string name) => name.EndsWith('s') ? name + "'" : name + "'s";

    /// <summary>
    /// Turns an <c>'s</c> after a word ending in s into a bare apostrophe (<c>Jones's</c> → <c>Jones'</c>),
    /// leaving the given values as they are wherever they appear in the text.
    /// </summary>
    public static string TidyPossessives(string text, params IEnumerable<string?> keep)
    {
        // Only kept values that contain 's need masking. They are masked longest first, so a
        // shorter name inside a longer one cannot break it apart.
        List<string> held = keep.OfType<string>().Where(k => k.Contains("'s", StringComparison.Ordinal)).Distinct().OrderByDescending(k => k.Length).ToList();
        string Mark(int i) => $"\u0001{i}\u0002" + (held[i].EndsWith('s') ? "ss" : ""); // a name ending in s leaves a mark ending in s, so an 's after it is still tidied
        if (held.Count > 0)
        {
            for (int i = 0; i < held.Count; i++) { text = text.Replace(held[i], Mark(i)); }
        }

        // Everything outside the masks is tidied, so "Jones's" becomes "Jones'" while a kept "St
        // Mary's" comes back unchanged.
        text = PossessiveAfterS().Replace(text, "'");
        if (held.Count > 0)
        {
            for (int i = 0; i < held.Count; i++) { text = text.Replace(Mark(i), held[i]); }
        }

        return text;
    }

    /// <summary>
    /// Matches 's only after a word character followed by s, and only where a word boundary
    /// follows. "bus's" matches; "Ross'" and "as" do not.
    /// </summary>
    [GeneratedRegex(@"(?<=\ws)'s\b")]
    private static partial Regex PossessiveAfterS();

    /// <summary>
    /// Example: "Wrestling" becomes "wrestling" and "NASA" stays as is. A single letter is always
    /// lowered, and an empty string is returned unchanged.
    /// </summary>
    public static string LowerFirst(string s) => s.Length == 0 || s.Length > 1 && char.IsUpper(s[1]) ? s : char.ToLowerInvariant(s[0]).ToString() + s[1..];

    /// <summary>
    /// A title woven into a sentence: capitals fall away except where the words are due
    /// their capital (<i>won the</i> Olympic <i>wrestling final</i>) — so the English is right
    /// whatever case a competition's title comes in.
    /// </summary>
    public static string MidSentence(string title) => string.Join(' ', title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => ProperWords.Contains(w) ? w : LowerFirst(w)));

    /// <summary>Whether a spoken word opens on a vowel sound — numbers as read aloud (<c>an 8</c>, <c>an 11</c>, <c>an 18</c>), acronyms by their letters.</summary>
    public static bool StartsWithVowelSound(string text)
    {
        // Leading spaces are ignored, and empty input counts as a consonant sound.
        string d = text.TrimStart();
        if (d.Length == 0) { return false; }
        if (char.IsDigit(d[0]))
        {
            // A number opening on 8 (8, 80, 800) takes "an", as does a number that is exactly 11
            // or 18; 110 and 180 do not.
            string number = new(d.TakeWhile(char.IsDigit).ToArray());
            return d[0] == '8' || number is "11" or "18";
        }

        // Two leading capitals mark an acronym, read letter by letter. "FBI" is true and "NBA" is
        // true, but "CIA" is false.
        if (d.Length > 1 && char.IsUpper(d[0]) && char.IsUpper(d[1])) { return "AEFHILMNORSX".Contains(d[0]); } // an acronym: said letter by letter
        string word = d.ToLowerInvariant();
        // These prefixes are spelled with a vowel but start with a y or w sound, so "unit",
        // "Europe" and "one" take "a".
        if (word.StartsWith("uni", StringComparison.Ordinal) || word.StartsWith("use", StringComparison.Ordinal) || word.StartsWith("usu", StringComparison.Ordinal) || word.StartsWith("eu", StringComparison.Ordinal) || word.StartsWith("one", StringComparison.Ordinal)) { return false; }
        // Any other vowel start takes "an", as do the listed words with a silent h, such as "hour"
        // and "heir".
        return "aeiou".Contains(word[0]) || word.StartsWith("hour", StringComparison.Ordinal) || word.StartsWith("honou", StringComparison.Ordinal) || word.StartsWith("honest", StringComparison.Ordinal) || word.StartsWith("heir", StringComparison.Ordinal);
    }

    /// <summary>An <c>a</c> or <c>A</c> standing before a <c>{slot}</c>, with the slot's name captured.</summary>
    [GeneratedRegex(@"\b([Aa]) (?=\{(\w+)\})")]
    internal static partial Regex ArticleBeforeSlot();

    /// <summary>A per-trip hash into the pool, so two motives of one kind don't always land on line 0.</summary>
    internal static int Index(Guid id, string key) => (id.ToByteArray().Aggregate(0, (acc, b) => acc * 31 + b) ^ key.Aggregate(7, (acc, ch) => acc * 17 + ch)) & int.MaxValue;
}
