/*
 * Turns each feed's payload into a list of RealEvent records, with one public parser per source.
 * Most parsers read JSON through a JsonDocument; the nflverse and Retrosheet parsers read text
 * instead. Every parser walks its rows through the shared Array, Str, Raw, Int, Dbl and Utc
 * helpers, skips rows that lack the fields it needs, and fills a RealEvent whose Id is the source
 * name, a colon and the SourceId. The helpers turn missing paths into empty sequences or nulls,
 * while GetProperty and Parse calls mark fields a row must have and throw when they are absent.
 * Calls share nothing except the read-only culture and team-code tables.
 */
using System.Globalization;
using System.Text.Json;

namespace BelveRo.Core.Events;

/// <summary>
/// Converts the fetched JSON into events. Parsing is a pure
/// function of the source document.
/// </summary>
public static class EventParsers
{
    /// <summary>
    /// Invariant culture makes decimal points and date text read the same whatever the host culture
    /// is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>NHL "month" schedule: week list → games.</summary>
    public static List<RealEvent> Nhl(string json)
    {
        // The document is disposed when the method returns, so every JsonElement is read before
        // then, and only strings and numbers are copied into the events.
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        // Each gameWeek entry's date becomes the LocalDate of every game nested under it. A
        // missing gameWeek array yields an empty list, not an error.
        foreach (var week in Array(document.RootElement, "gameWeek"))
        {
            // A week without a date makes Str return null, and DateOnly.Parse then throws, which
            // fails the whole call.
            var day = DateOnly.Parse(Str(week, "date")!, Inv);

            foreach (var game in Array(week, "games"))
            {
                // A team name is built from placeName plus commonName, both taken from their
                // "default" entry. GetProperty throws if the side object is absent, and a missing
                // name part concatenates as empty text.
                string Team(string side) =>
                    Str(game.GetProperty(side), "placeName", "default") + " " +
                    Str(game.GetProperty(side), "commonName", "default");

                var home = Team("homeTeam");
                var away = Team("awayTeam");

                // Id and SourceId come from Raw, so a numeric game id keeps its JSON digits as
                // text. The name reads away at home.
                events.Add(new RealEvent
                {
                    Id = $"NHL:{Raw(game, "id")}",
                    Source = "NHL",
                    SourceId = Raw(game, "id"),
                    Category = EventCategory.Sports,
                    League = "NHL",
                    Name = $"{away} at {home}",
                    StartUtc = Utc(Str(game, "startTimeUTC")!),
                    LocalDate = day,
                    Venue = Str(game, "venue", "default"),
                    HomeTeam = home,
                    AwayTeam = away,
                    // gameType 3 is a playoff game.
                    Stage = Int(game, "gameType") == 3 ? "Playoff" : null,
                });
            }
        }

        return events;
    }

    /// <summary>
    /// MLB schedule: dates → games. Postseason games are named after the
    /// series they belong to.
    /// </summary>
    public static List<RealEvent> Mlb(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        // The nested loops flatten dates into games, and an empty or absent dates array produces
        // no events.
        foreach (var date in Array(document.RootElement, "dates"))
        foreach (var game in Array(date, "games"))
        {
            var home = Str(game, "teams", "home", "team", "name")!;
            var away = Str(game, "teams", "away", "team", "name")!;
            var gameType = Str(game, "gameType");
            var series = Str(game, "seriesDescription");
            // seriesGameNumber is read only as a JSON integer, so a string value leaves number
            // null and the name shows nothing after "Game".
            var number = Int(game, "seriesGameNumber");

            // W, L, D and F are the postseason rounds, from the World
            // Series down to the Wild Card.
            var postseason = gameType is "W" or "L" or "D" or "F";

            // A series name is used only when gameType is a postseason letter and
            // seriesDescription exists, giving for example "World Series Game 3: Away at Home".
            // The Stage switch ignores the series text, so a W game is staged Final even without a
            // description. LocalDate comes from officialDate rather than from the UTC start, so a
            // late game keeps its scheduled day.
            events.Add(new RealEvent
            {
                Id = $"MLB:{Raw(game, "gamePk")}",
                Source = "MLB",
                SourceId = Raw(game, "gamePk"),
                Category = EventCategory.Sports,
                League = "MLB",
                Name = postseason && series != null
                    ? $"{series} Game {number}: {away} at {home}"
                    : $"{away} at {home}",
                StartUtc = Utc(Str(game, "gameDate")!),
                LocalDate = DateOnly.Parse(Str(game, "officialDate")!, Inv),
                Venue = Str(game, "venue", "name"),
                HomeTeam = home,
                AwayTeam = away,
                Stage = gameType switch
                {
                    "W" => "Final",
                    "L" => "SemiFinal",
                    "D" or "F" => "Playoff",
                    _ => null,
                },
            });
        }

        return events;
    }

    /// <summary>
    /// Jolpica F1 schedule. The vessel spans the Grand Prix weekend: it
    /// opens at the first practice session and ends on race day.
    /// City, country and coordinates come from the circuit's
    /// location.
    /// </summary>
    public static List<RealEvent> JolpicaF1(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        // The races sit three objects deep. Array returns nothing if MRData, RaceTable or Races is
        // missing or is not the expected kind.
        foreach (var race in Array(document.RootElement, "MRData", "RaceTable", "Races"))
        {
            // season and round are read as text, even when numeric, and are joined as season-round
            // to form the SourceId.
            var season = Str(race, "season")!;
            var round = Str(race, "round")!;
            var date = DateOnly.Parse(Str(race, "date")!, Inv);

            // default(JsonElement) has ValueKind Undefined, and the checks below test that instead
            // of keeping a separate flag.
            var practice = race.TryGetProperty("FirstPractice", out var p) ? p : default;

            // Without a first practice the weekend opens two days before
            // the race; without its time it opens at midnight UTC.
            var from = practice.ValueKind == JsonValueKind.Object
                ? DateOnly.Parse(Str(practice, "date")!, Inv)
                : date.AddDays(-2);
            // The practice date and time are joined with "T" and passed to Utc. A time carrying Z
            // or an offset is normalised to UTC, and a bare time is taken as UTC. A Sunday race
            // with a Friday practice therefore opens on that Friday, at the session's instant.
            var startUtc = practice.ValueKind == JsonValueKind.Object && Str(practice, "time") is { } open
                ? Utc($"{Str(practice, "date")}T{open}")
                : from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);

            // Circuit and its Location are required. GetProperty throws when either is absent,
            // which fails the whole parse.
            var circuit = race.GetProperty("Circuit");
            var location = circuit.GetProperty("Location");

            // LocalDate is the weekend's first day and EndLocalDate is the race day, so the event
            // spans practice to race. Venue comes from the circuit, while city, country and
            // coordinates come from Location; Dbl accepts lat and long as strings or numbers.
            events.Add(new RealEvent
            {
                Id = $"Jolpica:{season}-{round}",
                Source = "Jolpica",
                SourceId = $"{season}-{round}",
                Category = EventCategory.Motorsport,
                League = "F1",
                Name = Str(race, "raceName")!,
                StartUtc = startUtc,
                LocalDate = from,
                EndLocalDate = date,
                Venue = Str(race, "Circuit", "circuitName"),
                City = Str(location, "locality"),
                Country = Str(location, "country"),
                Latitude = Dbl(location, "lat"),
                Longitude = Dbl(location, "long"),
            });
        }

        return events;
    }

    /// <summary>
    /// NASCAR session list → one vessel per race weekend. The
    /// vessel opens at the weekend's earliest session and ends on the
    /// race (run_type 3).
    /// </summary>
    public static List<RealEvent> Nascar(string json, string league = "NASCAR Cup")
    {
        using var document = JsonDocument.Parse(json);
        // The root must be a JSON array of session rows, because EnumerateArray throws on any
        // other root kind.
        var sessions = document.RootElement.EnumerateArray().ToList();
        // Every session is grouped by race_id, so all rows of one weekend land together. Raw turns
        // a missing race_id into an empty key, which still forms a group.
        var weekends = sessions.ToLookup(e => Raw(e, "race_id"));

        var events = new List<RealEvent>();
        // Only race rows create events, so a weekend with sessions but no race row produces
        // nothing.
        foreach (var race in sessions.Where(e => Int(e, "run_type") == 3))
        {
            var id = Raw(race, "race_id");
            // The race row is itself in its own group, so the group is never empty and MinBy
            // always returns a row. The weekend opens at the session whose start_time sorts first
            // by ordinal string comparison.
            var session = weekends[id].MinBy(e => Str(e, "start_time"), StringComparer.Ordinal)!;

            // StartUtc and LocalDate both come from that earliest session. EndLocalDate is the
            // calendar date of the race row's parsed start_time.
            events.Add(new RealEvent
            {
                Id = $"NASCAR:{id}",
                Source = "NASCAR",
                SourceId = id,
                Category = EventCategory.Motorsport,
                League = league,
                Name = Str(race, "race_name")!,
                StartUtc = Utc(Str(session, "start_time_utc")!),
                LocalDate = DateOnly.FromDateTime(DateTime.Parse(Str(session, "start_time")!, Inv)),
                EndLocalDate = DateOnly.FromDateTime(DateTime.Parse(Str(race, "start_time")!, Inv)),
                Venue = Str(race, "track_name"),
            });
        }
        return events;
    }

    /// <summary>
    /// TheSportsDB events. A row without a timestamp is anchored at
    /// midnight UTC of its date.
    /// </summary>
    public static List<RealEvent> TheSportsDb(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        // Rows come from the events array. If that property is null or absent, Array yields
        // nothing.
        foreach (var e in Array(document.RootElement, "events"))
        {
            var id = Str(e, "idEvent")!;
            // strTimestamp is optional. dateEvent is required and decides LocalDate even when a
            // timestamp exists.
            var timestamp = Str(e, "strTimestamp");
            var localDate = DateOnly.Parse(Str(e, "dateEvent")!, Inv);
            var sport = Str(e, "strSport");

            // Category is Motorsport only when strSport is exactly "Motorsport"; every other
            // sport, including a missing one, counts as Sports. Blank turns empty or whitespace
            // city and team strings into null, so rows without teams leave HomeTeam and AwayTeam
            // unset.
            events.Add(new RealEvent
            {
                Id = $"TheSportsDB:{id}",
                Source = "TheSportsDB",
                SourceId = id,
                Category = sport == "Motorsport" ? EventCategory.Motorsport : EventCategory.Sports,
                League = Str(e, "strLeague") ?? "",
                Name = Str(e, "strEvent")!,
                StartUtc = timestamp is null
                    ? localDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
                    : Utc(timestamp),
                LocalDate = localDate,
                Venue = Str(e, "strVenue"),
                City = Blank(Str(e, "strCity")),
                Country = Str(e, "strCountry"),
                HomeTeam = Blank(Str(e, "strHomeTeam")),
                AwayTeam = Blank(Str(e, "strAwayTeam")),
            });
        }

        return events;
    }

    /// <summary>
    /// Ticketmaster Discovery. Raw segment names are mapped to event
    /// categories here once. `_embedded` is omitted entirely on empty
    /// result sets.
    /// </summary>
    public static List<RealEvent> Ticketmaster(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        if (!document.RootElement.TryGetProperty("_embedded", out var embedded))
        {
            return events;
        }

        foreach (var e in Array(embedded, "events"))
        {
            var id = Str(e, "id")!;
            // dates and dates.start are required, and a missing one throws. A missing localDate
            // only skips this event.
            var dates = e.GetProperty("dates");
            var start = dates.GetProperty("start");
            var local = Str(start, "localDate");
            if (local is null)
            {
                continue;
            }
            // Only the first classification counts. An absent or empty classifications array
            // leaves an Undefined element, and the segment, genre and subGenre reads below then
            // yield null.
            var classification = e.TryGetProperty("classifications", out var c) && c.GetArrayLength() > 0
                ? c[0]
                : default;
            var segment = classification.ValueKind == JsonValueKind.Object
                ? Str(classification, "segment", "name")
                : null;
            var subGenre = classification.ValueKind == JsonValueKind.Object
                ? Str(classification, "subGenre", "name")
                : null;
            var genre = classification.ValueKind == JsonValueKind.Object
                ? Str(classification, "genre", "name")
                : null;

            // The out variable venues is the event's own _embedded object, and it is reused below
            // for attractions. The first venue entry supplies the name, city, country code and
            // location.
            var venue = e.TryGetProperty("_embedded", out var venues) &&
                        venues.TryGetProperty("venues", out var v) && v.GetArrayLength() > 0
                ? v[0]
                : default;

            // Vs events carry their participants in attractions —
            // home/away are never guessed from the title.
            var attractions = venues.ValueKind == JsonValueKind.Object &&
                              venues.TryGetProperty("attractions", out var a)
                ? a.EnumerateArray().Select(x => Str(x, "name")).OfType<string>().ToList()
                : new List<string>();

            // localDate was checked for null above, but Parse still throws on malformed text.
            var localDate = DateOnly.Parse(local, Inv);

            // Category is Motorsport for segment Sports with genre Motorsports/Racing, and Sports
            // for any other Sports segment. Music and Arts & Theatre map to their own categories,
            // and anything else, including a missing classification, becomes Show. For sports,
            // League prefers subGenre, then genre; for other segments it repeats the segment name.
            // Home and away are set only for sports with exactly two attractions, the first taken
            // as home. Coordinates go through Dbl, so numeric strings parse.
            events.Add(new RealEvent
            {
                Id = $"Ticketmaster:{id}",
                Source = "Ticketmaster",
                SourceId = id,
                Category = segment switch
                {
                    "Sports" when genre == "Motorsports/Racing" => EventCategory.Motorsport,
                    "Sports" => EventCategory.Sports,
                    "Music" => EventCategory.Music,
                    "Arts & Theatre" => EventCategory.Theatre,
                    _ => EventCategory.Show,
                },
                League = segment == "Sports" ? subGenre ?? genre ?? "" : segment ?? "",
                Name = Str(e, "name")!,
                // dateTime is absent on TBA and TBD — the event
                // falls back to midnight UTC of its local date.
                StartUtc = Str(start, "dateTime") is { } t ? Utc(t) : localDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
                LocalDate = localDate,
                Venue = venue.ValueKind == JsonValueKind.Object ? Str(venue, "name") : null,
                City = venue.ValueKind == JsonValueKind.Object ? Str(venue, "city", "name") : null,
                Country = venue.ValueKind == JsonValueKind.Object
                    ? Str(venue, "country", "countryCode")
                    : null,
                Latitude = venue.ValueKind == JsonValueKind.Object && venue.TryGetProperty("location", out var loc)
                    ? Dbl(loc, "latitude")
                    : null,
                Longitude = venue.ValueKind == JsonValueKind.Object && venue.TryGetProperty("location", out var loc2)
                    ? Dbl(loc2, "longitude")
                    : null,
                HomeTeam = segment == "Sports" && attractions.Count == 2 ? attractions[0] : null,
                AwayTeam = segment == "Sports" && attractions.Count == 2 ? attractions[1] : null,
                Stage = StageFromName(Str(e, "name")),
            });
        }

        return events;
    }

    /// <summary>
    /// Returns page.totalPages from a Discovery response, or 0 when page or totalPages is missing.
    /// GetInt32 needs the value to be a JSON number that fits an int.
    /// </summary>
    public static int TicketmasterPages(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("page", out var page) &&
               page.TryGetProperty("totalPages", out var total)
            ? total.GetInt32()
            : 0;
    }

    /// <summary>
    /// football-data.org matches. Kickoff is the UTC instant the
    /// service publishes; matches without both teams are skipped.
    /// </summary>
    public static List<RealEvent> FootballData(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();

        foreach (var match in Array(document.RootElement, "matches"))
        {
            var id = Raw(match, "id");
            // Every row needs utcDate, and both StartUtc and LocalDate derive from it.
            var utc = Utc(Str(match, "utcDate")!);
            var home = Str(match, "homeTeam", "name");
            var away = Str(match, "awayTeam", "name");

            if (home is null || away is null)
            {
                continue;
            }

            // League is the short competition code, while Name appends the competition's full
            // name, as in "Home v Away (Competition)". LocalDate is the UTC calendar date, so a
            // late kickoff west of Greenwich lands on the next day. Group and league stages fall
            // through to a null Stage.
            events.Add(new RealEvent
            {
                Id = $"FootballData:{id}",
                Source = "FootballData",
                SourceId = id,
                Category = EventCategory.Sports,
                League = Str(match, "competition", "code") ?? "",
                Name = $"{home} v {away} ({Str(match, "competition", "name")})",
                StartUtc = utc,
                LocalDate = DateOnly.FromDateTime(utc),
                Venue = Str(match, "venue"),
                HomeTeam = home,
                AwayTeam = away,
                Stage = Str(match, "stage") switch
                {
                    "FINAL" => "Final",
                    "SEMI_FINALS" => "SemiFinal",
                    "QUARTER_FINALS" or "LAST_16" or "PLAYOFFS" => "Playoff",
                    _ => null,
                },
            });
        }

        return events;
    }

    /// <summary>
    /// Wikidata SPARQL bindings. Labels arrive already resolved
    /// by the label service.
    /// </summary>
    public static List<RealEvent> Wikidata(
        string json,
        IReadOnlyDictionary<string, WikidataClass> classes,
        IReadOnlyDictionary<string, WikidataClass>? series = null)
    {
        using var document = JsonDocument.Parse(json);
        // byId holds one event per entity id, and a later row can overwrite an earlier one.
        // located records the ids settled by a series class, so that no later row touches them.
        var byId = new Dictionary<string, RealEvent>();
        var located = new HashSet<string>();

        foreach (var row in Array(document.RootElement, "results", "bindings"))
        {
            // The entity and the class both arrive as URIs, and only the last slash-separated
            // segment is kept as the bare identifier.
            var id = Value(row, "e")?.Split('/')[^1];
            var qClass = Value(row, "class")?.Split('/')[^1];
            if (id is null || qClass is null || located.Contains(id))
            {
                continue;
            }

            // A series class always maps and wins over an earlier row; a
            // base class only maps an entity that has no row yet.
            WikidataClass? mapped = null;
            // Trace for one entity: a first row with a base class is stored. A later base-class
            // row is ignored because the id is already in byId. A series-class row replaces the
            // stored event and locks the id in located, and every further row for it is then
            // skipped at the top of the loop.
            var fromSeries = series?.TryGetValue(qClass, out mapped) == true;
            if (!fromSeries && (byId.ContainsKey(id) || !classes.TryGetValue(qClass, out mapped)))
            {
                continue;
            }
            // start is required, and a row without it is skipped before anything is recorded.
            if (Value(row, "start") is not { } start)
            {
                continue;
            }

            // Point(longitude latitude); a row without a coordinate is
            // skipped.
            if (Point(Value(row, "coord")) is not var (lat, lon))
            {
                continue;
            }

            // SPARQL delivers a term with no English label as the
            // identifier itself, which is not a title.
            if (Value(row, "eLabel") is not { } title || title == id)
            {
                continue;
            }

            // The id is locked only after every check has passed. A series row without a start,
            // coordinate or title therefore cannot block a later valid series row.
            if (fromSeries)
            {
                located.Add(id);
            }

            // Utc normalises the timestamp before the date is taken, so LocalDate is a UTC
            // calendar day. StartUtc is then set to noon of that day rather than to the raw
            // instant.
            var localDate = DateOnly.FromDateTime(Utc(start));

            // The end date counts only at day precision (11) and only when
            // it falls after the start.
            var end = Value(row, "end") is { } e && Value(row, "endPrec") == "11"
                ? DateOnly.FromDateTime(Utc(e))
                : (DateOnly?)null;

            // Category, League and Stage all come from the mapped class. The '!' holds because
            // reaching this line means one of the TryGetValue calls succeeded. The placeLabel and
            // iso bindings are optional and stay null when absent.
            byId[id] = new RealEvent
            {
                Id = $"Wikidata:{id}",
                Source = "Wikidata",
                SourceId = id,
                Category = mapped!.Category,
                League = mapped.League,
                Name = title,
                StartUtc = localDate.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc),
                LocalDate = localDate,
                EndLocalDate = end is { } ed && ed > localDate ? ed : null,
                Venue = Value(row, "placeLabel"),
                Country = Value(row, "iso"),
                Latitude = lat,
                Longitude = lon,
                Stage = mapped.Stage,
            };
        }

        // Returns one event per surviving entity id, taken from the dictionary's values.
        return [.. byId.Values];
    }

    /// <summary>
    /// SportsTimes races.json. Each race carries per-session UTC instants;
    /// the weekend runs from the first session to the last. Races still to
    /// be confirmed (tbc) or placed at an unknown 0,0 coordinate are
    /// skipped.
    /// </summary>
    public static List<RealEvent> SportsTimes(string json, SportsTimesSeries series)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();
        foreach (var e in Array(document.RootElement, "races"))
        {
            // Only a literal JSON true for tbc skips the race. false, a string or an absent flag
            // lets it through.
            if (e.TryGetProperty("tbc", out var r) && r.ValueKind == JsonValueKind.True)
            {
                continue;
            }

            // Both coordinates and a name are required, and the coordinates may be numbers or
            // numeric strings. sessions must be an object whose properties name the individual
            // sessions.
            if (Dbl(e, "latitude") is not { } lat || Dbl(e, "longitude") is not { } lon ||
                (lat == 0 && lon == 0) || Str(e, "name") is not { } name ||
                !e.TryGetProperty("sessions", out var sessions) || sessions.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Each session value that is a date string that parses becomes a UTC instant, with
            // offset-less text taken as UTC. Non-string or unparseable values are dropped instead
            // of failing the race.
            var instants = sessions.EnumerateObject()
                .Select(s => s.Value.ValueKind == JsonValueKind.String &&
                             DateTime.TryParse(s.Value.GetString(), Inv,
                                 DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                    ? t : (DateTime?)null)
                .OfType<DateTime>().ToList();
            // A race whose sessions are all unusable has no instant to anchor on, so it is
            // skipped.
            if (instants.Count == 0)
            {
                continue;
            }

            // Local days are approximated from the longitude (15° per hour).
            var lon01 = Math.Round(lon / 15.0);
            // Worked example: longitude -80.2 gives -80.2/15 = -5.35, which rounds to -5, so a
            // session at 01:00 UTC counts as 20:00 on the previous day. Math.Round rounds
            // midpoints to even, so -7.5 becomes -8 and 8.5 becomes 8.
            var day = DateOnly.FromDateTime(instants.Min() + TimeSpan.FromHours(lon01));
            var finale = DateOnly.FromDateTime(instants.Max() + TimeSpan.FromHours(lon01));

            // Stable per (series, slug or name, final day) — never by array
            // position.
            var slug = Str(e, "slug") ?? EventRules.Key(name);
            // The final local day, not the first, completes the id, so a race keeps its id when an
            // earlier session is added or moved.
            var id = $"{series.Series}:{slug}:{finale:yyyy-MM-dd}";
            // The series Name is a template whose {0} is replaced by the race name. StartUtc keeps
            // the earliest real instant, while the local-day fields use the longitude shift, and a
            // one-day race leaves EndLocalDate null.
            events.Add(new RealEvent
            {
                Id = $"SportsTimes:{id}",
                Source = "SportsTimes",
                SourceId = id,
                Category = EventCategory.Motorsport,
                League = series.League,
                Name = series.Name.Replace("{0}", name, StringComparison.Ordinal),
                StartUtc = instants.Min(),
                LocalDate = day,
                EndLocalDate = finale > day ? finale : null,
                Latitude = lat,
                Longitude = lon,
            });
        }
        return events;
    }

    /// <summary>balldontlie NBA games; postponed and canceled games are
    /// skipped. Returns the next-page cursor alongside the events.</summary>
    public static (List<RealEvent> Events, string? Cursor) BallDontLie(string json, TimeZoneInfo eastern)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();
        foreach (var g in Array(document.RootElement, "data"))
        {
            // && binds tighter than ||, so the row is skipped either when postponed is literally
            // true or when status_state is postponed or canceled.
            if (g.TryGetProperty("postponed", out var pp) && pp.ValueKind == JsonValueKind.True ||
                Str(g, "status_state") is "postponed" or "canceled")
            {
                continue;
            }

            // date is the US local date; datetime is optional, and without
            // it the game is placed at 19:30 Eastern.
            if (Str(g, "home_team", "full_name") is not { } home ||
                Str(g, "visitor_team", "full_name") is not { } away ||
                Str(g, "date") is not { } day || !DateOnly.TryParse(day[..Math.Min(10, day.Length)], Inv, out var date))
            {
                // Rows missing either team's full_name, or with a date that does not parse, are
                // dropped. The date check reads at most the first ten characters, so a value with
                // a trailing time part still yields its calendar day.
                continue;
            }

            var gameId = Raw(g, "id");
            // Without datetime, the start is 19:30 in the given eastern zone converted to UTC; for
            // a zone at UTC-5 that is 00:30 UTC on the next day, while LocalDate keeps the US
            // date. A postseason flag of true stages the game as Playoff.
            events.Add(new RealEvent
            {
                Id = $"BallDontLie:{gameId}",
                Source = "BallDontLie",
                SourceId = gameId,
                Category = EventCategory.Sports,
                League = "NBA",
                Name = $"{away} at {home}",
                LocalDate = date,
                HomeTeam = home,
                AwayTeam = away,
                StartUtc = Str(g, "datetime") is { } stamp
                    ? Utc(stamp)
                    : TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(new TimeOnly(19, 30), DateTimeKind.Unspecified), eastern),
                Stage = g.TryGetProperty("postseason", out var post) && post.ValueKind == JsonValueKind.True
                    ? "Playoff"
                    : null,
            });
        }

        // next_cursor may be a string or a number, and Raw returns its text either way. An empty
        // or missing value becomes a null cursor, meaning there is no next page to request.
        var cursor = document.RootElement.TryGetProperty("meta", out var meta) &&
                     meta.TryGetProperty("next_cursor", out var next) &&
                     next.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? Raw(meta, "next_cursor")
            : null;
        return (events, string.IsNullOrEmpty(cursor) ? null : cursor);
    }

    /// <summary>football.json schedules. Kickoffs are local (the
    /// file carries no offset), so the league's zone converts them via
    /// TimeZoneInfo.ConvertTimeToUtc; a missing time means 15:00.</summary>
    public static List<RealEvent> OpenFootball(string json, string league, TimeZoneInfo zone)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();
        foreach (var m in Array(document.RootElement, "matches"))
        {
            // date, team1 and team2 are required, and the time is optional.
            if (Str(m, "date") is not { } d || Str(m, "team1") is not { } home ||
                Str(m, "team2") is not { } away)
            {
                continue;
            }
            var date = DateOnly.Parse(d, Inv);
            // A missing or unparseable time falls back to 15:00. Kickoff "20:45" in a zone at
            // UTC+1 therefore becomes 19:45 UTC.
            var time = Str(m, "time") is { } t && TimeOnly.TryParse(t, Inv, out var parsed)
                ? parsed
                : new TimeOnly(15, 0);
            // The id combines the league, the date text as given and EventRules.Key of both teams,
            // so the same pairing on the same day keeps its id across fetches.
            events.Add(new RealEvent
            {
                Id = $"OpenFootball:{league}:{d}:{EventRules.Key(home)}-{EventRules.Key(away)}",
                Source = "OpenFootball",
                SourceId = $"{league}:{d}:{EventRules.Key(home)}-{EventRules.Key(away)}",
                Category = EventCategory.Sports,
                League = league,
                Name = $"{home} v {away}",
                StartUtc = TimeZoneInfo.ConvertTimeToUtc(
                    date.ToDateTime(time, DateTimeKind.Unspecified), zone),
                LocalDate = date,
                HomeTeam = home,
                AwayTeam = away,
            });
        }
        return events;
    }

    /// <summary>ConfsTech array: startDate inclusive, endDate kept only when after the start.
    /// Conferences without a city, or held online, are skipped.</summary>
    public static List<RealEvent> ConfsTech(string json)
    {
        using var document = JsonDocument.Parse(json);
        var events = new List<RealEvent>();
        // A root that is not an array produces an empty list instead of throwing.
        foreach (var e in document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray()
            : Enumerable.Empty<JsonElement>())
        {
            var city = Blank(Str(e, "city"));
            // The online test compares the normalised key of the city, not its raw text.
            if (Str(e, "name") is not { } name || city is null || Key(city) == "online")
            {
                continue;
            }
            if (Str(e, "startDate") is not { } startRaw ||
                !DateOnly.TryParse(startRaw, Inv, out var start))
            {
                continue;
            }
            // An end that fails to parse, or falls on or before the start, leaves EndLocalDate
            // null, so single-day conferences carry no end.
            var end = Str(e, "endDate") is { } endRaw &&
                      DateOnly.TryParse(endRaw, Inv, out var parsedEnd) && parsedEnd > start
                ? parsedEnd
                : (DateOnly?)null;
            // The id uses startRaw as written, plus the keyed name and city, so moving the start
            // date produces a new id.
            var id = $"{startRaw}:{EventRules.Key(name)}:{EventRules.Key(city)}";
            // Conferences carry no time of day, so StartUtc is fixed at 09:00 UTC on the start
            // date.
            events.Add(new RealEvent
            {
                Id = $"ConfsTech:{id}",
                Source = "ConfsTech",
                SourceId = id,
                Category = EventCategory.Conference,
                League = "Tech conference",
                Name = name,
                StartUtc = start.ToDateTime(new TimeOnly(9, 0), DateTimeKind.Utc),
                LocalDate = start,
                EndLocalDate = end,
                City = city,
                Country = Blank(Str(e, "country")),
            });
        }
        return events;
    }

    /// <summary>
    /// Parses the nflverse schedule CSV: one row per NFL game, kept when
    /// its game day falls within [from, to]. The file's team abbreviations
    /// are mapped to full team names; kickoffs are Eastern time, 13:00
    /// when the row has none.
    /// </summary>
    public static List<RealEvent> Nflverse(TextReader csv, DateOnly from, DateOnly to, TimeZoneInfo eastern)
    {
        var events = new List<RealEvent>();

        foreach (var game in BelveRo.Core.Seed.CsvTable.Read(csv, "nflverse games").Rows)
        {
            // The window is inclusive at both ends, and a gameday that does not parse drops the
            // row.
            if (!DateOnly.TryParse(game.Get("gameday"), Inv, out var day) || day < from || day > to)
            {
                continue;
            }

            // An unknown abbreviation drops the whole game rather than keeping a code as a team
            // name.
            if (!NflTeams.TryGetValue(game.Get("home_team")!, out var home) ||
                !NflTeams.TryGetValue(game.Get("away_team")!, out var away))
            {
                continue;
            }

            // gametime is read as wall time in the eastern zone. At UTC-4, 20:15 becomes 00:15 UTC
            // the next day, while LocalDate keeps the game day.
            var at = TimeOnly.TryParse(game.Get("gametime"), Inv, out var clock)
                ? clock
                : new TimeOnly(13, 0);
            var id = game.Get("game_id")!;

            // Venue passes through Blank, so an empty stadium cell becomes null. Game types
            // outside the four listed codes leave Stage null.
            events.Add(new RealEvent
            {
                Id = $"Nflverse:{id}",
                Source = "Nflverse",
                SourceId = id,
                Category = EventCategory.Sports,
                League = "NFL",
                Name = $"{away} at {home}",
                StartUtc = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(at, DateTimeKind.Unspecified), eastern),
                LocalDate = day,
                HomeTeam = home,
                AwayTeam = away,
                Venue = Blank(game.Get("stadium")),
                Stage = game.Get("game_type") switch
                {
                    "SB" => "Final",
                    "CON" => "SemiFinal",
                    "WC" or "DIV" => "Playoff",
                    _ => null,
                },
            });
        }

        return events;
    }

    /// <summary>
    /// Retrosheet schedule file: one MLB regular-season game per line,
    /// kept when its date falls within [from, to] and it was not
    /// postponed. Start times are estimated in Eastern time.
    /// </summary>
    public static List<RealEvent> Retrosheet(TextReader sked, DateOnly from, DateOnly to, TimeZoneInfo eastern)
    {
        var events = new List<RealEvent>();
        var postponedFlag = 10; // index of the "Postponed" column unless the header says otherwise

        // Lines are read until the reader returns null, and a header row may appear anywhere among
        // them.
        for (var line = sked.ReadLine(); line is not null; line = sked.ReadLine())
        {
            // Cells come from a plain comma split, with surrounding spaces and double quotes
            // trimmed from each one.
            var cells = line.Split(',').Select(s => s.Trim().Trim('"')).ToArray();
            if (cells.Length == 0)
            {
                continue;
            }

            if (cells[0] == "Date") // header row: locate the Postponed column
            {
                // If the header lacks a Postponed column, the previous index is kept, which starts
                // at 10.
                var found = System.Array.IndexOf(cells, "Postponed");
                postponedFlag = found >= 0 ? found : postponedFlag;
                continue;
            }

            // A row needs at least ten cells, a yyyyMMdd date inside the inclusive window, and an
            // empty postponed cell. A row too short to reach the postponed column counts as not
            // postponed.
            if (cells.Length < 10 || !DateOnly.TryParseExact(cells[0], "yyyyMMdd", Inv, DateTimeStyles.None, out var day)
                || day < from || day > to || cells.Length > postponedFlag && cells[postponedFlag].Length > 0)  // non-empty = postponed: must not land on the timeline
            {
                continue;
            }

            // cells[6] = home team code, cells[3] = visiting team code;
            // cells[9] "d" marks a day game.
            if (!MlbTeams.TryGetValue(cells[6], out var home) || !MlbTeams.TryGetValue(cells[3], out var away))
            {
                continue;
            }

            // Any value other than "d", including an empty cell, gets the evening time.
            var at = cells[9] == "d"
                ? new TimeOnly(13, 5)  // day game
                : new TimeOnly(19, 5); // evening game

            // The id joins the raw date, the home code and cells[1], so two games of one home team
            // on one date differ only through cells[1].
            var id = $"{cells[0]}:{cells[6]}:{cells[1]}";
            events.Add(new RealEvent
            {
                Id = $"Retrosheet:{id}",
                Source = "Retrosheet",
                SourceId = id,
                Category = EventCategory.Sports,
                League = "MLB",
                Name = $"{away} at {home}",
                StartUtc = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(at, DateTimeKind.Unspecified), eastern),
                LocalDate = day,
                HomeTeam = home,
                AwayTeam = away,
            });
        }

        return events;
    }

    // Wikidata's value column is wrapped, and a node-free statement has
    // no value at all — null answers the OPTIONAL cases.
    private static string? Value(JsonElement row, string name) => Str(row, name, "value");

    /// <summary>
    /// Parses Wikidata's WKT literal — `Point(lon lat)`, longitude first,
    /// per the standard.
    /// </summary>
    private static (double Lat, double Lon)? Point(string? wkt)
    {
        // Anything that is not a "Point(" literal, including null, yields no coordinate.
        if (wkt is null || !wkt.StartsWith("Point(", StringComparison.Ordinal))
        {
            return null;
        }

        // wkt[6..^1] strips "Point(" and the final character. For example, "Point(2.35 48.85)"
        // splits into 2.35 as the longitude and 48.85 as the latitude, and these are returned as
        // (48.85, 2.35).
        string[] c = wkt[6..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (c.Length != 2 ||
            !double.TryParse(c[0], NumberStyles.Float, Inv, out var lon) ||
            !double.TryParse(c[1], NumberStyles.Float, Inv, out var lat))
        {
            return null;
        }

        return (lat, lon);
    }

    /// <summary>
    /// Shorthand for EventRules.Key, used by ConfsTech for its online test.
    /// </summary>
    private static string Key(string s) => EventRules.Key(s);

    /// <summary>
    /// Walks a property path through nested objects and returns the array's elements copied into a
    /// list. A step onto a non-object or a missing name, or a final value that is not an array,
    /// yields an empty sequence, so callers can loop without null checks.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e, params string[] path)
    {
        foreach (var name in path)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out e))
            {
                return System.Array.Empty<JsonElement>();
            }
        }
        return e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToList() : [];
    }

    /// <summary>
    /// Uses the same path walk as Array but returns text: a string's value, a number's raw digits
    /// (so 42 becomes "42"), and null for missing paths, JSON null, booleans, objects and arrays.
    /// </summary>
    private static string? Str(JsonElement e, params string[] path)
    {
        foreach (var name in path)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out e))
            {
                return null;
            }
        }
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Reads one property and never returns null: it gives a string's content, the raw JSON text of
    /// any other kind (so 42 becomes "42"), or an empty string when the property is absent.
    /// </summary>
    private static string Raw(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText() : "";

    /// <summary>
    /// Only a JSON number that fits an Int32 counts. The string "3", a fraction or a missing
    /// property all give null.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Accepts both a number and a numeric string, so 48.85 and "48.85" parse alike. Other kinds
    /// fail the parse and give null.
    /// </summary>
    private static double? Dbl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && double.TryParse(
            v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText(),
            NumberStyles.Float, Inv, out var d) ? d : null;

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts any
    /// offset, so "T19:00:00-04:00" becomes 23:00 with Kind Utc. Unparseable text throws.
    /// </summary>
    private static DateTime Utc(string s) =>
        DateTime.Parse(s, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// A phase word read back out of a title, for sources whose name is
    /// the only signal of the phase they carry.
    /// </summary>
    public static string? StageFromName(string? name)
    {
        // Each test is a case-insensitive substring search over the whole name.
        bool Has(string s) => name!.Contains(s, StringComparison.OrdinalIgnoreCase);

        // Order matters because the words overlap. "Conference Finals" and "Semi-finals" contain
        // "Finals", and "AFC Championship Game" contains "Championship Game", so these SemiFinal
        // checks must run before the Final check to classify such names.
        if (Has("Conference Final") || Has("Semifinal") || Has("Semi-final") || Has("Semi Final") ||
            Has("AFC Championship") || Has("NFC Championship"))
        {
            return "SemiFinal";
        }
        // "Quarter-finals" also contains "Finals", so quarterfinal names are settled as Playoff
        // here, before the Final test runs.
        if (Has("Quarterfinal") || Has("Quarter-final") || Has("Quarter Final"))
        {
            return "Playoff";
        }
        if (Has("Super Bowl") || Has("Final Four") || Has("Finals") || Has("Championship Game"))
        {
            return "Final";
        }
        // A name with no phase word yields null, which leaves the event without a stage.
        return Has("Playoff") || Has("Wild Card") ? "Playoff" : null;
    }

    /// <summary>
    /// Treats null, empty and whitespace-only text alike as absent.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // nflverse team abbreviations onto full team names.
    private static readonly Dictionary<string, string> NflTeams = new(StringComparer.Ordinal)
    {
        ["ARI"] = "Arizona Cardinals",
        ["ATL"] = "Atlanta Falcons",
        ["BAL"] = "Baltimore Ravens",
        ["BUF"] = "Buffalo Bills",
        ["CAR"] = "Carolina Panthers",
        ["CHI"] = "Chicago Bears",
        ["CIN"] = "Cincinnati Bengals",
        ["CLE"] = "Cleveland Browns",
        ["DAL"] = "Dallas Cowboys",
        ["DEN"] = "Denver Broncos",
        ["DET"] = "Detroit Lions",
        ["GB"] = "Green Bay Packers",
        ["HOU"] = "Houston Texans",
        ["IND"] = "Indianapolis Colts",
        ["JAX"] = "Jacksonville Jaguars",
        ["KC"] = "Kansas City Chiefs",
        ["LV"] = "Las Vegas Raiders",
        ["LAC"] = "Los Angeles Chargers",
        ["LA"] = "Los Angeles Rams",
        ["MIA"] = "Miami Dolphins",
        ["MIN"] = "Minnesota Vikings",
        ["NE"] = "New England Patriots",
        ["NO"] = "New Orleans Saints",
        ["NYG"] = "New York Giants",
        ["NYJ"] = "New York Jets",
        ["PHI"] = "Philadelphia Eagles",
        ["PIT"] = "Pittsburgh Steelers",
        ["SF"] = "San Francisco 49ers",
        ["SEA"] = "Seattle Seahawks",
        ["TB"] = "Tampa Bay Buccaneers",
        ["TEN"] = "Tennessee Titans",
        ["WAS"] = "Washington Commanders",
    };
    /// <summary>
    /// Maps Retrosheet team codes onto full team names. Two codes map to the same Athletics name,
    /// and an unlisted code drops the game.
    /// </summary>
    private static readonly Dictionary<string, string> MlbTeams = new(StringComparer.Ordinal)
    {
        ["ANA"] = "Los Angeles Angels", ["ARI"] = "Arizona Diamondbacks", ["ATH"] = "Athletics", ["OAK"] = "Athletics",
        ["ATL"] = "Atlanta Braves", ["BAL"] = "Baltimore Orioles", ["BOS"] = "Boston Red Sox",
        ["CHA"] = "Chicago White Sox", ["CHN"] = "Chicago Cubs", ["CIN"] = "Cincinnati Reds",
        ["CLE"] = "Cleveland Guardians", ["COL"] = "Colorado Rockies", ["DET"] = "Detroit Tigers",
        ["HOU"] = "Houston Astros", ["KCA"] = "Kansas City Royals", ["LAN"] = "Los Angeles Dodgers",
        ["MIA"] = "Miami Marlins", ["MIL"] = "Milwaukee Brewers", ["MIN"] = "Minnesota Twins",
        ["NYA"] = "New York Yankees", ["NYN"] = "New York Mets", ["PHI"] = "Philadelphia Phillies",
        ["PIT"] = "Pittsburgh Pirates", ["SDN"] = "San Diego Padres", ["SEA"] = "Seattle Mariners",
        ["SFN"] = "San Francisco Giants", ["SLN"] = "St. Louis Cardinals", ["TBA"] = "Tampa Bay Rays",
        ["TEX"] = "Texas Rangers", ["TOR"] = "Toronto Blue Jays", ["WAS"] = "Washington Nationals",
    };
}
