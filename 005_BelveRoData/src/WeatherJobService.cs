/*
 * Finds airport closures, threatening storms and finished events, and turns them into charter
 * trips, headlines and first calls from loyal clients. RefreshAsync holds the game lock and a
 * one-at-a-time gate, then runs CheckAsync. CheckAsync builds a per-cause cooldown map and fans
 * out in order: to RippleAsync (or the hub METAR loop), DepartureWavesAsync, the storm loop and
 * CallsAsync, which all append to one shared posted list. After that, newswire posts are written,
 * owners are assigned to ferries, and everything is saved in a single SaveChangesAsync. Session
 * state (last check, posted causes, wary storms, failure count) is updated only after that save
 * succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Clients;
using BelveRo.Core.Market;
using BelveRo.Core.News;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Weather-driven jobs: closed hubs strand passengers who charter out, approaching storms send
/// owners ferrying aircraft clear, reopened airports bring them home, and a finished event's
/// crowd charters home. Loyal clients stranded by a closure call a company first.
/// </summary>
public sealed partial class WeatherJobService(IDbContextFactory<SaveDbContext> saveFactory, CharterBoardService board, IMetarSource metars, IStormSource storms, CharterOptions options, EconomyOptions economy, CharterDataFiles files, TimeProvider time, ILogger<WeatherJobService> logger, GameLock? game = null, MarketEventLog? marketEvents = null, WeatherOptions? weather = null, Newswire? newswire = null,
    DisruptionService? disruptions = null, EventCrowdService? crowds = null, BelveRo.Core.Clients.ClientLifeOptions? clientLife = null, CompanyNewsLog? companyNews = null, MarketTotals? marketTotals = null)
{
    /// <summary>
    /// With no lock injected, the service makes its own, which nothing else shares.
    /// </summary>
    private readonly GameLock _game = game ?? new GameLock();
    /// <summary>
    /// One permit, so at most one check runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Random _random = new();
    /// <summary>
    /// Loaded on first use and cached for the life of the service; a missing hubs file caches an
    /// empty list.
    /// </summary>
    private IReadOnlyList<AirlineHub>? _hubs;
    private ClientNamePools? _names;
    /// <summary>
    /// Set to the start time of the last check that saved, and only then, so a check that throws
    /// stays due.
    /// </summary>
    private DateTime _lastCheck;
    /// <summary>
    /// Causes posted this session, with their post time; each check drops the ones past the
    /// cooldown and merges the rest into the times read from the database.
    /// </summary>
    private readonly Dictionary<string, DateTime> _posted = [];
    private IDbContextFactory<SaveDbContext> saveFactory = saveFactory;
    private CharterBoardService board = board;
    private IMetarSource metars = metars;
    private IStormSource storms = storms;
    private CharterOptions options = options;
    private EconomyOptions economy = economy;
    private CharterDataFiles files = files;
    private TimeProvider time = time;
    private ILogger<WeatherJobService> logger = logger;
    private MarketEventLog? marketEvents = marketEvents;
    private WeatherOptions? weather = weather;
    private Newswire? newswire = newswire;
    private DisruptionService? disruptions = disruptions;
    private EventCrowdService? crowds = crowds;
    private ClientLifeOptions? clientLife = clientLife;
    private CompanyNewsLog? companyNews = companyNews;
    private MarketTotals? marketTotals = marketTotals;

    // A run that keeps failing waits for the next hourly slot past the failure, or every
    // request pays for the same timeout.
    private int _failedRuns;
    /// <summary>
    /// Time of the latest failure; together with _failedRuns it gates retries in RefreshAsync.
    /// </summary>
    private DateTime _failedAt;

    // Storms already warned about, by day; pending entries are committed once a check saves.
    private readonly Dictionary<string, DateTime> _waryDay = [];
    /// <summary>
    /// Filled during a check and copied into _waryDay only after the save, so a check that throws
    /// leaves _waryDay untouched.
    /// </summary>
    private readonly Dictionary<string, DateTime> _waryPending = [];

    /// <summary>
    /// Read anew on every use, so times within one check can differ slightly; CheckAsync captures
    /// startedAt once for _lastCheck.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;
    private WeatherJobOptions O => options.WeatherJobs;

    /// <summary>Warm the storm list and the hub METARs in parallel ahead of a due check.</summary>
    public async Task PrefetchAsync(TimeSpan lookAhead = default, CancellationToken ct = default)
    {
        // Uses the same hourly test as RefreshAsync but shifted by lookAhead, so fetching happens
        // only when a check will be due by then; the results are not kept by this method.
        if (!RefreshSchedule.HourlyDue(_lastCheck, Now + lookAhead, weather?.RefreshMinutePastHour ?? 0)) return;
        var hubs = _hubs ??= LoadHubs();
        await Task.WhenAll(storms.StormsAsync(ct), metars.MetarsAsync(hubs.Select(h => h.Icao), ct));
    }

    /// <summary>Run when due: once an hour, a set number of minutes past it, or whenever forced.</summary>
    public async Task<IReadOnlyList<string>> RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        // Taken before the schedule test and held for the whole run, including the wait on _gate.
        using var gameLock = await _game.EnterAsync(ct);
        var refreshMinute = weather?.RefreshMinutePastHour ?? 0;
        // When not due, the result is an empty list rather than null, so callers can always
        // enumerate it.
        if (!force && !RefreshSchedule.HourlyDue(_lastCheck, Now, refreshMinute)) return [];

        // Two failed runs in a row hold off until the next slot past the failure, or every
        // request re-pays the timeout. A force still gets through.
        if (!force && _failedRuns >= 2 && !RefreshSchedule.HourlyDue(_failedAt, Now, refreshMinute)) return [];

        // Serialise checks with each other.
        await _gate.WaitAsync(ct);
        try
        {
            // A success clears the failure count, so one good run lifts the hold-off.
            var news = await CheckAsync(ct);
            _failedRuns = 0;
            return news;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Cancellation is excluded by the filter, so a cancelled run never counts as a
            // failure; the exception is rethrown either way.
            _failedAt = Now;
            _failedRuns++;
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// One full pass: load airports and cooldowns, post every kind of job, write the news, then
    /// save once and commit session state.
    /// </summary>
    private async Task<IReadOnlyList<string>> CheckAsync(CancellationToken ct)
    {
        var startedAt = Now;
        // Pending storm warnings from a failed earlier pass are dropped before this pass fills the
        // dictionary again.
        _waryPending.Clear();

        var (usable, curated) = await board.AirportsAsync(ct);
        // With no usable airports nothing is posted and _lastCheck is left alone, so the next
        // request tries again.
        if (usable.Count == 0) return [];
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var profiles = ClassProfiles.Build(types);
        // Only weather's own trips
        var open = (await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Open && t.WeatherCause != null)
            .Select(t => t.WeatherCause!).ToListAsync(ct)).ToHashSet();
        // Causes posted inside the cooldown wait it out
        var cooledFrom = Now.AddHours(-Math.Max(0, O.CooldownHours));
        // Latest post time per cause inside the window; causes posted at 10:00 and 11:30 give
        // 11:30.
        var lastPosted = (await db.Trips.AsNoTracking()
            .Where(t => t.WeatherCause != null && t.PostedUtc > cooledFrom)
            .Select(t => new { t.WeatherCause, t.PostedUtc }).ToListAsync(ct))
            .GroupBy(t => t.WeatherCause!).ToDictionary(g => g.Key, g => g.Max(t => t.PostedUtc));
        // This session's posts: forget cooled ones, merge the rest
        foreach (var (cause, when) in _posted.ToList())
            if ((Now - when).TotalHours >= O.CooldownHours) _posted.Remove(cause);
            else if (!lastPosted.TryGetValue(cause, out var stored) || stored < when) lastPosted[cause] = when;

        // A cause is due only when no trip of that cause is still open and its last post is at
        // least a cooldown old; with a cooldown of 6, a post 4 hours ago blocks it.
        bool Due(string cause) => !open.Contains(cause)
            && (!lastPosted.TryGetValue(cause, out var at) || (Now - at).TotalHours >= O.CooldownHours);

        var news = new List<string>();
        var posted = new List<Trip>();
        List<(string Icao, string Text, string Cause, DateTime At, List<Trip> Trips)> hubLines = [];
        List<(string Cause, string Near, List<Trip> Trips)> ferryLines = [];
        _hubs ??= LoadHubs();

        // Started before the METAR fetch is awaited, so both requests run together; the storm
        // result is awaited at the storm loop.
        var stormsTask = storms.StormsAsync(ct);
        var metar = await metars.MetarsAsync(_hubs.Select(h => h.Icao), ct);
        // Recovery trips fly aircraft home, so their owner is looked up at the destination instead
        // of the origin.
        var recoveries = new HashSet<Trip>();

        // Airport disruptions strand, divert and recover; the hub METAR check stands in when they're off.
        if (disruptions is { Enabled: true })
            news.AddRange(await RippleAsync(usable, curated, profiles, Due, posted, recoveries, lastPosted, hubLines, ct));
        // Once an event is over, its crowd charters home
        if (crowds is not null) news.AddRange(await DepartureWavesAsync(db, usable, curated, profiles, open, posted, lastPosted, ct));

        // An empty list here turns the METAR loop into a no-op rather than running both ways of
        // detecting closures.
        IReadOnlyList<AirlineHub> watched = disruptions is { Enabled: true } ? [] : _hubs;
        foreach (var hub in watched)
        {
            if (!metar.TryGetValue(hub.Icao, out var ob) || !WeatherJobs.HubDisrupted(ob)) continue;
            var cause = WeatherJobs.Cause(ob);
            if (!Due(cause)) continue;
            // Only the hub's business airports that are also in the usable set become origins.
            var feeders = hub.BizAirports.Where(usable.ContainsKey).Select(i => usable[i]).ToList();
            var trips = await MakeAsync(WeatherJobKind.StrandedTravellers, cause, feeders,
                O.StrandedJobsPerHub, O.StrandedDepartHours, O.StrandedPax, o =>
                    curated.Where(d => !d.Remote && Within(o, d, options.MinTripDistanceNm, O.StrandedMaxNm)).ToList(), profiles, ct);
            if (trips.Count == 0) continue;
            posted.AddRange(trips);
            news.Add($"{cause}: airlines are cancelling; {trips.Count} urgent charter{(trips.Count == 1 ? "" : "s")} from {string.Join(", ", trips.Select(t => t.OriginIcao).Distinct())}.");
            // Recorded at once so a second hub with the same cause text in this pass is no longer
            // due.
            lastPosted[cause] = Now;
            hubLines.Add((hub.Icao, WeatherJobs.Disruption(ob), cause, Now, trips));
        }

        foreach (var storm in (await stormsTask).Where(s => WeatherJobs.IsThreat(s, O)))
        {
            // Called for every threatening storm before the cooldown test, so it runs even while
            // the storm's cause is cooling down.
            await StormWaryAsync(db, storm, usable, ct);
            var cause = WeatherJobs.Cause(storm);
            if (!Due(cause)) continue;
            // Threatened origins include remote airports; only destinations exclude them.
            var threatened = curated.Where(d => WeatherJobs.StormDistanceNm(storm, d) <= O.StormRadiusNm).ToList();
            if (threatened.Count == 0) continue;
            // Destinations lie in a distance band from the storm; with a band of 150 to 400, an
            // airport 200 nm away qualifies and one 500 nm away does not. Anything other than
            // exactly two values leaves no destinations and so no ferries.
            List<DestinationAirport> safe = O.FerrySafeNm is [var lo, var hi]
                ? curated.Where(d => !d.Remote && WeatherJobs.StormDistanceNm(storm, d) is var nm && nm >= lo && nm <= hi).ToList()
                : [];
            // Passenger range [0, 0] makes these zero-pax trips, which the owner lookup further
            // down treats as ferries.
            var trips = await MakeAsync(WeatherJobKind.StormEvacuation, cause, threatened, O.FerryJobsPerStorm, O.FerryDepartHours, [0, 0],
                o => safe.Where(d => Within(o, d, options.MinTripDistanceNm, double.MaxValue)).ToList(), profiles, ct);
            if (trips.Count == 0) continue;
            posted.AddRange(trips);
            news.Add($"{cause}: owners are moving aircraft out; {trips.Count} ferry flight{(trips.Count == 1 ? "" : "s")} from {string.Join(", ", trips.Select(t => t.OriginIcao).Distinct())}.");
            lastPosted[cause] = Now;
            // The threatened airport nearest the storm picks the region of the storm's newswire
            // post.
            ferryLines.Add((cause, threatened.MinBy(d => WeatherJobs.StormDistanceNm(storm, d))!.Icao, trips));
        }

        // Runs after the closure lines are gathered and adds its calls to posted, so they are
        // saved and counted with the rest.
        var calls = await CallsAsync(db, usable, profiles, hubLines, posted, ct);

        if (newswire is not null)
        {
            var opts = newswire.Options;
            if (opts.WeatherHubs.Enabled)
                foreach (var (icao, text, cause, _, trips) in hubLines.OrderByDescending(h => h.Trips.Count).Take(Math.Max(0, opts.WeatherHubs.MaxPerCheck)))
                    await newswire.PostAsync(db, NewsPost.Airport(icao, await board.RegionIdAsync(icao, ct), "weather.hub",
                        $"{text} at {icao}: airlines are cancelling, {NewsText.Count(trips.Count, "urgent charter")} from {NewsText.List(trips.Select(t => t.OriginIcao), 3)}",
                        $"weather.hub:{cause}:{Now:yyyy-MM-ddTHH}") with { Tone = "Warn", UntilUtc = Now.AddHours(O.CooldownHours), Weight = opts.WeatherHubs.Weight }, ct);

            if (opts.Storms.Enabled)
                foreach (var (cause, near, trips) in ferryLines)
                {
                    var text = $"{cause}: owners are moving aircraft out, {NewsText.Count(trips.Count, "ferry flight")} from {NewsText.List(trips.Select(t => t.OriginIcao), 3)}";
                    // The key joins the cause with the current day.
                    var key = $"storm:{cause}:{Now:yyyy-MM-dd}";
                    var region = await board.RegionIdAsync(near, ct);
                    // A storm whose nearest airport has no region goes out as a world post.
                    var post = region is not null ? NewsPost.Region(region, "storm.ferries", text, key) : NewsPost.World("storm.ferries", text, key);
                    await newswire.PostAsync(db, post with { Tone = "Warn", UntilUtc = Now.AddHours(O.CooldownHours), Weight = opts.Storms.Weight }, ct);
                }
        }

        foreach (var trip in posted)
        {
            // Trips whose origin has no region fall under "weather".
            trip.RegionId = await board.RegionIdAsync(trip.OriginIcao, ct) ?? "weather";
            // Ferries fly for the aircraft's owner
            if (trip.Pax == 0 && await board.AircraftOwnerAsync(db, recoveries.Contains(trip) ? trip.DestinationIcao : trip.OriginIcao, _random, ct) is { } owner)
                (trip.ClientId, trip.ClientName, trip.ClientCompany, trip.ClientGroup) = (owner.Id, owner.Name, owner.Company, owner.Group);
        }

        db.Trips.AddRange(posted);
        // The callback records every posted trip in whatever batch is saved.
        marketTotals?.OnSaved(db, batch => { foreach (var t in posted) batch.Posted(t, Now); });
        if (marketEvents is not null)
            foreach (var region in posted.GroupBy(t => t.RegionId))
                marketEvents.Add(db, region.Key, region.Count(), 0, 0, Now);

        // The only save in the pass; everything after it runs only if it succeeds.
        await db.SaveChangesAsync(ct);

        foreach (var (cause, day) in _waryPending) _waryDay[cause] = day;
        _waryPending.Clear();
        // The start time is stored, not the end, so a slow pass does not push the next slot later.
        _lastCheck = startedAt;
        foreach (var cause in posted.Select(t => t.WeatherCause).OfType<string>()) _posted[cause] = Now;
        // Every call has OfferedToCompanyId set in CallsAsync, so the Value access holds for these
        // trips.
        foreach (var call in calls) companyNews?.Add(call.OfferedToCompanyId!.Value, ClientLife.CallLine(call), Now);
        foreach (var line in news) logger.LogInformation("Weather jobs: {Line}", line);
        return news;
    }

    /// <summary>Closed airports strand passengers out of their hubs or nearby fields, open
    /// closures divert flights to airports around them, and reopened ones bring owners' aircraft home.</summary>
    private async Task<List<string>> RippleAsync(IReadOnlyDictionary<string, DestinationAirport> usable, IReadOnlyList<DestinationAirport> curated,
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, Func<string, bool> due, List<Trip> posted, HashSet<Trip> recoveries,
        Dictionary<string, DateTime> lastPosted, List<(string Icao, string Text, string Cause, DateTime At, List<Trip> Trips)> hubLines, CancellationToken ct)
    {
        // Works through each disruption: ongoing ones strand passengers and divert flights, ended
        // ones bring aircraft home.
        var news = new List<string>();
        var disrupted = await disruptions!.RippleAsync(ct);
        // Airports whose disruption is still ongoing; they are kept out of every origin and
        // destination list below.
        var closedNow = disrupted.Where(d => d.IsOpen).Select(d => d.AirportIcao).ToHashSet();
        var hubs = (_hubs ?? []).ToDictionary(h => h.Icao);

        bool NotClosed(DestinationAirport a) => !closedNow.Contains(a.Icao);

        // Other usable, non-remote, still-open airports within the distance band that have a hard
        // runway at least minRunwayFt long.
        List<DestinationAirport> Nearby(DestinationAirport place, double minNm, double maxNm, double minRunwayFt) =>
            usable.Values.Where(a => a.Icao != place.Icao && NotClosed(a) && a.LongestHardRunwayFt >= minRunwayFt && !a.Remote && Within(place, a, minNm, maxNm)).ToList();

        // Shared posting step: checks the cooldown, builds trips, then records them in posted and
        // stamps the cause.
        async Task<List<Trip>> Post(WeatherJobKind kind, string cause, List<DestinationAirport> origins, int[] count, double[] hours, int[] pax,
            Func<DestinationAirport, List<DestinationAirport>> destinations)
        {
            if (!due(cause) || origins.Count == 0) return [];
            var trips = await MakeAsync(kind, cause, origins, count, hours, pax, destinations, profiles, ct);
            if (trips.Count == 0) return trips;
            posted.AddRange(trips);
            lastPosted[cause] = Now;
            return trips;
        }

        foreach (var d in disrupted)
        {
            if (!usable.TryGetValue(d.AirportIcao, out var place)) continue;
            // Weight raised to at least 1 because Weighted drops items with zero weight, and home
            // is the only destination offered.
            var home = place with { Weight = Math.Max(1, place.Weight) };
            var what = d.Cause.ToLowerInvariant();
            if (d.IsOpen)
            {
                // Only airline airports or known hubs strand airline passengers; other closures go
                // straight to diversions.
                if (d.AirlineAirport || hubs.ContainsKey(d.AirportIcao))
                {
                    // A known hub uses its open business feeders; any other airline airport uses
                    // nearby fields with long enough runways.
                    var origins = hubs.TryGetValue(d.AirportIcao, out var hub)
                        ? hub.BizAirports.Where(usable.ContainsKey).Select(i => usable[i]).Where(NotClosed).ToList()
                        : Nearby(place, 0, O.StrandedNearbyNm, O.StrandedNearbyMinRunwayFt);
                    var stranded = await Post(WeatherJobKind.StrandedTravellers, d.AirportIcao + " " + what, origins, O.StrandedJobsPerHub, O.StrandedDepartHours, O.StrandedPax,
                        o => curated.Where(c => !c.Remote && NotClosed(c) && Within(o, c, options.MinTripDistanceNm, O.StrandedMaxNm)).ToList());
                    if (stranded.Count > 0)
                    {
                        news.Add($"{d.Headline}: airlines are cancelling; {stranded.Count} urgent charter{(stranded.Count == 1 ? "" : "s")} from {string.Join(", ", stranded.Select(t => t.OriginIcao).Distinct())}.");
                        // The disruption's start time goes with the line so CallsAsync can pass it
                        // on to ClientLife.Calls.
                        hubLines.Add((d.AirportIcao, d.Cause, d.AirportIcao + " " + what, d.StartedUtc, stranded));
                    }
                }
                // Diversions need both settings to hold exactly two values; otherwise none are
                // posted.
                if (O.DiversionNm is [var minNm, var maxNm] && O.DiversionDepartAfterEndHours is [var afterMin, var afterMax])
                {
                    // Hours left until the expected reopening, never below zero. Ending in 3 hours
                    // with an after-end range of 1 to 4 gives departures 4 to 7 hours from now.
                    var left = Math.Max(0, (d.ExpectedEndUtc - Now).TotalHours);
                    var diverted = await Post(WeatherJobKind.Diversion, d.AirportIcao + " " + what + " diversions", Nearby(place, minNm, maxNm, O.StrandedNearbyMinRunwayFt),
                        O.DiversionJobs, [left + afterMin, left + afterMax], O.StrandedPax, _ => [home]);
                    if (diverted.Count > 0)
                        news.Add(d.AirportIcao + ": flights diverted to " + string.Join(", ", diverted.Select(t => t.OriginIcao).Distinct()) + "; their passengers want flying in once it reopens.");
                }
            }
            else if (O.RecoveryNm is [var minNm, var maxNm])
            {
                var recovered = await Post(WeatherJobKind.Recovery, d.AirportIcao + " reopens", Nearby(place, minNm, maxNm, O.StrandedNearbyMinRunwayFt),
                    O.RecoveryJobs, O.RecoveryDepartHours, [0, 0], _ => [home]);
                // Marked so the owner lookup in CheckAsync uses the reopened airport, the trip's
                // destination.
                foreach (var t in recovered) recoveries.Add(t);
                if (recovered.Count > 0)
                    news.Add($"{d.AirportIcao} reopens: {recovered.Count} owner{(recovered.Count == 1 ? "" : "s")} bringing aircraft home from {string.Join(", ", recovered.Select(t => t.OriginIcao).Distinct())}.");
            }
        }
        return news;
    }

    /// <summary>Loyal clients stranded by a closure call a company first: one trip home from the
    /// nearest stranded origin, offered to that company alone for a while.</summary>
    private async Task<List<Trip>> CallsAsync(SaveDbContext db, IReadOnlyDictionary<string, DestinationAirport> usable, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles,
        List<(string Icao, string Text, string Cause, DateTime At, List<Trip> Trips)> closures, List<Trip> posted, CancellationToken ct)
    {
        var calls = new List<Trip>();
        // Calls need client life and calls both enabled and at least one closure line from this
        // pass.
        if (clientLife is not { Enabled: true } life || life.Calls is not { Enabled: true } c || closures.Count == 0) return calls;

        // Only non-deleted companies can be called.
        var openCompanies = (await db.Companies.AsNoTracking().Where(co => co.DeletedUtc == null).Select(co => co.Id).ToListAsync(ct)).ToHashSet();
        // Loyal, non-dormant relations of open companies; the loyalty filter runs in the database
        // and the company filter in memory.
        var relations = (await db.ClientRelations.AsNoTracking().Where(r => r.Loyalty >= c.MinLoyalty && !r.IsDormant).ToListAsync(ct))
            .Where(r => openCompanies.Contains(r.CompanyId)).ToList();
        if (relations.Count == 0) return calls;
        var ids = relations.Select(r => r.ClientId).Distinct().ToList();
        var clients = await db.Clients.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        var since = Now.AddHours(-c.CooldownHours);
        // Companies already called within the call cooldown are skipped; called also grows during
        // the loop, so each company gets at most one call per pass.
        var called = (await db.Trips.AsNoTracking()
            .Where(t => t.FirstCallReason != null && t.PostedUtc > since && t.OfferedToCompanyId != null)
            .Select(t => t.OfferedToCompanyId!.Value).ToListAsync(ct)).ToHashSet();

        foreach (var (icao, text, cause, at, trips) in closures)
        {
            var origins = trips.Select(t => t.OriginIcao).Distinct().Where(usable.ContainsKey).Select(i => usable[i]).ToList();
            if (origins.Count == 0) continue;
            var count = 0;
            // Most loyal first, at most MaxPerClosure calls for each closure.
            foreach (var rel in relations.OrderByDescending(r => r.Loyalty))
            {
                if (count >= c.MaxPerClosure) break;
                if (called.Contains(rel.CompanyId) || !clients.TryGetValue(rel.ClientId, out var client) || !usable.TryGetValue(client.HomeIcao, out var home)) continue;
                // The stranded origin nearest the client's home, which is the return trip's
                // destination.
                var origin = origins.MinBy(f => GeoMath.DistanceNm(f.Latitude, f.Longitude, home.Latitude, home.Longitude))!;
                var nm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, home.Latitude, home.Longitude);
                if (!ClientLife.Calls(rel, nm, options.MinTripDistanceNm, O.StrandedMaxNm, cause, at, life)) continue;
                var stranded = trips.First(t => t.OriginIcao == origin.Icao);
                // The client's preferred class is used only when it is above the stranded trip's
                // minimum and has a profile; otherwise the minimum class.
                var cls = client.PreferredClass > stranded.MinClass && profiles.ContainsKey(client.PreferredClass) ? client.PreferredClass : stranded.MinClass;
                if (!profiles.TryGetValue(cls, out var profile)) continue;
                // Departs with the stranded trip's window start and carries between 1 and the
                // profile's MaxPax passengers.
                var trip = WeatherJobs.Make(WeatherJobKind.StrandedTravellers, origin, home, stranded.DepartureWindowStartUtc, cls, Math.Min(profile.MaxPax, Math.Max(1, stranded.Pax)),
                    profile, cause, Now, options, economy, await board.CountryAsync(origin.Icao, ct), c.PayoutPercent);
                if (trip is null) continue;
                (trip.ClientId, trip.ClientName, trip.ClientCompany, trip.ClientGroup) = (client.Id, client.Name, client.Company, client.Group);
                trip.DirectToPlayer = true;
                trip.OfferedToCompanyId = rel.CompanyId;
                trip.FirstCallReason = ClientLife.CallReason(client.Name, icao, text);
                var until = Now.AddHours(c.FirstHours);
                // The exclusive window is capped at the trip's expiry: with FirstHours 2 and
                // expiry in 1 hour, it ends at expiry.
                trip.FirstCallUntilUtc = until < trip.ExpiresUtc ? until : trip.ExpiresUtc;
                calls.Add(trip);
                called.Add(rel.CompanyId);
                count++;
                logger.LogInformation("{Client} stranded by {Cause} calls company {Company} first: {Route}", client.Name, cause, rel.CompanyId, origin.Icao + "-" + home.Icao);
            }
        }
        // Appended to posted so the calls are saved in the same batch.
        posted.AddRange(calls);
        return calls;
    }

    /// <summary>When an event is over, travellers without a return charter home from its airport.</summary>
    private async Task<List<string>> DepartureWavesAsync(SaveDbContext db, IReadOnlyDictionary<string, DestinationAirport> usable, IReadOnlyList<DestinationAirport> curated,
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, HashSet<string> open, List<Trip> posted, Dictionary<string, DateTime> lastPosted, CancellationToken ct)
    {
        var news = new List<string>();
        var eventOptions = crowds!.Options;
        // Waves need exactly two departure-hour values; otherwise none are posted.
        if (eventOptions.WaveDepartHours is not [var earliest, var latest]) return news;

        foreach (var (ev, reach) in await crowds.WavesDueAsync(ct))
        {
            var cause = EventCrowds.WaveCause(ev);
            // Any entry in lastPosted blocks the wave, as does an open trip, an event without an
            // airport or an airport outside the usable set.
            if (open.Contains(cause) || lastPosted.ContainsKey(cause) || ev.AirportIcao is null || !usable.TryGetValue(ev.AirportIcao, out var venue)) continue;
            // The window moves with time since the event ended: for a 2 to 8 hour window and an
            // end 3 hours ago, departures fall 0.5 to 5 hours from now.
            var sinceEnd = (Now - EventCrowds.EndUtc(ev, eventOptions)).TotalHours;
            var jobs = EventCrowds.WaveJobs(ev, eventOptions);
            // A count range of [jobs, jobs] asks for exactly that many trips, though fewer may be
            // made.
            var trips = await MakeAsync(WeatherJobKind.DepartureWave, cause, [venue], [jobs, jobs],
                [Math.Max(0.5, earliest - sinceEnd), Math.Max(1, latest - sinceEnd)], eventOptions.WavePax,
                origin => curated.Where(c => !c.Remote && Within(origin, c, options.MinTripDistanceNm, reach)).ToList(), profiles, ct, eventOptions.WavePayoutPercent);
            if (trips.Count == 0) continue;
            foreach (var t in trips) t.EventName = ev.Name;
            posted.AddRange(trips);
            lastPosted[cause] = Now;
            news.Add($"{ev.Name} is over: {trips.Count} charter{(trips.Count == 1 ? "" : "s")} home from {venue.Icao} for travellers without a return.");

            if (newswire is null || crowds.News is not { Enabled: true } newsOptions) continue;
            await newswire.PostAsync(db, NewsPost.Airport(venue.Icao, await board.RegionIdAsync(venue.Icao, ct), "event.departures",
                $"{ev.Name} is over: {NewsText.Count(trips.Count, "charter")} home from {venue.Icao} for travellers without a return",
                "event.departures:" + ev.Id) with { Tone = "Good", UntilUtc = trips.Max(t => t.DepartureWindowStartUtc), Weight = newsOptions.WaveWeight }, ct);
        }
        return news;
    }

    /// <summary>
    /// Once a day per storm, the clients living at an airport inside its radius turn wary of
    /// storms (the StormWary state), when client states are on.
    /// </summary>
    private async Task StormWaryAsync(SaveDbContext db, Storm storm, IReadOnlyDictionary<string, DestinationAirport> usable, CancellationToken ct)
    {
        var states = options.Clients.Styles.States;
        var cause = WeatherJobs.Cause(storm);
        if (!states.Enabled || _waryDay.GetValueOrDefault(cause) == Now.Date || _waryPending.ContainsKey(cause)) return;
        var near = usable.Values.Where(d => WeatherJobs.StormDistanceNm(storm, d) <= O.StormRadiusNm).Select(d => d.Icao).ToList();
        if (near.Count == 0) return;
        foreach (var client in await db.Clients.Where(c => near.Contains(c.HomeIcao)).ToListAsync(ct))
            ClientStates.Begin(client, "StormWary", Now, states, place: client.HomeIcao, source: cause);
        _waryPending[cause] = Now.Date;
    }

    /// <summary>
    /// Builds up to a random number of trips by sampling origin, destination and class; each
    /// attempt that fails is skipped.
    /// </summary>
    private async Task<List<Trip>> MakeAsync(WeatherJobKind kind, string cause, IReadOnlyList<DestinationAirport> origins, int[] count, double[] departHours, int[] pax,
        Func<DestinationAirport, List<DestinationAirport>> destinations, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, CancellationToken ct, decimal? payoutPercent = null)
    {
        var made = new List<Trip>();
        if (origins.Count == 0) return made;
        var names = _names ??= CharterBoardService.LoadNames(files.ClientNamesJson);
        // Wanting 3 trips allows up to 15 attempts, so fewer trips may come back when destinations
        // or profiles run short.
        var wanted = WeatherJobs.Between(count, _random);
        for (var attempt = 0; made.Count < wanted && attempt < wanted * 5; attempt++)
        {
            // Origins are picked uniformly; destinations are weighted by their Weight.
            var origin = origins[_random.Next(origins.Count)];
            var choices = destinations(origin).Where(d => d.Weight > 0).ToList();
            if (choices.Count == 0) continue;
            var destination = Weighted(choices.Select(d => (d, d.Weight)));
            // Class drawn by ClassWeights; a drawn class with no profile wastes the attempt.
            var cls = Weighted(O.ClassWeights.Select(kv => (ClassProfiles.FromRateKey(kv.Key), kv.Value)));
            if (!profiles.TryGetValue(cls, out var profile)) continue;
            var departs = Now.AddHours(WeatherJobs.Between(departHours, _random));
            // Passengers are capped at the profile's MaxPax; a pax range of [0, 0] yields zero-pax
            // ferries.
            var trip = WeatherJobs.Make(kind, origin, destination, departs, cls, Math.Min(profile.MaxPax, WeatherJobs.Between(pax, _random)), profile, cause, Now,
                options, economy, await board.CountryAsync(origin.Icao, ct), payoutPercent);
            if (trip is null) continue;
            var pool = names.PoolFor(origin.Icao, _random, options.Clients.ForeignNamePercent);
            trip.ClientName = pool.First[_random.Next(pool.First.Count)] + " " + pool.Last[_random.Next(pool.Last.Count)];
            made.Add(trip);
        }
        return made;
    }

    /// <summary>
    /// Distinct airports whose distance lies within both bounds, inclusive.
    /// </summary>
    private static bool Within(DestinationAirport a, DestinationAirport b, double minNm, double maxNm) =>
        a.Icao != b.Icao && GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) is var nm && nm >= minNm && nm <= maxNm;

    private IReadOnlyList<AirlineHub> LoadHubs()
    {
        // A missing path or file gives no hubs rather than an error.
        if (files.AirlineHubsCsv is null || !File.Exists(files.AirlineHubsCsv)) return [];
        using var reader = new StreamReader(files.AirlineHubsCsv);
        return AirlineHub.Parse(reader);
    }

    private T Weighted<T>(IEnumerable<(T Item, double Weight)> items)
    {
        // Items with zero or negative weight can never be picked.
        var list = items.Where(x => x.Weight > 0).ToList();
        // With weights A 1 and B 3, a roll of 2.5 gives 1.5 after A and -1.5 after B, so B is
        // returned.
        var roll = _random.NextDouble() * list.Sum(x => x.Weight);
        foreach (var (item, weight) in list)
        {
            roll -= weight;
            if (roll < 0) return item;
        }
        // Reached only if rounding leaves the roll at or above zero; the last item is returned.
        return list[^1].Item;
    }
}
