/*
 * Loads client data from region and team CSVs, an archetypes JSON document and an institutions
 * file, and reads a per-country holiday calendar from a CSV. Busy-month news takes each region's
 * demand index and keeps the ones that moved far enough and whose month key isn't already in
 * _busyNews. It then posts the largest moves first, up to a per-run cap. BusyAsync and
 * RhythmLineAsync combine the regions with the holiday calendar to build week lines and in-season
 * lines. StatesWorldAsync fetches a window of events once per date and caches it.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Events;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// Reads the charter data files — client data and holiday calendars — and builds from them the
/// busy-month news, the regions' rhythm lines and the events the client states read.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    // The character of a place nobody described: no character at all.
    private static readonly IReadOnlySet<string> NoCharacter = new HashSet<string>();

    /// <summary>
    /// Each call reads and parses all four sources again; nothing here keeps the result.
    /// </summary>
    private CharterBoardService.ClientData ReadClientData()
    {
        IReadOnlyList<Region> regions;
        using (var reader = new StreamReader(_files.RegionsCsv)) { regions = AirportTierRules.ParseRegions(reader); }
        IReadOnlyList<Team> teams;
        using (var reader = new StreamReader(_files.TeamsCsv))
        {
            teams = Team.Parse(reader);
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_files.ArchetypesJson));
        // Property names match without regard to case, and enums are read from their names rather
        // than from numbers.
        JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        // GetProperty throws when the document has no "archetypes" property, and the
        // null-forgiving operator lets a JSON null pass through as a null list.
        List<ClientArchetype> archetypes = document.RootElement.GetProperty("archetypes")
            .Deserialize<List<ClientArchetype>>(options)!;
        IReadOnlyList<Institution> institutions = LoadInstitutions(_files.InstitutionsCsv);
        _logger.LogInformation(
            "Client data: {Archetypes} archetypes, {Teams} teams, {Regions} regions, {Institutions} institutions",
            archetypes.Count, teams.Count, regions.Count, institutions.Count);
        return new CharterBoardService.ClientData(archetypes, teams, regions, institutions);
    }

    /// <summary>
    /// Airports missing from geo.Usable are dropped, so a region can yield an empty list; every
    /// origin carries the region's country, or null if the country is blank.
    /// </summary>
    private static List<OriginAirport> RegionOrigins(Region region, CharterBoardService.WorldGeo geo)
    {
        return [.. from icao in region.Airports
               where geo.Usable.ContainsKey(icao)
               select Origin(geo.Usable[icao]) with { Country = Country(region) }];
    }

    /// <summary>The country a region names, or null where it's left blank.</summary>
    private static string? Country(Region region)
        => region.Country.Length > 0 ? region.Country : null;

    /// <summary>The mean longitude of the region's usable airports, or 0 where it has none.</summary>
    private static double RegionLongitude(Region region, CharterBoardService.WorldGeo geo)
    {
        List<DestinationAirport> airports = [.. region.Airports.Where(geo.Usable.ContainsKey).Select(i => geo.Usable[i])];
        return airports.Count > 0 ? airports.Average(a => a.Longitude) : 0;
    }

    /// <summary>
    /// A null or empty country, or one with no calendar row, gives null; the lookup key is
    /// upper-cased to match the calendar's keys.
    /// </summary>
    public async Task<IReadOnlySet<DateOnly>?> HolidaysAsync(string country, CancellationToken ct = default)
        => !string.IsNullOrEmpty(country) && (await HolidayCalendarAsync(ct)).TryGetValue(country.ToUpperInvariant(), out var days) ? days : null;

    /// <summary>
    /// Each country's holiday days, from the world's public holidays and school breaks.
    /// </summary>
    private Task<IReadOnlyDictionary<string, IReadOnlySet<DateOnly>>> HolidayCalendarAsync(CancellationToken ct)
        => LoadHolidayDaysAsync(ct);

    /// <summary>
    /// Only queues the line with its company and time in _runLines; nothing is written here.
    /// </summary>
    private void TellAfterSave(Guid companyId, string line, DateTime now) => _runLines.Add((companyId, line, now));

    // Logged facts, told after the save. At most `MaxPerRun` — the ones that moved most — and one per
    // region a month: the key names the month, and UntilUtc holds the line through the month.
    private async Task PostBusyAsync(SaveDbContext save,
        IEnumerable<(Region Region, double Index, double Latitude, string IndexLabel)> regions,
        CharterBoardService.WorldGeo geo, DateTime now, CancellationToken ct)
    {
        RhythmOptions rhythm = _options.Rhythm;
        RhythmNewsOptions? options = rhythm.News;
        // Posting needs a news writer, rhythm not switched off, and news options that are enabled
        // with a cap above zero; otherwise nothing is posted.
        if (_newswire is null || rhythm.Enabled == false || options is not { Enabled: true, MaxPerRun: > 0 })
        {
            return;
        }
        // For example, an index of 1.25 is a 25% move and passes with AbovePercent 20, while 0.9
        // passes only at 10 or below. The key holds the local year-month and "up" or "down", so a
        // region can post once per direction each month. Ties in size are ordered by region Id so
        // that repeated runs pick the same regions.
        List<(Region Region, double Index, double Longitude, string IndexLabel, DateTime Local, string Key)> timely = [.. regions
            .Where(r => Math.Abs(r.Index - 1) * 100 >= options.AbovePercent)
            .Select(r => (r.Region, r.Index, Longitude: RegionLongitude(r.Region, geo), r.IndexLabel))
            .Select(r => (r.Region, r.Index, r.Longitude, r.IndexLabel, Local: WorldRhythm.Local(now, r.Longitude)))
            .Select(r => (r.Region, r.Index, r.Longitude, r.IndexLabel, r.Local,
                Key: $"rhythm:{r.Region.Id}:{r.Local:yyyy-MM}:{(r.Index > 1 ? "up" : "down")}"))
            .Where(r => !_busyNews.ContainsKey(r.Key))
            .OrderByDescending(r => Math.Abs(r.Index - 1))
            .ThenBy(r => r.Region.Id, StringComparer.Ordinal)];
        int lines = 0;
        foreach (var (region, index, longitude, indexLabel, local, key) in timely)
        {
            // The cap counts only posts that PostAsync accepted, so refused or headline-less
            // regions don't use up a slot.
            if (lines >= options.MaxPerRun)
            {
                break;
            }
            List<DestinationAirport> airports = [.. region.Airports.Where(geo.Usable.ContainsKey).Select(i => geo.Usable[i])];
            // Places in season in every month, or in none, are left out because they mark no busy
            // month; places without a character fall back to NoCharacter.
            List<SeasonalPlace> seasonal = [.. geo.Curated
                .Where(d => region.Airports.Contains(d.Icao) && d.SeasonMonths.Count is > 0 and < 12)
                .Select(d => new SeasonalPlace(d.SeasonMonths, geo.Characters.GetValueOrDefault(d.Icao) ?? NoCharacter, d.Weight))];
            RegionBusy busy = BusyMonth.Of(region.Id, SeasonOf(region, geo),
                now, longitude, airports.Count > 0 ? airports.Average(a => a.Latitude) : 0, indexLabel, seasonal, rhythm);
            string? headline = BusyMonth.Headline(busy, region.Name);
            if (headline is null)
            {
                continue;
            }
            // Midnight UTC on the first of the next local month, moved back by the variable
            // longitude over 15 hours; a value of 30 moves it back 2 hours.
            DateTime until = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1)
                - TimeSpan.FromHours(longitude / 15.0);
            if (await _newswire.PostAsync(save, NewsPost.Region(region.Id, "rhythm.busy", headline, key) with
            {
                Detail = string.Join("; ", busy.Reasons),
                Tone = index > 1 ? "Good" : "Info",
                UntilUtc = until,
                Weight = options.Weight
            }, ct))
            {
                lines++;
            }
            // The key is recorded whether or not the post was accepted, though a null headline
            // skips this step.
            _busyPending.Add(key);
        }
    }

    public async Task<IReadOnlyList<RegionBusy>> BusyAsync(CancellationToken ct = default)
    {
        // With both seasons and the index off, there is nothing to report, so the rhythms aren't
        // read.
        if (_options.Rhythm is { SeasonsOn: false, IndexOn: false })
        {
            return [];
        }
        IReadOnlyList<RegionRhythm> bands = await RhythmsAsync(ct);
        List<RegionBusy> busy = [.. bands.Select(r => r.Busy)];
        // The week line, with the country's holidays — only where the culture zones and the client data are there.
        CultureZones zones = Culture();
        // Without culture zones or client data, the busy entries come back without week lines.
        if (zones is null || LoadClientData() is not { } data)
        {
            return busy;
        }
        DateOnly today = DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime);
        // Region ids must be unique here, or ToDictionary throws.
        Dictionary<string, string> countries = data.Regions.ToDictionary(r => r.Id, Country);
        IReadOnlyDictionary<string, IReadOnlySet<DateOnly>> holidays = await HolidayCalendarAsync(ct);
        return
        [
            .. busy.Select(b =>
            {
                string? country = countries.GetValueOrDefault(b.RegionId);
                // The holiday set is passed only when it is a HolidayDays; any other set, or a
                // missing country, passes null.
                string? week = !string.IsNullOrEmpty(country)
                    ? zones.WeekLine(country, today, _options.Rhythm.Culture,
                        holidays.GetValueOrDefault(country.ToUpperInvariant()) as HolidayDays, days: 7)
                    : null;
                // Entries with no week line keep the record unchanged.
                return week is null ? b : b with { Week = week };
            }),
        ];
    }

    /// <summary>
    /// Null when the client data can't be loaded.
    /// </summary>
    internal IReadOnlyList<Institution>? Institutions() => LoadClientData()?.Institutions;

    /// <summary>What the states need this read. Null where the states are off or there's no event store.</summary>
    internal async Task<StatesWorld?> StatesWorldAsync(DateTime now, CancellationToken ct)
    {
        ClientStatesOptions options = _options.Clients.Styles.States;
        if (options.Enabled == false || _events is null)
        {
            return null;
        }
        // DateOnly.FromDateTime takes the date part of now as given, without converting it to
        // another time zone.
        DateOnly today = DateOnly.FromDateTime(now);
        // A day's states, not an hour's: the result is kept until the day changes.
        StatesWorld? cached = _statesWorld;
        // The cache is replaced only when the date changes, so every read on the same date returns
        // the same lists.
        if (cached is not null && cached.Day == today)
        {
            return cached;
        }
        // Off-season rules that can't be read: logged with each day's read.
        IReadOnlyList<string>? unread = ClientStates.UnreadOffSeasons(options);
        // This check runs only when the cache misses, so the error is logged at most once per date
        // unless the date changes back and forth.
        if (unread is { Count: > 0 })
        {
            _logger.LogError("Client states: off-season rules that don't read, their leagues left without: {Rules}",
                string.Join("; ", unread));
        }
        // The fetch covers the widest of all windows. For example, HostingDays 3, SummitDays 5 and
        // CircuitBackDays 2 give 5 days back, widened further if OffSeasonBackDays is larger.
        int eventsBack = Math.Max(options.HostingDays, Math.Max(options.SummitDays, options.CircuitBackDays));
        int eventsAhead = Math.Max(options.CircuitWindowDays, Math.Max(options.HostingLeadDays, options.SummitLeadDays));
        List<RealEvent> events = await _events.ListAsync(
            today.AddDays(-Math.Max(eventsBack, options.OffSeasonBackDays)), today.AddDays(Math.Max(eventsAhead, options.OffSeasonAheadDays)), ct);
        // All circuit league lists are merged into one set, and league names match without regard
        // to case.
        HashSet<string> circuits = options.Circuits.Values.SelectMany(l => l).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> summits = options.SummitLeagues.ToHashSet(StringComparer.OrdinalIgnoreCase);
        DateTime from = now.Date.AddDays(-eventsBack);
        // The extra day makes `to` exclusive of the day after the window, so events anywhere on
        // its last day still count.
        DateTime to = now.Date.AddDays(1 + eventsAhead);
        // Upcoming and in-progress alike: an event counts while it isn't over.
        List<RealEvent> hosting = [.. events.Where(e => e.AirportIcao is not null && (e.StartUtc >= from || e.LastDay >= today)
            && e.StartUtc < to
            && (e.Importance >= options.HostingMinImportance
                || e.League is { } l && (summits.Contains(l) || circuits.Contains(l) && e.Importance >= options.CircuitMinImportance)))];
        // Games with a team on either side.
        List<RealEvent> teamed = [.. events.Where(e => e.HomeTeam is not null || e.AwayTeam is not null)];
        // Team games are not cut to the hosting window; they cover the whole fetched range.
        return _statesWorld = new StatesWorld(today, hosting, teamed);
    }

    /// <summary>
    /// Reads the options on each access, so changes to them show up at once.
    /// </summary>
    internal ClientStatesOptions ClientStatesOptions => _options.Clients.Styles.States;

    internal CultureOptions CultureOptions => _options.Rhythm.Culture;

    /// <summary>The name of the region holding the airport, or null.</summary>
    internal string? PlaceName(string icao)
        => LoadClientData()?.Regions.FirstOrDefault(r => r.Airports.Contains(icao))?.Name;

    /// <summary>
    /// A region's line for now and for what's in season, or null where the week line is off, the region
    /// is unknown or it has no usable airport.
    /// </summary>
    public async Task<string?> RhythmLineAsync(string regionId, CancellationToken ct = default)
    {
        // Region ids compare with ordinal equality, so a different case finds no region.
        if (_options.Rhythm.WeekOn == false || LoadClientData() is not { } data
            || data.Regions.FirstOrDefault(r => r.Id == regionId) is not { } region)
        {
            return null;
        }
        CharterBoardService.WorldGeo geo = await GeoAsync(ct);
        List<DestinationAirport> airports =
            [.. region.Airports.Where(geo.Usable.ContainsKey).Select(i => geo.Usable[i])];
        if (airports.Count == 0)
        {
            return null;
        }
        string? country = Country(region);
        IReadOnlyDictionary<string, IReadOnlySet<DateOnly>> calendar = await HolidayCalendarAsync(ct);
        DateTime now = _time.GetUtcNow().UtcDateTime;
        // The holiday set is looked up by the upper-cased country, and a blank country or a
        // missing row passes null.
        string? now_ = RhythmLines.Now(region.Name, now, airports.Average(a => a.Longitude), country, _options.Rhythm,
            country is { Length: > 0 } c && calendar.TryGetValue(c.ToUpperInvariant(), out var days) ? days : null);
        // Curated places are named by their city, falling back to the ICAO code, and checked
        // against the current UTC month.
        string? seasons = RhythmLines.InSeason(WorldRhythm.InSeason(
            geo.Curated.Where(d => region.Airports.Contains(d.Icao))
                .Select(d => (CityOf(geo, d.Icao) ?? d.Icao, d.Weight, d.SeasonMonths)),
            now.Month, _options.Rhythm));
        // Either line can be missing: both are joined with a space, one stands alone, and with
        // neither the result is null.
        return now_ is null ? seasons : seasons is null ? now_ : $"{now_} {seasons}";
    }
}
