/*
 * Puts together what the game shows about an airport and decides when its ground layout is read
 * again from the map service. InfoAsync and AlertsAsync read the world database, then ask the
 * optional disruption, slot and crowd services. GroundAsync goes through LayoutOf, which returns a
 * stored layout while it is fresh. Otherwise it may read a new one, if reading is on, no failure
 * wait is running and the company is under its hourly limit. Reads are serialized by one
 * semaphore, failures start a per-airport wait, and ReadAheadOrderAsync skips airports that are
 * fresh or still waiting.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Weather;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>
/// The optional services left null switch off their features: no source means no map reads, and no
/// disruption, slot or crowd service means no alerts of that kind.
/// </summary>
public sealed class AirportService(
    IDbContextFactory<WorldDbContext> worldFactory,
    FuelService fuel,
    CharterBoardService board,
    CharterOptions charters,
    FacilityOptions facilities,
    RegionPullService pull,
    AirportLayoutOptions layouts,
    GamePaths paths,
    TimeProvider time,
    ILogger<AirportService> logger,
    IAirportLayoutSource? source = null,
    DisruptionService? disruptions = null,
    EventSlotService? slots = null,
    EventCrowdService? crowds = null,
    AirportDrawService? draws = null,
    CityProfileService? cities = null) : IAirportService
{
    /// <summary>
    /// Allows one map read at a time across all airports, so a read waiting here can find another
    /// caller's result already stored.
    /// </summary>
    private readonly SemaphoreSlim _reading = new(1, 1);
    /// <summary>
    /// ICAO to the UTC time before which no new read is tried; an entry is set on a failed read and
    /// removed after a successful one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _failedUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The parsed FBO places file, loaded once; an empty list is stored when the file is missing or
    /// unreadable, so it is not tried again.
    /// </summary>
    private IReadOnlyList<KnownFboPlace>? _known;

    // Reads per company per hour: a running total in memory. Nothing is saved, so
    // it comes back to nothing when the process is stopped. See the note where the limit is applied.
    private readonly Lock _looksGate = new();
    /// <summary>
    /// Company to the times of its map reads within the last hour, changed only under _looksGate.
    /// </summary>
    private readonly Dictionary<Guid, List<DateTime>> _looks = [];

    /// <summary>
    /// Cancelled by LayoutOf whenever a caller needs a read, so a read-ahead round using this
    /// source stops and frees the semaphore.
    /// </summary>
    private CancellationTokenSource? _ahead;
    // The airports with FBOs, read from the data file the first time they're asked for.
    private IReadOnlyList<string>? _fboAirports;

    /// <summary>
    /// Comes from the injected TimeProvider, so the clock can be set for every time check in the
    /// class.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    public async Task<AirportInfo?> InfoAsync(string icao, CancellationToken ct = default)
    {
        // Normalizing first lets a lower-case or padded ICAO such as " kbos" match "KBOS" in the
        // store.
        icao = icao.Trim().ToUpperInvariant();

        // An empty or over-long code returns null before any database work.
        if (icao.Length is > 8 or 0)
            return null;

        // The airport, its fuel setup, and the region nearest to it when it has none of its own.
        Airport? airport;
        // Named fuel1 to keep it apart from the injected fuel service.
        AirportFuelSetup fuel1;
        (Region, double)? nearest;
        // The context is closed once the airport is loaded; the airport is untracked, so its
        // runways and frequencies remain usable afterwards.
        await using (var world = await worldFactory.CreateDbContextAsync(ct))
        {
            // Split queries load runways and frequencies separately rather than as one joined
            // result of every runway times every frequency.
            airport = await world.Airports.AsNoTracking()
                .Include(a => a.Runways)
                .Include(a => a.Frequencies)
                .AsSplitQuery()
                .FirstOrDefaultAsync(a => a.Icao == icao, ct);

            if (airport is null)
                return null;

            // The fuel setup gives the tier, the FBOs and the named region used below.
            fuel1 = fuel.SetupOf(airport);

            // The nearest region is looked up only when the setup names none, so armsLength stays
            // null for airports with a region of their own.
            nearest = fuel1.Region is null
                ? await board.RegionNearAsync(icao, ct)
                : null;
        }

        // What the pull says about the place's services, when the pull is on.
        var services = pull.IsOn
            ? await pull.ServicesAsync(airport, ct)
            : [];

        // A runway counts as hard when its surface code is in the configured set;
        // OurAirports.SurfaceName only supplies the display name.
        var hard = charters.HardSurfaceCodes;

        // Longest runway first, ties by designation: 8000 ft "09/27", 8000 ft "04/22" and 5000 ft
        // "18/36" list as 04/22, 09/27, 18/36.
        var runways = airport.Runways
            .OrderByDescending(r => r.LengthFt)
            .ThenBy(r => r.Designation, StringComparer.Ordinal)
            .Select(r => new AirportRunway(
                r.Designation,
                r.LengthFt,
                r.WidthFt,
                r.HeadingTrue,
                OurAirports.SurfaceName(r.Surface),
                hard.Contains(r.Surface),
                r.Lighted,
                r.Latitude,
                r.Longitude))
            .ToList();

        // In RadioOrder's order, the unknown kinds after the known ones rather than with them.
        var radios = airport.Frequencies
            .OrderBy(f => Array.IndexOf(RadioOrder, f.Type) is var at && at >= 0 ? at : RadioOrder.Length)
            .ThenBy(f => f.Type, StringComparer.Ordinal)
            .ThenBy(f => f.Mhz)
            .Select(f => new AirportRadio(f.Type, f.Description, f.Mhz))
            .ToList();

        // Customs: a large airport has it, and so does one where an FBO or the pull says so.
        var border = !airport.IsLarge
            && !fuel1.Fbos.Any(f => f.Services.Contains("Customs"))
            && !services.Any(s => s.Customs);

        // Sunrise and sunset are worked out for the current moment at the airport's coordinates,
        // and isDay says which side of them that moment falls on.
        var (sunrise, sunset) = SunTimes.Of(Now, airport.Latitude, airport.Longitude, out var isDay);

        // Night hours are sent only with the pull on and a two-value setting whose ends differ:
        // [22, 6] is sent, while [0, 0] or a single value gives null.
        int[]? nightHours = pull.IsOn
            && facilities.Pull.NightHours is [var from, var to] && from != to
                ? [from, to]
                : null;

        // Copies every field the record needs into locals, so the constructor call below reads as
        // a plain list.
        var tier = fuel1.Tier;
        // A region named by the fuel setup wins; otherwise the nearest region is used, and named
        // records which of the two applies.
        var region = fuel1.Region ?? nearest?.Item1;
        var named = fuel1.Region is not null;
        var armsLength = nearest?.Item2;
        var icao1 = airport.Icao;
        var name = airport.Name;
        var municipality = airport.Municipality;
        var subdivision = airport.Region;
        var iata = airport.Iata;
        var latitude = airport.Latitude;
        var longitude = airport.Longitude;

        var elevation = airport.ElevationFt;
        var hasTower = airport.HasTower;
        var isLarge = airport.IsLarge;

        // What's going on at the airport now: a disruption, and the crowd line of an event.
        var disruption = await DisruptionAsync(icao, ct);
        // With no slot service there is no crowd line; the disruption helper handles its own
        // missing service.
        var crowd = slots is null ? null : await slots.CrowdLineAsync(icao, ct);

        // customs is passed as !border: a large airport, an FBO offering "Customs" or a pulled
        // service with customs makes it true.
        return new AirportInfo(icao1,
                               name,
                               municipality,
                               subdivision,
                               iata,
                               latitude,
                               longitude,
                               elevation,
                               hasTower,
                               isLarge,
                               tier,
                               region,
                               named,
                               armsLength,
                               !border,
                               runways,
                               radios,
                               services,
                               nightHours,
                               sunrise,
                               sunset,
                               isDay,
                               disruption,
                               crowd);
    }

    /// <summary>
    /// Collects (ICAO, kind, line) triples first, so the database is asked once for the coordinates
    /// of every ICAO involved.
    /// </summary>
    public async Task<IReadOnlyList<AirportAlert>> AlertsAsync(CancellationToken ct = default)
    {
        // What's wrong at each airport, and which airports an event crowds right now
        var alerts = new List<(string Icao, string Kind, string Line)>();

        // Each open disruption gives one alert, with kind "closed" for a closure and "minimums"
        // for anything else.
        if (disruptions is not null && disruptions.Enabled)
            foreach (var d in (await disruptions.OpenAsync(ct)).Values)
                alerts.Add((d.AirportIcao, d.Kind is DisruptionKind.Closed ? "closed" : "minimums", d.Headline));

        // An event gives a crowd alert only when AtAsync reports that same event crowding its
        // airport now, so events in the future or overshadowed ones are left out.
        if (crowds is not null)
            foreach (var e in await crowds.EventsAsync(ct))
                if (e.AirportIcao is { } id && await crowds.AtAsync(id, Now, ct) is { } crowd && crowd.Event.Id == e.Id)
                    alerts.Add((id,
                                "crowd",
                                $"{crowd.Name} crowds {id}: stop fees ×{crowd.Rules.FeeMultiplier:0.#}, ramps filling"));

        // With no alerts the database is not opened at all.
        if (alerts.Count == 0)
            return [];

        // Distinct ICAOs keep the IN list short when one airport has both a disruption and a
        // crowd.
        var icaos = alerts.Select(a => a.Icao).Distinct().ToList();

        await using var world = await worldFactory.CreateDbContextAsync(ct);

        // Only the ICAO and coordinates are projected, because an alert needs nothing else from
        // the airport.
        var at = await world.Airports.AsNoTracking()
            .Where(a => icaos.Contains(a.Icao))
            .Select(a => new
            {
                a.Icao,
                a.Latitude,
                a.Longitude
            })
            .ToDictionaryAsync(a => a.Icao, a => (a.Icao, a.Latitude, a.Longitude), ct);

        // Alerts for ICAOs not found in the airport table are dropped, since they would have no
        // position to show.
        return
        [
            ..
            from a in alerts
            where at.ContainsKey(a.Icao)

            select new AirportAlert(a.Icao, at[a.Icao].Latitude, at[a.Icao].Longitude, a.Kind, a.Line)
        ];
    }

    /// <summary>
    /// Gives null when disruptions are missing or disabled, or when this ICAO has no open
    /// disruption.
    /// </summary>
    private async Task<AirportDisruptionNote?> DisruptionAsync(string icao, CancellationToken ct)
    {
        if (disruptions is not { Enabled: true })
            return null;

        // The open disruptions are a map keyed by ICAO, and GetValueOrDefault gives null for an
        // airport without one.
        if ((await disruptions.OpenAsync(ct)).GetValueOrDefault(icao) is not { } d)
            return null;

        return new AirportDisruptionNote(d.Headline, d.Kind is DisruptionKind.Closed, d.ExpectedEndUtc, d.Metar);
    }

    /// <summary>
    /// Always returns an AirportGround, never null: an unknown or malformed ICAO gives a null
    /// layout and no FBO places.
    /// </summary>
    public async Task<AirportGround> GroundAsync(string icao, CancellationToken ct = default)
    {
        // Normalized the same way as in InfoAsync, so both methods accept the same inputs.
        icao = icao.Trim().ToUpperInvariant();

        if (icao.Length == 0 || icao.Length > 8)
            return new AirportGround(null, []);

        // Only runways are included, which is what the layout box and the FBO places need here.
        Airport? airport;
        await using (var world = await worldFactory.CreateDbContextAsync(ct))
        {
            airport = await world
                                .Airports.AsNoTracking()
                                .Include(a => a.Runways)
                                .FirstOrDefaultAsync(a => a.Icao == icao, ct);
        }

        if (airport is null)
            return new AirportGround(null, []);

        // The places the chart says somebody works here: what the FBOs list calls them.
        List<(string Id, string Operator)> fbos;
        // The FBO operator names are turned into the query's name filter, so the map read also
        // returns buildings labelled with those names.
        fbos = FbosOf(airport);

        var layout = await LayoutOf(airport, FboPlaces.NameFilter(fbos.Select(f => f.Operator)), ct);
        // The known places from the data file are merged with what the map returned, to place each
        // FBO on the layout.
        var known = Known();

        return new AirportGround(layout, FboPlaces.Of(fbos, layout, known));
    }

    /// What the chart says somebody works at this airport, by identifier and by display name.
    private List<(string Id, string Operator)> FbosOf(Airport airport) =>
        fuel
            .SetupOf(airport)
            .Fbos.Select(f => (f.Id, f.DisplayNameOverride ?? f.Name))
            .ToList();

    /// <summary>
    /// The first call parses the file and caches the result, including an empty list; later calls
    /// return the cache without touching the disk.
    /// </summary>
    private IReadOnlyList<KnownFboPlace> Known()
    {
        if (_known is { } known)
            return known;

        var file = paths.DataFile("fbo-places.csv");

        try
        {
            // A missing file gives a null reader and so an empty list, without any warning being
            // logged.
            using var reader = File.Exists(file) ? new StreamReader(file) : null;
            return _known = reader is null ? [] : FboPlaces.Parse(reader);
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            logger.LogWarning(ex, "FBO places: {File} couldn't be read; OpenStreetMap's alone are shown", file);
            return _known = [];
        }
    }

    /// What reads the map is either there or it was switched off, and a switch that's off creates no reader.
    private bool CanRead => source is not null && layouts.Enabled && layouts.OverpassUrl.Length > 0;

    /// <summary>
    /// Returns the best layout available, possibly stale or null; each refusal to read falls back
    /// to whatever is stored.
    /// </summary>
    private async Task<AirportLayout?> LayoutOf(Airport airport, string fboNames, CancellationToken ct)
    {
        var icao = airport.Icao;

        // The store is checked before any limits, so a fresh layout is served even when reading is
        // off or the company is over its limit.
        var kept = await KeptAsync(icao, ct);

        if (kept is not null && Fresh(kept.ReadUtc))
            return kept;

        // Not read when the map is switched off, nor again before the wait after a failure is over.
        if (!CanRead)
            return kept;

        // While an airport's failure wait runs, callers get the stored layout at once instead of
        // another slow request that would likely fail.
        if (_failedUntil.TryGetValue(icao, out var retryAt) && Now < retryAt)
            return kept;

        // This company has looked up as much as a company is allowed in the last hour.
        if (!MayLook())
        {
            // Logged at information level, because the limit refusing a read is expected behaviour
            // rather than a fault.
            logger.LogInformation("Airport layout: {Icao} not read for company {Company}, past its {Looks} looks an hour", icao, CompanyScope.Current, layouts.LooksPerCompanyPerHour);

            return kept;
        }

        // Somebody asked now: the reading ahead gives way.
        try
        {
            // Cancelling before the semaphore wait lets a read-ahead round holding it stop, so
            // this caller does not queue behind it.
            _ahead?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The round reading ahead had already finished: nothing is in flight to ask to stop.
        }

        // Takes the caller's token, so a caller that goes away while queued stops waiting without
        // starting a read.
        await _reading.WaitAsync(ct);

        try
        {
            // Someone else's read of the same airport may have finished while this one waited.
            if (await KeptAsync(icao, ct) is { } shared && Fresh(shared.ReadUtc))
                return shared;

            // Not shared with the caller's own ct: this read is kept if it finishes.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(5, layouts.TimeoutSeconds)));
            // At least 5 seconds: a configured 0 or 3 still gives 5.
            var layout = await ReadAndKeepAsync(airport, fboNames, timeout.Token);
            logger.LogInformation("Airport layout: {Icao} read from OpenStreetMap, {Features} features", icao, layout.Features.Count);
            return layout;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or IOException && !ct.IsCancellationRequested)
        {
            // Waiting before the next read instead of asking again for every question that comes up
            _failedUntil[icao] = Now.AddMinutes(Math.Max(1, layouts.RetryMinutes));

            logger.LogWarning(ex, "Airport layout: {Icao} couldn't be read from OpenStreetMap; {Kept}", icao, kept is null ? "none kept" : "the one kept is shown");

            return kept;
        }
        finally
        {
            // Released in finally, so a thrown or timed-out read cannot leave every later read
            // blocked.
            _reading.Release();
        }
    }

    /// <summary>
    /// A sliding one-hour window per company; with no company in scope, or with a limit of 0 or
    /// less, reading is unlimited.
    /// </summary>
    private bool MayLook()
    {
        if (CompanyScope.Current is not { } company || layouts.LooksPerCompanyPerHour <= 0)
            return true;

        var now = Now;

        lock (_looksGate)
        {
            // A company's list is created on its first look and never removed, only emptied as its
            // times expire.
            if (!_looks.TryGetValue(company, out var looks))
                _looks[company] = looks = [];

            // With a limit of 3 and looks at 10:05, 10:20 and 10:50, a look at 11:06 drops 10:05
            // (61 minutes old) and is allowed as the third.
            looks.RemoveAll(t => now - t >= TimeSpan.FromHours(1));

            if (looks.Count >= layouts.LooksPerCompanyPerHour)
                return false;

            // The time is recorded when permission is given, so it counts even if the read then
            // fails or a shared result is used.
            looks.Add(now);
            return true;
        }
    }

    /// <summary>
    /// A disabled or missing draw service yields an empty list rather than null, so callers never
    /// need a null check.
    /// </summary>
    public Task<IReadOnlyList<AirportDraw>> DrawsAsync(string icao, CancellationToken ct = default) =>
        draws is { Enabled: true } ? draws.DrawsAsync(icao, ct) : Task.FromResult<IReadOnlyList<AirportDraw>>([]);

    /// <summary>
    /// Unlike draws, a disabled or missing city service yields null.
    /// </summary>
    public Task<CityProfile?> CityAsync(string regionId, CancellationToken ct = default) =>
        cities is { Enabled: true } ? cities.CityAsync(regionId, ct) : Task.FromResult<CityProfile?>(null);

    /// Reads the map and puts it in the store, in one go.
    private async Task<AirportLayout> ReadAndKeepAsync(Airport airport, string fboNames, CancellationToken readCt)
    {
        // Called only after CanRead passed, which is why source can be dereferenced below.
        var icao = airport.Icao;

        // The query box is the airport's area grown by the margin and capped at the maximum span,
        // both taken from the layout options.
        var place = AirportLayout.Box(airport, layouts.MarginM, layouts.MaxSpanM);
        // Taken once, so the parsed layout and the stored row carry the same read time.
        var now = Now;

        var text = await source!.ReadAsync(AirportLayout.Query(place, fboNames), readCt);
        var layout = AirportLayout.Parse(icao, text, now);

        // The store work ignores cancellation: once the map answer has arrived, the layout is
        // always saved even if the timeout then fires.
        await using var world = await worldFactory.CreateDbContextAsync(CancellationToken.None);

        // Updates the airport's existing row, or adds one, so each ICAO has at most one stored
        // layout.
        var kept = await world.AirportLayouts.FirstOrDefaultAsync(l => l.Icao == icao, CancellationToken.None) ?? world.AirportLayouts.Add(new StoredAirportLayout
        {
            Icao = icao
        }).Entity;

        (kept.ReadUtc, kept.Json) = (now, layout.ToJson());

        // Saved before the failure wait is cleared, so if saving throws the wait is left in place.
        await world.SaveChangesAsync(CancellationToken.None);

        // A successful read ends any failure wait, letting this airport back into the read-ahead
        // order.
        _failedUntil.TryRemove(icao, out _);
        return layout;
    }

    /// What reading ahead reads, in the order it reads it in: the airports with FBOs first, the
    /// charter world's destinations behind them, then the board's airports, the large ones first; without those
    /// already kept or waiting after a failure.
    public async Task<IReadOnlyList<string>> ReadAheadOrderAsync(CancellationToken ct = default)
    {
        // With reading off there is nothing to read ahead, so the whole order is empty.
        if (!CanRead)
            return [];

        var (byIcao, destinations) = await board.AirportsAsync(ct);

        // Comes from the cached fbos.csv list, so it is parsed only on the first call.
        var fboAirports = FboAirports();

        // Layouts read after this cutoff count as fresh; KeepDays is clamped to at least 1,
        // matching Fresh.
        var since = Now - TimeSpan.FromDays(Math.Max(1, layouts.KeepDays));

        Dictionary<string, (bool IsLarge, bool HasTower)> known;
        HashSet<string> fresh;
        await using (var world = await worldFactory.CreateDbContextAsync(ct))
        {
            // Every airport's ICAO, size and tower flag are loaded into memory, to filter
            // candidates and to sort the board's airports.
            known = (await world.Airports.AsNoTracking()
                        .Select(a => new
                        {
                            a.Icao,
                            a.IsLarge,
                            a.HasTower
                        })
                        .ToListAsync(ct))
                .ToDictionary(a => a.Icao, a => (a.IsLarge, a.HasTower), StringComparer.OrdinalIgnoreCase);

            // Only the ICAOs of fresh layouts are fetched, never their JSON, since only membership
            // is tested.
            fresh = (await world.AirportLayouts.AsNoTracking().Where(l => l.ReadUtc > since).Select(l => l.Icao).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Board airports are sorted large first, then towered, then by ICAO, with unknown ICAOs
        // removed before sorting.
        var ordered = byIcao.Keys
                            .Where(known.ContainsKey)
                            .OrderByDescending(i => known[i].IsLarge)
                            .ThenByDescending(i => known[i].HasTower)
                            .ThenBy(i => i, StringComparer.Ordinal);

        // One timestamp is used for every failure-wait check in this pass.
        var now = Now;

        // Distinct keeps the first occurrence, so an airport keeps its earliest rank: FBO list
        // ["kabc"] and destinations ["KXYZ", "KABC"] give KABC, KXYZ.
        return fboAirports
               .Concat(destinations.Select(c => c.Icao))
               .Concat(ordered)
               .Select(i => i.Trim().ToUpperInvariant())
               .Where(i => known.ContainsKey(i) && !fresh.Contains(i) && !(_failedUntil.TryGetValue(i, out var retryAt) && now < retryAt))
               .Distinct(StringComparer.Ordinal)
               .ToList();
    }

    /// <summary>
    /// Each airport appears once even when fbos.csv lists several FBOs there; the order of first
    /// appearance in the file is kept.
    /// </summary>
    private IReadOnlyList<string> FboAirports()
    {
        if (_fboAirports is { } airports)
            return airports;

        var file = paths.DataFile("fbos.csv");

        try
        {
            using var reader = File.Exists(file) ? new StreamReader(file) : null;
            return _fboAirports = reader is null
                                      ? []
                                      : FboCsv.Parse(reader).Select(f => f.AirportIcao).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            // After this warning the empty list is cached, so FBO airports lose their priority
            // until the process restarts.
            logger.LogWarning(ex, "Airport layouts: {File} couldn't be read; the airports with FBOs go with the rest", file);
            return _fboAirports = [];
        }
    }

    /// <summary>
    /// KeepDays of 0 or less still keeps layouts for one day: a layout read 20 hours ago is fresh
    /// and one read 25 hours ago is not.
    /// </summary>
    private bool Fresh(DateTime readUtc) =>
        Now - readUtc < TimeSpan.FromDays(Math.Max(1, layouts.KeepDays));

    /// The layout kept in the store for an airport, or null when none is.
    private async Task<AirportLayout?> KeptAsync(string icao, CancellationToken ct)
    {
        // AsNoTracking: the stored layout is only read here.
        await using var world = await worldFactory.CreateDbContextAsync(ct);

        // Looked up by exact ICAO; every caller passes the upper-cased code from the airport row.
        var stored = await world.AirportLayouts.AsNoTracking().FirstOrDefaultAsync(l => l.Icao == icao, ct);

        // The stored JSON is parsed each time it is asked for, with its read time passed along for
        // Fresh to check.
        return stored is null
                   ? null
                   : AirportLayout.FromJson(icao, stored.ReadUtc, stored.Json);
    }

    /// The order an airport's radios are listed in.
    private static readonly string[] RadioOrder =
    [
        "ATIS", "AWOS", "ASOS", "AFIS", "DEL", "CLD", "GND", "TWR", "CTAF", "UNIC", "RDO", "A/D", "APP", "DEP",
        "CNTR", "FSS"
    ];

    /// <summary>
    /// Each member has an explicit number, so its value stays the same if members are reordered or
    /// added.
    /// </summary>
    public enum ReadAhead
    {
        Read = 0,
        NotNeeded = 1,
        GaveWay = 2,
        Failed = 3
    }
}
