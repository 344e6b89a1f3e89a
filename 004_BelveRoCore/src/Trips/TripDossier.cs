/*
 * Explains why a charter trip exists. Build picks one primary motive in a fixed cascade: ferry,
 * team charter, named event, group operator with its own phrase line, and otherwise ClientMotive,
 * which reads the client's profile and then the trip type. It then adds the destination's note,
 * and a supplied TripMotive can override the headline and kind. Every sentence goes through
 * MotiveTemplates.Say with the trip Id as seed, so the same trip always gets the same wording.
 * Booking-side facts are gathered separately into their own list. Ground and Place are public
 * helpers for arrival transport and client-facing place names.
 */
using System.Globalization;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>The dossier — why this flight exists, in client terms.</summary>
public static class TripDossier
{
    /// <summary>
    /// All numbers and dates are formatted with en-US rules, so the text does not change with the
    /// server's culture.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    /// <summary>One phrase, said with the seed — so no two flown alike.</summary>
    private delegate string Phrase(string key, string fallback, params (string K, string V)[] values);

    /// <summary>
    /// Step order matters. The first matching motive fixes the headline and kind, then the place
    /// note is checked against the reasons already written, and a described motive is applied last
    /// so its headline and kind win.
    /// </summary>
    public static Dossier Build(Trip t, Func<string, string> name, IReadOnlyDictionary<string, PlaceNote> places, IReadOnlyList<Team> teams, TripMotive described = null, IReadOnlyList<Institution> institutions = null, MotiveTemplates phrases = null)
    {
        var legs = Itinerary.Of(t);
        // An explicit client destination wins. Otherwise, on a multi-leg trip whose last leg
        // returns to the origin, the first leg's arrival is treated as the destination. For
        // example, with legs A→B and B→A and origin A, dest is B. Any other trip uses
        // DestinationIcao.
        var dest = t.ClientToIcao ?? (legs.Count > 1 && legs[^1].ToIcao == t.OriginIcao ? legs[0].ToIcao : t.DestinationIcao);
        string placeLabel(string icao) => Place(icao, name, places);
        // Holds the whole ClientName and is passed on as {who}; an empty name falls back to "The
        // client".
        var last = t.ClientName.Length > 0 ? t.ClientName : "The client";
        var why = new List<DossierReason>();
        string headline;
        DossierKind kind;

        // Say draws a line from the seed — deterministic, and no two flown alike.
        string Phrase(string key, string fallback, params (string K, string V)[] values) => MotiveTemplates.Say(phrases, t.Id, key, fallback, values);
        // Only the first matching branch runs, so a ferry never gets event or client reasons, even
        // when those fields are set.
        if (t.IsFerry)
        {
            headline = "Positioning the aircraft to " + placeLabel(dest);
            kind = DossierKind.Ferry;
            why.Add(new DossierReason(DossierKind.Ferry, "Ferry", Phrase("ferry", "No passengers and no revenue: the aircraft moves where the work is.")));
        }
        else if (t.TenderKind == TenderKind.TeamCharter)
        {
            // A named event replaces the generic team headline, but the reason text still speaks
            // of an away game.
            headline = t.EventName ?? "Team travel to " + placeLabel(dest);
            kind = DossierKind.Sports;
            why.Add(new DossierReason(DossierKind.Sports, "Team charter", Phrase("teamCharter", "{who} is taking the squad to an away game in {city}.", ("who", last), ("city", placeLabel(dest)))));
        }
        else if (t.EventName is { } ev)
        {
            headline = ev;
            // A named event counts as Sports only for Sports-type trips; every other type is
            // Event.
            kind = t.Type == TripType.Sports ? DossierKind.Sports : DossierKind.Event;
            why.Add(new DossierReason(kind,
                t.TenderKind == TenderKind.EventGroup ? "Event group" : "Event",
                t.TenderKind == TenderKind.EventGroup
                    ? Phrase("eventGroup", "{who} is going to {event} with a group of {pax}.", ("who", last), ("event", ev), ("pax", t.Pax.ToString(Us)))
                    : Phrase("event", "{who} is going to {event}.", ("who", last), ("event", ev))));
        }
        else if (t.Client is { } client && TripMotives.GroupKey(client) is { } groupKey && phrases?.Phrases.ContainsKey(groupKey) == true)
        {
            // Group operators book for the group, not themselves; only ones with their
            // own phrase line get the group reason (others fall to the owner-voice one).
            var who = TripMotives.MidSentence(client.Profile.Role);
            headline = "Group travel to " + placeLabel(dest);
            kind = TripMotives.GroupKind(t.Type);
            // The fallback text ignores {role}, but a curated phrase line may use it. An empty
            // role becomes "the organiser".
            why.Add(new DossierReason(kind, "The group", Phrase(groupKey, "{who} booked it for a group of {pax}.", ("who", last), ("role", who.Length > 0 ? who : "the organiser"), ("pax", t.Pax.ToString(Us)))));
        }
        else
        {
            (headline, kind) = ClientMotive(t, t.Client, dest, placeLabel(dest), last, name, places, teams, why, Phrase);
        }
        // The destination's note follows, unless a reason already quotes it.
        if (places.TryGetValue(dest, out var p) && p.Note.Length > 0 && !why.Any(w => w.Text.Contains(p.Note, StringComparison.Ordinal)))
        {
            // The market clause is added only when a market is set and the note does not already
            // name it. For example, market "Alps" with a note that lacks it gives "…, in the Alps
            // market."
            why.Add(new DossierReason(DossierKind.Place, "The place", Phrase("place", "{dest}: {note}{market}.", ("dest", dest), ("note", p.Note), ("market", p.Market.Length > 0 && !p.Note.Contains(p.Market) ? ", in the " + p.Market + " market" : ""))));
        }
        if (described is not null)
        {
            // The motive maker's line is the headline: the model decides why this trip
            // came about, and the fixed headline is only the fallback around it.
            headline = described.Line.TrimEnd('.');
            // A tie reason needs an institution, a tie role and a known client. It is inserted
            // first so it leads the list ahead of the cascade's reason.
            if (described.Institution is { } inst && described.TieRole is { } role && t.Client is not null)
            {
                why.Insert(0, new DossierReason(described.Kind, inst.Kind,
                    Phrase("tie", "{who} is {phrase} {inst} in {instCity}.", ("who", last), ("phrase", TieRoles.Phrase(role)), ("inst", inst.Name), ("instCity", inst.City))));
            }
            else if (described.Institution is { } place && !why.Any(w => w.Text.Contains(place.Name, StringComparison.Ordinal)))
            {
                // An institution with no tie is added as a place reason, but only if no reason
                // already quotes its name.
                why.Add(new DossierReason(DossierKind.Place, "The place", Phrase("placeInst", "{inst}, {instCity}.", ("inst", place.Name), ("instCity", place.City))));
            }
            // The described kind always replaces the cascade's kind, even when neither extra
            // reason was added.
            kind = described.Kind;
        }

        // Booking facts travel as a separate list. The tag is empty when no motive was described.
        return new Dossier(headline, kind, why, Booking(t, dest, Phrase), described?.Tag ?? "");
    }

    /// <summary>
    /// Checks the profile in a fixed priority: home, HQ, meetings, second home, holiday, own team,
    /// away game. It returns at the first match, after adding exactly one reason to the shared
    /// list. With no client, no profile or no match, the trip type decides in the switch below.
    /// </summary>
    private static (string Headline, DossierKind Kind) ClientMotive(Trip t, Client c, string dest, string destName, string who, Func<string, string> name, IReadOnlyDictionary<string, PlaceNote> places, IReadOnlyList<Team> teams, List<DossierReason> why, Phrase say)
    {
        var (_, last) = PersonName.Split(who);
        // Falls back to the whole name when Split yields no last part. The result is only offered
        // to templates as {last}.
        last = last is { Length: > 0 } l ? l : who;
        // The deadline month, or else the window-start month, is what gets compared with a second
        // home's season months.
        var month = (t.DeadlineUtc ?? t.DepartureWindowStartUtc).Month;
        var profile = c?.Profile;
        // The client's own origin, when set, takes precedence over the trip's origin.
        var origin = t.ClientFromIcao ?? t.OriginIcao;
        if (c is not null && profile is not null)
        {
            // The role is used alone when the role is empty or the industry is null, empty or
            // "Retired". Otherwise it is the role's mid-sentence form followed by " in " and the
            // industry with a lowered first letter.
            var job = profile.Role.Length == 0 || profile.Industry is null or { Length: 0 } or "Retired"
                ? TripMotives.MidSentence(profile.Role)
                : TripMotives.MidSentence(profile.Role) + " in " + TripMotives.LowerFirst(profile.Industry);
            // Requiring an origin other than home stops a home-to-home trip from reading as a
            // homecoming. The source is named by priority: second home, holiday, HQ, meetings,
            // else unnamed.
            if (dest == c.HomeIcao && origin != c.HomeIcao)
            {
                // Coming from somewhere that isn't home — a house, a holiday or work.
                var from = profile.SecondHomes.Any(h => h.Icao == origin) ? "their second home"
                    : profile.HolidayIcaos.Contains(origin) ? "a holiday"
                    : origin == profile.HqIcao ? "the company HQ"
                    : profile.MeetingIcaos.Contains(origin) ? "meetings"
                    : null;
                why.Add(new DossierReason(DossierKind.Home, "Home", from is null ? say("home", "{who} lives near {dest}.", ("who", who), ("dest", dest)) : say("homeFrom", "{who} lives near {dest} and is coming back from {from} at {origin}.", ("who", who), ("dest", dest), ("from", from), ("origin", origin))));
                return ("Heading home to " + destName, DossierKind.Home);
            }
            if (dest == profile.HqIcao)
            {
                // With no company name, the company is called after the client, as in "<who>'s
                // company".
                var company = c.Company ?? who + "'s company";
                why.Add(new DossierReason(DossierKind.Business, "Company HQ", job.Length > 0 ? say("hqRole", "{company} is headquartered near {dest}; {who} is a {role}.", ("company", company), ("dest", dest), ("who", who), ("role", job)) : say("hq", "{company} is headquartered near {dest}.", ("company", company), ("dest", dest))));
                return ("At the company HQ in " + destName, DossierKind.Business);
            }
            if (profile.MeetingIcaos.Contains(dest))
            {
                why.Add(new DossierReason(DossierKind.Business, "Meetings", job.Length > 0 ? say("meetingRole", "{who} meets in {city} regularly ({role}).", ("who", who), ("city", destName), ("role", job)) : say("meeting", "{who} meets in {city} regularly.", ("who", who), ("city", destName))));
                return ("Meetings in " + destName, DossierKind.Business);
            }
            if (profile.SecondHomes.FirstOrDefault(h => h.Icao == dest) is { } house)
            {
                // For example, months {7, 6} become ", used in Jun and Jul". A house with no
                // months gets no season clause.
                var season = house.Months.Count == 0 ? "" : ", used in " + MonthList(house.Months);
                why.Add(new DossierReason(DossierKind.Leisure, "Second home", say("secondHome", "{who} keeps a home near {dest}{season}{now}.", ("who", who), ("last", last), ("dest", dest), ("season", season), ("now", house.Months.Contains(month) ? "; it's the season now" : ""))));
                return ("The season at the house near " + destName, DossierKind.Leisure);
            }
            if (profile.HolidayIcaos.Contains(dest))
            {
                why.Add(new DossierReason(DossierKind.Leisure, "Holiday", say("holiday", "{city} is one of {who}'s usual holiday places.", ("city", destName), ("who", who))));
                return ("A holiday in " + destName, DossierKind.Leisure);
            }
            // Team keys with no matching Team come out null and are skipped. The first followed
            // team whose airport is the destination wins.
            if (profile.Teams.Select(k => teams.FirstOrDefault(x => x.Key == k)).FirstOrDefault(x => x is not null && x.AirportIcao == dest) is { } team)
            {
                // Clients with the "sports-executive" archetype get the on-the-road wording.
                why.Add(new DossierReason(DossierKind.Sports, "Their team", c.ArchetypeId == "sports-executive" ? say("teamRoad", "{who} follows the {team} on the road.", ("who", who), ("team", team.Name)) : say("team", "{who} follows the {team}, who play in {teamCity}.", ("who", who), ("team", team.Name), ("teamCity", team.City))));
                return ("Game time with the " + team.Name, DossierKind.Sports);
            }
            // An away game: a team in one of their leagues plays at the destination.
            if (profile.Teams.Count > 0 && t.Type == TripType.Sports)
            {
                // Profile team keys start with the league name and a colon. Any team based at the
                // destination in one of those leagues counts as the opponent, but only on
                // Sports-type trips.
                if (teams.FirstOrDefault(x => x.AirportIcao == dest && profile.Teams.Any(k => k.StartsWith(x.League + ":", StringComparison.Ordinal))) is { } away)
                {
                    why.Add(new DossierReason(DossierKind.Sports, "Away game", say("awayGame", "{who}'s team is playing the {team} in {teamCity}.", ("who", who), ("team", away.Name), ("teamCity", away.City))));
                    return ("Away game against the " + away.Name, DossierKind.Sports);
                }
            }
        }

        // Only the medical case uses the destination note.
        var note = places.TryGetValue(dest, out var p) && p.Note.Length > 0 ? p.Note : null;
        switch (t.Type)
        {
            case TripType.Medical:
                why.Add(new DossierReason(DossierKind.Medical, "Care", note is null ? say("medical", "{who} is travelling to {city} for medical care; a calm, smooth flight matters most.", ("who", who), ("city", destName)) : say("medicalNote", "{who} is travelling for medical care: {dest} serves {note}.", ("who", who), ("dest", dest), ("note", note))));
                // The care headline names the note's facility part. For a note "Clinic:
                // cardiology" it reads "Care at cardiology".
                return (note is null ? "Medical travel to " + destName : "Care at " + Facility(note), DossierKind.Medical);
            case TripType.Leisure:
                why.Add(new DossierReason(DossierKind.Leisure, "Leisure", say("leisure", "{who} is travelling to {city} for pleasure.", ("who", who), ("city", destName))));
                return ("Leisure trip to " + destName, DossierKind.Leisure);
            case TripType.Sports:
                why.Add(new DossierReason(DossierKind.Sports, "Sport", say("sports", "{who} is travelling to {city} for sport.", ("who", who), ("city", destName))));
                return ("Sport in " + destName, DossierKind.Sports);
            // Business and every type not listed above end here.
            default:
                why.Add(new DossierReason(DossierKind.Business, "Business", say("business", "{who} has business in {city}.", ("who", who), ("city", destName))));
                return ("Business in " + destName, DossierKind.Business);
        }
    }

    /// <summary>
    /// Builds the facts of the booking itself, independent of the motive, always in this order:
    /// return, direct offer, weather, timing, peak, premium, aircraft, requests, positioning.
    /// </summary>
    private static List<DossierReason> Booking(Trip t, string dest, Phrase say)
    {
        var why = new List<DossierReason>();
        if (t.ReturnOfTripId is not null)
        {
            why.Add(new DossierReason(DossierKind.Return, "The way back", say("return", "You flew this client out; they're booking the return with you.")));
        }
        // A return trip is never also labelled a direct offer.
        if (t.DirectToPlayer && t.ReturnOfTripId is null)
        {
            why.Add(new DossierReason(DossierKind.Direct, "Asked for you", say("direct", "A loyal client offered this trip to you before the market.")));
        }
        if (t.WeatherCause is { } cause)
        {
            why.Add(new DossierReason(DossierKind.Weather, "Weather", say("weather", "Booked because of the weather: {cause}.", ("cause", cause))));
        }

        if (t.DeadlineUtc is { } by)
        {
            // Renders the deadline as weekday, day, month and 24-hour time, then appends Z. A
            // ferry with a deadline still gets this line.
            why.Add(new DossierReason(DossierKind.Timing, "Deadline", say("deadline", "Must be in {dest} by {by}Z; leave when ready.", ("dest", dest), ("by", by.ToString("ddd dd MMM HH:mm", Us)))));
        }
        else if (!t.IsFerry)
        {
            // Trips with no deadline show their departure window. The closing time is printed
            // without its date.
            why.Add(new DossierReason(DossierKind.Timing, "When", say("window", "Wheels up between {opens}Z and {closes}Z.", ("opens", t.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", Us)), ("closes", t.DepartureWindowEndUtc.ToString("HH:mm", Us))))); 
        }
        // A peak name alone is not enough; the surcharge must be positive.
        if (t.PeakName is { } peak && t.PeakSurcharge > 0)
        {
            why.Add(new DossierReason(DossierKind.Timing, "Peak", say("peak", "{peak}: demand is high, and the price carries a peak surcharge.", ("peak", peak))));
        }
        if (t.IsPremium)
        {
            // PayoutPercent 150 prints as "1.5" and 125 as "1.25", because the "0.0#" format keeps
            // one to two decimals.
            why.Add(new DossierReason(DossierKind.Premium, "Premium", say("premium", "Pays {rate}× the class rate.", ("rate", (t.PayoutPercent / 100m).ToString("0.0#", Us)))));
        }
        if (!t.IsFerry)
        {
            var article = Charters.ClassProfiles.WithArticle(t.MinClass);
            // The wording switches on a single passenger; any other count is printed as a party.
            why.Add(new DossierReason(DossierKind.Aircraft, "Aircraft", t.Pax == 1 ? say("aircraftAlone", "Travelling alone; wants {class} or larger.", ("class", article)) : say("aircraftParty", "A party of {pax}; wants {class} or larger.", ("pax", t.Pax.ToString(Us)), ("class", article))));
        }
        if (!string.IsNullOrWhiteSpace(t.SoftRequirements))
        {
            why.Add(new DossierReason(DossierKind.Request, "Requests", say("requests", "Would appreciate {requests}.", ("requests", Cabin.CabinRequests.InASentence(t.SoftRequirements)))));
        }
        if (t.RepositionFromIcao is { } from)
        {
            // The "N0" format groups thousands, so 1234 nm reads "1,234".
            why.Add(new DossierReason(DossierKind.Reposition, "Positioning", say("positioning", "Fly {from} → {origin} first ({nm} nm, unpaid).", ("from", from), ("origin", t.OriginIcao), ("nm", t.RepositionNm.ToString("N0", Us)))));
        }
        return why;
    }

    /// <summary>How the party travels on from the arrival FBO; empty for a ferry.
    /// A group gets a coach, an institution a car to it, otherwise the trip type decides.</summary>
    public static string Ground(Trip t, TripMotive motive, string arrivalFbo, MotiveTemplates phrases)
    {
        if (t.IsFerry)
        {
            return "";
        }
        // A blank arrival FBO name reads "the FBO".
        var fbo = string.IsNullOrWhiteSpace(arrivalFbo) ? "the FBO" : arrivalFbo;
        // A group-booking client gets the coach, ahead of any institution.
        if (t.Client?.Profile?.BooksForGroup == true)
        {
            return MotiveTemplates.Say(phrases, t.Id, "groundGroup", "A coach meets the group at {fbo}.", ("fbo", fbo));
        }
        // An institution counts only when its name is non-empty.
        if (motive?.Institution is { Name: { Length: > 0 } })
        {
            return MotiveTemplates.Say(phrases, t.Id, "groundInstitution", "A car takes the party from {fbo} to {inst}.", ("fbo", fbo), ("inst", motive.Institution.Name));
        }
        // Any type not listed gets the executive car.
        var (key, fallback) = t.Type switch
        {
            TripType.Medical => ("groundMedical", "Hospital staff meet the client at {fbo}."),
            TripType.Sports => ("groundSports", "A team bus meets the aircraft planeside at {fbo}."),
            TripType.Leisure => ("groundLeisure", "Friends will pick the party up at {fbo}."),
            _ => ("groundExecutive", "A car will meet the aircraft at {fbo}."),
        };
        return MotiveTemplates.Say(phrases, t.Id, key, fallback, ("fbo", fbo));
    }

    /// The place a client sees: its phrase from the curated file, else
    /// the city name without airport or port-closure decoration.
    public static string Place(string icao, Func<string, string> name, IReadOnlyDictionary<string, PlaceNote> places = null)
    {
        // The curated Place phrase comes first, then the Market. Either must be non-empty to be
        // used.
        if (places is not null && places.TryGetValue(icao, out var note)
            && ((note.Place.Length > 0 ? note.Place : note.Market) is { Length: > 0 } phrase))
        {
            return phrase;
        }

        // Otherwise the short airport name is used, and if that is empty, the ICAO code itself.
        return AirportNames.Short(name(icao)) is { Length: > 0 } city ? city : icao;
    }

    /// The part of a place note after its colon, or the whole note when it has none.
    internal static string Facility(string note)
    {
        // Takes the text after the first colon and trims it, so "Clinic: cardiology" becomes
        // "cardiology". A note without a colon is returned whole and untrimmed.
        return note.Contains(':') ? note[(note.IndexOf(':') + 1)..].Trim() : note;
    }

    private static string MonthList(IEnumerable<int> months)
    {
        // Months are sorted first, so {12, 1, 3} become Jan, Mar, Dec.
        var names = months.Order().Select(m => Us.DateTimeFormat.GetAbbreviatedMonthName(m)).ToList();
        // One or two names join with " and ", as in "Jan and Mar". Longer lists use commas plus a
        // final " and ", as in "Jan, Mar and Dec".
        return names.Count <= 2 ? string.Join(" and ", names) : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
    }
}
