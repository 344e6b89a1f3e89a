/*
 * Builds a city region's profile for the game screen by joining a cached, region-wide part with
 * per-save reads and handing the result to CityProfiles.Build. CityAsync serves the region-wide
 * part (board inputs, rhythm line, events, live firms, second-home month sets) from _kept until it
 * expires, rebuilding it through WorldPartAsync. The save's own data is then read fresh on every
 * call: its known and shipped clients, their institution ties and second homes at the region's
 * airports. The built profile is trimmed for older callers and gains holiday and resort chips from
 * the host's culture calendar when one is available.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Text.Json;
using BelveRo.Core.Airports;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Market;
using BelveRo.Core.Seed;

namespace BelveRo.Data;

/// <summary>
/// The city's profile (plan 49) — gathered once and kept ten minutes, never repeated. The pieces:
/// the region (the board's own, reused); the city's rhythm line and draw (plan 64's snapshot,
/// read); the year-by-year events at this airport (the Real Events service, read); the firms
/// here and how they go (rows, three keyed reads); the second-home clients whose season includes
/// this month (JSON extraction — Postgres inside it); each client's ties to this city (the
/// saved-people queries' shape).
///
/// The seams are the board's: <see cref="CharterBoardService.RegionInputsAsync"/> is the
/// region's words, the fleet and the route legs; the events are the event service's listing. A
/// region's words change only when a firm is added, renamed or burned — exactly the board's keep
/// rule — and the events service's own knob, not this one's, decides how many airports it reads.
/// </summary>
public sealed class CityProfileService(
    IDbContextFactory<SaveDbContext> saveFactory,
    CharterBoardService board,
    CityProfileOptions options,
    TimeProvider time,
    GamePaths? paths = null,
    EventStore? events = null,
    EventOptions? eventOptions = null)
{
    // Plan 68: a city's profile is its half of the hold — a couple of months of its year-by-year,
    // and no further than the events themselves.
    internal const int YearDays = 365;

    /// <summary>
    /// Length of the culture window: holiday spans and periods are looked up from today through
    /// today plus this many days.
    /// </summary>
    public const int CultureDays = 90;
    /// <summary>
    /// Section tags stamped on the chips from CultureChips, separating holidays from resort
    /// suggestions.
    /// </summary>
    public const string HolidaysSection = "Holidays";
    public const string AbroadSection = "Abroad";

    /// <summary>Plan 99: the months ahead, held at the look-ahead knob — and folded only when it
    /// bites, so the default is the frozen look byte for byte.</summary>
    private int Held(int days) =>
        eventOptions is { LookAheadDays: > 0 } e ? Math.Min(days, e.LookAheadDays) : days;

    /// <summary>
    /// Days of events shown as city events, never less than one; with EventDays 0 the window is
    /// still 1 day.
    /// </summary>
    private int EventWindow => Math.Max(1, Held(options.EventDays));

    /// <summary>
    /// Days of year-by-year events kept and passed as HorizonDays; 365 unless the look-ahead knob
    /// is smaller, e.g. LookAheadDays 30 gives 30, while LookAheadDays 0 leaves 365.
    /// </summary>
    private int TypeWindow => Math.Max(1, Held(YearDays));

    /// <summary>
    /// Region-wide parts keyed by the trimmed region id, compared ordinally, so case differences
    /// make separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorldPart> _kept =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Venue list read once from CSV and reused for every region; an empty list is cached too when
    /// the file is absent.
    /// </summary>
    private IReadOnlyList<(string Name, string AirportIcao)>? _venues;

    public bool Enabled => options.Enabled;

    /// <summary>The city's profile — or null when the feature is off, or there is no city.</summary>
    public async Task<CityProfile?> CityAsync(string regionId, CancellationToken ct = default)
    {
        if (!options.Enabled || string.IsNullOrWhiteSpace(regionId))
            return null;
        // Trimming first makes " EGLL-area" and "EGLL-area" share one cache entry.
        regionId = regionId.Trim();
        var now = time.GetUtcNow().UtcDateTime;
        // Rebuild when the region has no entry or its Until time has passed; otherwise the cached
        // part is reused as is.
        if (!_kept.TryGetValue(regionId, out var world) || world.Until <= now)
        {
            var region = await board.RegionInputsAsync(regionId, ct);
            if (region is null)
                return null;
            // When the cache is full the whole dictionary is emptied rather than evicting one
            // entry; a MaxRegionsKept of 0 or less still allows one region.
            if (_kept.Count >= Math.Max(1, options.MaxRegionsKept))
                _kept.Clear();
            _kept[regionId] = world = await WorldPartAsync(region, now, ct);
        }

        var airports = world.Region.Region.Airports;
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // SingleAsync requires exactly one company row in the save and throws on none or several.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Yours: your own clients' ties and properties here; the region's, by the same shape.
        var (known, shipped) = await CompanyClientsAsync(db, company.Id, ct);
        // Firms in this region that employ at least one known client; the id list is materialised
        // so EF can translate Contains into the query.
        var regionFirms = world.Firms.Select(f => f.Id).ToList();
        var knownFirms = (await db.Clients.AsNoTracking()
            .Where(c => known.Contains(c.Id) && c.FirmId != null && regionFirms.Contains(c.FirmId.Value))
            .Select(c => c.FirmId!.Value).Distinct().ToListAsync(ct)).ToHashSet();

        // Groups ties by institution id, each with its distinct client ids, so an institution tied
        // to the same client twice counts that client once.
        var ties = await TiesAsync(db, shipped, world.Region.Institutions.Select(x => x.Id).ToList(), ct);
        var anyTies = ties.GroupBy(t => t.Institution, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.Select(t => t.ClientId).Distinct().ToList(),
                StringComparer.Ordinal);

        var homes = await HomesAsync(db, shipped, [.. airports], ct);

        // Firms splits the region's firms: known ones are listed, the rest only counted. With 5
        // firms and 2 known, KnownFirms holds 2 and OtherFirms is 3.
        var input = new CityProfileInputs(
            Region: world.Region.Region,
            Airports: world.Region.Airports,
            SeasonProfile: world.Region.SeasonProfile,
            Rhythm: world.Rhythm,
            Institutions: world.Region.Institutions,
            Teams: world.Region.Teams,
            Venues: Venues(),
            Curated: world.Region.Curated,
            Characters: world.Region.Characters,
            Places: world.Region.Places,
            Events: world.Events,
            Centre: world.Region.Centre,
            KnownFirms: [.. world.Firms.Where(f => knownFirms.Contains(f.Id))],
            OtherFirms: world.Firms.Count(f => !knownFirms.Contains(f.Id)),
            SecondHomeMonths: world.SecondHomes,
            homes,
            anyTies,
            YearEvents: world.YearEvents,
            Today: DateOnly.FromDateTime(now),
            EventOptions: eventOptions,
            TypeDays: TypeWindow,
            LeisureInterests: board.LeisureInterests.Enabled,
            FoodCityMinInstitutions: board.LeisureInterests.FoodCityMinInstitutions,
            Arts: world.Region.Arts,
            PositionOf: world.Region.PositionOf,
            CityOf: world.Region.CityOf,
            Leisure: board.LeisureInterests);

        // EventDays is overwritten after building so the profile reports the clamped window
        // actually used for events.
        var built = CityProfiles.Build(input) with { EventDays = EventWindow };
        // The drawn profile on the shipped app (plan 69): the event-client buckets are
        // the release's, not this build's — strip them where the caller is behind.
        if (CallerApp.IsBelow("0.2.0-alpha.52") && built.ClientTypes is not null)
            built = built with
            {
                ClientTypes = [.. built.ClientTypes.Where(
                    c => c.Section is null && !ClientInterests.Leisure.Contains(c.Interest ?? ""))]
            };
        // Holidays and abroad from the host's calendar (plan 128).
        if (board.Culture() is { } culture && !string.IsNullOrEmpty(world.Region.Region.Country))
        {
            // The holidays result is passed on only if it is a HolidayDays; any other type reaches
            // CultureChips as null.
            var held = await board.HolidaysAsync(world.Region.Region.Country!, ct);
            var chips = CultureChips(culture, board.CultureOptions, world.Region.Region.Country!,
                DateOnly.FromDateTime(now), held as HolidayDays, board.PlaceName);
            // An empty chip list leaves the built Culture value untouched instead of replacing it
            // with nothing.
            if (chips.Count > 0)
                built = built with { Culture = chips };
        }
        return built;
    }

    // ---- the world part (a region's words + the loaded event horizon) --------

    private sealed record WorldPart(CharterBoardService.RegionInputs Region, string? Rhythm,
        IReadOnlyList<CityEvent> Events,
        IReadOnlyList<(Guid Id, string Name, string HqIcao)> Firms,
        IReadOnlyList<IReadOnlyList<int>> SecondHomes, DateTime Until,
        IReadOnlyList<RealEvent> YearEvents);

    /// <summary>
    /// Loads events once for the longer of the two windows and splits them: city events to
    /// EventWindow, year events to TypeWindow.
    /// </summary>
    private async Task<WorldPart> WorldPartAsync(CharterBoardService.RegionInputs region,
        DateTime now, CancellationToken ct)
    {
        var fields = region.Region.Airports.ToList();
        var today = DateOnly.FromDateTime(now);
        var cityList = new List<CityEvent>();
        // Without an event store both event lists are empty and the profile is built from the
        // rest.
        var all = events is null ? new List<RealEvent>() :
            await events.ListAtAsync(fields, today, today.AddDays(Math.Max(TypeWindow, EventWindow)), ct);
        var until = today.AddDays(EventWindow);
        // An event dated before today is listed as today, and its tier name is empty when no event
        // options are set or no tier matches.
        foreach (var e in all.Where(e => e.LocalDate <= until))
            cityList.Add(new(e.Name, e.LocalDate < today ? today : e.LocalDate,
                eventOptions is null ? "" : EventRules.Tier(e, eventOptions)?.Name ?? "",
                e.AirportIcao, e.Venue));
        var yearEnd = today.AddDays(TypeWindow);

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Only firms not folded and headquartered at one of the region's airports; the anonymous
        // projection is needed because expression trees cannot contain tuple literals, so tuples
        // are built after the query.
        var firms = (await db.Firms.AsNoTracking()
            .Where(f => f.FoldedUtc == null && fields.Contains(f.HqIcao))
            .Select(f => new { f.Id, f.Name, f.HqIcao }).ToListAsync(ct))
            .Select(f => (f.Id, f.Name, f.HqIcao)).ToList();
        var homeField = new List<IReadOnlyList<int>>();
        // One month-set per second-home entry at each airport, across all non-retired clients
        // rather than only the player's.
        foreach (var icao in fields)
            homeField.AddRange(await SecondHomeMonthsAsync(db, icao, ct));
        string? rhythm = null;
        // A failing rhythm read leaves the line null so the profile still builds; cancellation is
        // rethrown.
        try { rhythm = await board.RhythmLineAsync(region.Region.Id, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        // The entry expires KeepMinutes after now, at least one minute.
        return new WorldPart(region, rhythm,
            cityList, firms, homeField,
            now.AddMinutes(Math.Max(1, options.KeepMinutes)),
            all.Where(e => e.LocalDate <= yearEnd).ToList());
    }

    private IReadOnlyList<(string Name, string AirportIcao)> Venues()
    {
        if (_venues is not null)
            return _venues;
        // GamePaths decides the data file when given; otherwise data/venues.csv beside the
        // application.
        var path = paths?.DataFile("venues.csv") ?? Path.Combine(AppContext.BaseDirectory, "data", "venues.csv");
        if (!File.Exists(path))
            return _venues = [];
        using var reader = File.OpenText(path);
        // Names are trimmed, ICAO codes trimmed and upper-cased, rows missing either are dropped,
        // and the first row per venue name wins.
        return _venues = CsvTable.Read(reader, "Venues")
                      .Rows.Select(r => (Name: r.Get("Venue").Trim(),
                                         AirportIcao: r.Get("AirportIcao").Trim().ToUpperInvariant()))
                      .Where(v => v.Name.Length > 0 && v.AirportIcao.Length > 0)
                      .DistinctBy(v => v.Name).ToList();
    }

    // ---- the private reads -------------------------------------------------------

    // Plan 69: just the client's id — one full read, however many firms it is on.
    internal static async Task<(List<Guid> Known, List<Guid> Shipped)> CompanyClientsAsync(
        SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        // Clients the company has a relation row with, whether or not it ever flew them.
        var related = await db.ClientRelations.AsNoTracking().Where(r => r.CompanyId == companyId)
            .Select(r => r.ClientId).ToListAsync(ct);
        var shipped = await db.Trips.AsNoTracking()
            .Where(t => t.CompanyId == companyId && t.ClientId != null
                        && (t.Status == TripStatus.Completed || t.Status == TripStatus.Accepted
                            || t.Status == TripStatus.Booked))
            .Select(t => t.ClientId!.Value).Distinct().ToListAsync(ct);
        // Union removes duplicates, so a client both related and shipped appears once in Known.
        return (related.Union(shipped).ToList(), shipped);
    }

    /// <summary>
    /// Returns (client, institution) pairs for non-retired clients whose profile Ties list names
    /// one of the given institutions.
    /// </summary>
    internal static async Task<List<(Guid ClientId, string Institution)>> TiesAsync(SaveDbContext db,
        IReadOnlyCollection<Guid> clients, IReadOnlyCollection<string> institutions, CancellationToken ct)
    {
        // Empty inputs return early without running a query.
        if (clients.Count == 0 || institutions.Count == 0)
            return [];
        // Both lists travel as single JSON parameters through the interpolated SQL, and each
        // database expands them with its own JSON functions.
        var cs = JsonSerializer.Serialize(clients);
        var inst = JsonSerializer.Serialize(institutions);
        // PostgreSQL casts ids to uuid; the SQLite branch upper-cases both sides because GUIDs are
        // compared as text there.
        List<string> rows = DatabaseProvider.IsPostgres(db.Database)
            ? await db.Database.SqlQuery<string>($"""
                SELECT DISTINCT (c."Id"::text || '|' || (t ->> 'Id')) AS "Value"
                FROM "Clients" c
                CROSS JOIN LATERAL jsonb_array_elements(c."Profile" -> 'Ties') t
                WHERE c."RetiredUtc" IS NULL
                  AND c."Id" IN (SELECT v::uuid FROM jsonb_array_elements_text({cs}::jsonb) v)
                  AND (t ->> 'Id') IN (SELECT jsonb_array_elements_text({inst}::jsonb))
                """).ToListAsync(ct)
            : await db.Database.SqlQuery<string>($"""
                SELECT DISTINCT (c."Id" || '|' || json_extract(t.value, '$.Id')) AS "Value"
                FROM "Clients" c, json_each(c."Profile", '$.Ties') t
                WHERE c."RetiredUtc" IS NULL
                  AND upper(c."Id") IN (SELECT upper(value) FROM json_each({cs}))
                  AND json_extract(t.value, '$.Id') IN (SELECT value FROM json_each({inst}))
                """).ToListAsync(ct);
        // Each row is "clientId|institutionId"; splitting into at most two parts keeps an
        // institution id that contains '|' whole, and rows with an unparsable client id are
        // dropped.
        return rows.Select(r => r.Split('|', 2))
            .Where(p => p.Length == 2 && Guid.TryParse(p[0], out _))
            .Select(p => (Guid.Parse(p[0]), p[1])).ToList();
    }

    /// <summary>
    /// Returns the distinct non-retired clients among those given that have a second home at one of
    /// the fields, matched case-insensitively on ICAO.
    /// </summary>
    internal static async Task<List<Guid>> HomesAsync(SaveDbContext db, IReadOnlyCollection<Guid> clients,
        IReadOnlyCollection<string> fields, CancellationToken ct)
    {
        // Empty client or field lists give an empty result without querying.
        if (clients.Count == 0 || fields.Count == 0)
            return [];
        var cs = JsonSerializer.Serialize(clients);
        // Fields are upper-cased here and stored ICAOs upper-cased in SQL, so "egll" and "EGLL"
        // match.
        var f = JsonSerializer.Serialize(fields.Select(f => f.ToUpperInvariant()));
        List<string> rows = DatabaseProvider.IsPostgres(db.Database)
            ? await db.Database.SqlQuery<string>($"""
                SELECT DISTINCT c."Id"::text AS "Value"
                FROM "Clients" c
                CROSS JOIN LATERAL jsonb_array_elements(c."Profile" -> 'SecondHomes') h
                WHERE c."RetiredUtc" IS NULL
                  AND c."Id" IN (SELECT v::uuid FROM jsonb_array_elements_text({cs}::jsonb) v)
                  AND upper(h ->> 'Icao') IN (SELECT jsonb_array_elements_text({f}::jsonb))
                """).ToListAsync(ct)
            : await db.Database.SqlQuery<string>($"""
                SELECT DISTINCT c."Id" AS "Value"
                FROM "Clients" c, json_each(c."Profile", '$.SecondHomes') h
                WHERE c."RetiredUtc" IS NULL
                  AND upper(c."Id") IN (SELECT upper(value) FROM json_each({cs}))
                  AND upper(json_extract(h.value, '$.Icao')) IN (SELECT value FROM json_each({f}))
                """).ToListAsync(ct);
        // Rows that do not parse as a GUID are mapped to Guid.Empty and then removed.
        return rows.Select(r => Guid.TryParse(r, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).ToList();
    }

    /// <summary>A client's home fields: each month-set that has this airport among its fields
    /// (plan 69.1 — the year-end property's).</summary>
    internal static async Task<IReadOnlyList<IReadOnlyList<int>>> SecondHomeMonthsAsync(SaveDbContext db,
        string icao, CancellationToken ct)
    {
        // The ICAO comparison here is exact case in both branches; in PostgreSQL the containment
        // test keeps only clients holding an entry with this Icao before the join picks out the
        // matching entries.
        List<string> rows = DatabaseProvider.IsPostgres(db.Database)
            ? await db.Database.SqlQuery<string>($"""
                SELECT (h -> 'Months')::text AS "Value"
                FROM "Clients" c
                CROSS JOIN LATERAL jsonb_array_elements(c."Profile" -> 'SecondHomes') h
                WHERE c."RetiredUtc" IS NULL
                  AND (c."Profile" -> 'SecondHomes') @> {JsonSerializer.Serialize(new[] { new { Icao = icao } })}::jsonb
                  AND h ->> 'Icao' = {icao}
                """).ToListAsync(ct)
            : await db.Database.SqlQuery<string>($"""
                SELECT json_extract(h.value, '$.Months') AS "Value"
                FROM "Clients" c, json_each(c."Profile", '$.SecondHomes') h
                WHERE c."RetiredUtc" IS NULL
                  AND json_extract(h.value, '$.Icao') = {icao}
                """).ToListAsync(ct);
        var sets = new List<IReadOnlyList<int>>();
        // Each row's stored month list is parsed on its own, so one malformed entry becomes an
        // empty set without affecting the rest.
        sets.AddRange(rows.Select(ParseMonths));
        return sets;
    }

    /// <summary>A month list as stored; blank or malformed JSON reads as no months.</summary>
    internal static IReadOnlyList<int> ParseMonths(string json)
    {
        // Blank text, including SQL NULL read as null, yields no months.
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            // "[6,7,8]" gives 6, 7 and 8; JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
        }
        catch (JsonException)
        {
            // Malformed text such as "[6," reads as no months rather than failing the profile.
            return [];
        }
    }

    // ---- Culture (plan 128) ---------------------------------------------------

    internal static List<DrawChip> CultureChips(CultureZones zones, CultureOptions o,
        string country, DateOnly today, HolidayDays? held = null, Func<string, string>? placeName = null)
    {
        var chips = new List<DrawChip>();
        // No chips when culture is switched off or the country has no zone.
        if (!o.Enabled || zones.ZoneOf(country) is not { } zone)
            return chips;
        var us = System.Globalization.CultureInfo.InvariantCulture;
        DateOnly untilDay = today.AddDays(CultureDays);
        var spans = new List<(CultureSpan Span, bool IsHoliday)>();
        // Festivals are adjusted against the held holiday days and flagged true; periods below are
        // flagged false.
        if (o.FestivalsOn)
            spans.AddRange(zones.Festivals(country, today, untilDay).Select(
                s => (CultureZones.Acted(s, held, o.NagerWithinDays), true)));
        if (o.PeriodsOn)
            spans.AddRange(zones.Periods(country, today, untilDay).Select(s => (s, false)));
        // Spans that already ended are dropped, duplicates by name and start keep the first, which
        // is the festival because festivals are added first, and the earliest six are kept.
        foreach ((CultureSpan s, bool fixedAlready) in spans
                     .Where(x => x.Span.End >= today)
                     .GroupBy(x => (x.Span.Name, x.Span.Start))
                     .Select(g => g.First())
                     .OrderBy(x => x.Span.Start)
                     .Take(6))
        {
            // Each span becomes a Holiday chip whose detail joins its days text and its pull text.
            chips.Add(new DrawChip(
                "Holiday",
                s.Name,
                "",
                CultureZones.Days(s) + " · " + CultureZones.Pull(s, fixedAlready),
                false,
                null,
                null,
                null,
                null,
                null,
                HolidaysSection));
        }
        // Abroad groups with no country list apply everywhere; others only when they name this
        // country, ignoring case.
        if (o.AbroadOn)
            foreach (var a in zone.Abroad.Where(a =>
                         a.Countries is not { Count: > 0 } || a.Countries.Contains(country,
                             System.StringComparer.OrdinalIgnoreCase)))
                foreach (var p in a.Places)
                    chips.Add(new DrawChip("Resort",
                        placeName?.Invoke(p) is { Length: > 0 } nice ? $"{nice} ({p})" : p, p,
                        a.Months.Count == 0 ? "All year"
                            : string.Join(", ", a.Months.Select(m => us.DateTimeFormat.GetAbbreviatedMonthName(m))),
                        false, null, null, null, null, null, AbroadSection));
        return chips;
    }
}
