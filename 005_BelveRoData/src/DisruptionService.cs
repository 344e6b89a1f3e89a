/*
 * Tracks weather and TFR disruptions at the airports the board flies through, and pushes their
 * effects onto trips, jobs, bookings and the newswire. RefreshAsync is the entry point. It runs
 * the TFR step on every call: first it ends past TFR rows, then it runs TfrPassAsync once the feed
 * has been read. Once an hour, or when forced, CheckAsync reads METARs, asks for TAFs only where a
 * METAR looks disrupted, and lets DisruptionTracker decide what opened, moved or ended; it then
 * saves the rows and posts news. Both paths end in ApplyAsync, which takes one worst row per
 * airport and applies it to trips under way, open jobs, client bookings and NPC bookings. Schedule
 * state lives in fields (the last check, the failure count and the first sightings of startless
 * NOTAMs), so the hourly window and back-off only hold while the same instance is reused.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Happenings;
using BelveRo.Core.Market;
using BelveRo.Core.News;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Watches the airports that jobs are actually flown through for closures,
/// fetches a TAF for each one whose METAR looks disrupted, and records what
/// that will mean for the trips and jobs on the board.
/// </summary>
public sealed partial class DisruptionService
{
    /// <summary>
    /// Most airports per TafsAsync call. The disrupted list is cut into chunks of this size, so 120
    /// airports make three requests of 50, 50 and 20.
    /// </summary>
    const int TafBatch = 50;

    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly CharterBoardService _board;
    private readonly IMetarSource _metars;
    private readonly DisruptionOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<DisruptionService> _logger;
    /// <summary>
    /// The collaborators from here down may be null, and each feature that needs one is skipped
    /// without it. For example, no TAFs are fetched without _tafs, and no news is posted without
    /// _newswire.
    /// </summary>
    private readonly ITafSource? _tafs;
    private readonly WeatherOptions? _weather;
    private readonly MarketEventLog? _marketEvents;
    private readonly IDbContextFactory<WorldDbContext>? _world;
    private readonly Newswire? _newswire;
    private readonly HappeningOptions? _happenings;
    private readonly ClientCancelOptions? _clientCancels;
    private readonly ITfrSource? _tfrSource;
    private readonly TfrOptions? _tfrOptions;
    /// <summary>
    /// Start time of the last weather check that completed. The hourly schedule in PrefetchAsync
    /// and RefreshAsync reads it, and it is set only after CheckAsync succeeds.
    /// </summary>
    private DateTime _lastCheck;
    /// <summary>
    /// Consecutive failed weather checks, reset to zero on success. From two on, RefreshAsync also
    /// waits for the hourly slot after _failedAt.
    /// </summary>
    private int _failedRuns;
    private DateTime _failedAt;
    /// <summary>When this process first read each NOTAM that has no published
    /// start. Used for announcing such a restriction after a grace measured
    /// from when it was first seen.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _tfrFirstSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the first six dependencies are required. The rest default to null, so a host can leave
    /// out TAFs, TFRs, news, market events, the world database or the client rules.
    /// </summary>
    public DisruptionService(IDbContextFactory<SaveDbContext> saveFactory,
        CharterBoardService board, IMetarSource metars,
        DisruptionOptions options, TimeProvider time,
        ILogger<DisruptionService> logger, ITafSource? tafs = null,
        WeatherOptions? weather = null, MarketEventLog? marketEvents = null,
        IDbContextFactory<WorldDbContext>? world = null,
        Newswire? newswire = null, HappeningOptions? happenings = null,
        ClientCancelOptions? clientCancels = null,
        ITfrSource? tfrSource = null, TfrOptions? tfrOptions = null)
    {
        _saveFactory = saveFactory;
        _board = board;
        _metars = metars;
        _options = options;
        _time = time;
        _logger = logger;
        _tafs = tafs;
        _weather = weather;
        _marketEvents = marketEvents;
        _world = world;
        _newswire = newswire;
        _happenings = happenings;
        _clientCancels = clientCancels;
        _tfrSource = tfrSource;
        _tfrOptions = tfrOptions;
    }

    public bool Enabled
    {
        get { return _options.Enabled; }
    }

    DateTime Now
    {
        // Every timestamp and cutoff in this class is taken from here in UTC, so a substituted
        // TimeProvider controls all of them.
        get { return _time.GetUtcNow().UtcDateTime; }
    }

    /// <summary>
    /// The closures we know about right now. One row per airport even if
    /// two states have one open; the page shows the worst.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, AirportDisruption>> OpenAsync(CancellationToken ct = default)
    {
        // When disabled, callers get an empty map rather than rows still stored in the database.
        if (!_options.Enabled)
        {
            return new Dictionary<string, AirportDisruption>();
        }

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Weather and TFR rows are both read here, so a TFR closure and a weather state at one
        // airport compete in Worst.
        List<AirportDisruption> open = await db.AirportDisruptions.AsNoTracking()
            .Where(d => d.EndedUtc == null).ToListAsync(ct);
        return Worst(open);
    }

    /// <summary>
    /// One row per airport: a closure before any lesser state, then the one
    /// expected to last longest.
    /// </summary>
    internal static Dictionary<string, AirportDisruption> Worst(IEnumerable<AirportDisruption> open)
    {
        // OrderByDescending on a bool puts true first, so a Closed row always beats a lesser
        // state, and among equals the latest ExpectedEndUtc wins. Example: a Closed row ending
        // 14:00 and a lesser row ending 18:00 at one airport give the Closed row.
        return open.GroupBy(d => d.AirportIcao).ToDictionary(g => g.Key,
            g => g.OrderByDescending(d => d.Kind == DisruptionKind.Closed)
                .ThenByDescending(d => d.ExpectedEndUtc).First());
    }

    /// <summary>
    /// The weather disruptions that are still open, or whose ripple has not
    /// yet run out.
    /// </summary>
    public async Task<IReadOnlyList<AirportDisruption>> RippleAsync(CancellationToken ct = default)
    {
        if (!_options.Enabled)
        {
            return Array.Empty<AirportDisruption>();
        }

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        DateTime now = Now;
        // Weather rows only (Source is null): the ones not yet ended, plus ended ones whose
        // RippleUntilUtc is still in the future.
        return await db.AirportDisruptions.AsNoTracking()
            .Where(d => d.Source == null && (d.EndedUtc == null
                || d.RippleUntilUtc > now))
            .ToListAsync(ct);
    }


    /// <summary>
    /// Warms the TFR feed and the METAR cache and, when the hourly check is
    /// due within <paramref name="lookAhead"/>, the TAFs of the watched
    /// airports that look disrupted.
    /// </summary>
    public async Task PrefetchAsync(TimeSpan lookAhead = default, CancellationToken ct = default)
    {
        if (!_options.Enabled)
        {
            return;
        }

        // The TFR feed is refreshed on every prefetch, whatever the hourly weather window below
        // says.
        await PrefetchTfrsAsync(ct);

        // This is called with no airports and before the hourly test, so it runs on every prefetch
        // regardless of the schedule.
        await _metars.MetarsAsync(Array.Empty<string>(), ct);

        // The schedule is tested at Now plus lookAhead. With a lookAhead of five minutes, the TAFs
        // are requested once the check will be due five minutes from now, ahead of the check
        // itself.
        if (_tafs is null || !RefreshSchedule.HourlyDue(_lastCheck, Now + lookAhead, _weather?.RefreshMinutePastHour ?? 0))
        {
            return;
        }

        List<string>? watched = await WatchedAsync(ct);
        if (watched is null || watched.Count == 0)
        {
            return;
        }

        // Uses the same airport set and the same Disrupted filter as CheckAsync, so given the same
        // METARs the prefetch asks for the TAFs the check will ask for.
        IReadOnlyDictionary<string, Metar> reports = await _metars.MetarsAsync(watched, ct);
        foreach (string[] batch in Disrupted(reports).Chunk(TafBatch))
        {
            await _tafs.TafsAsync(batch, ct);
        }
    }

    async Task<List<string>> WatchedAsync(CancellationToken ct)
    {
        // Only airports with a hard runway long enough for the fleet.
        (IReadOnlyDictionary<string, DestinationAirport> usable, _) = await _board.AirportsAsync(ct);
        // The runway test uses >=, so an airport exactly at MinRunwayFt is watched.
        return usable.Values
            .Where(a => a.LongestHardRunwayFt >= _options.MinRunwayFt)
            .Select(a => a.Icao).ToList();
    }

    /// <summary>
    /// The airports whose METAR looks disrupted; TAFs are requested only for
    /// these.
    /// </summary>
    List<string> Disrupted(IReadOnlyDictionary<string, Metar> reports)
    {
        // Keyed on each report's own Icao, so only airports that returned a METAR can appear.
        return reports.Values.Where(m => Disruptions.Classify(m, _options) is not null).Select(m => m.Icao).ToList();
    }

    /// <summary>
    /// Runs the TFR pass and, once an hour, the weather check, and returns the
    /// headlines of what changed. <paramref name="force"/> bypasses the hourly
    /// window. After two failed checks in a row the next one waits for the
    /// hour after the last failure.
    /// </summary>
    public async Task<IReadOnlyList<string>> RefreshAsync(bool force = false,
        CancellationToken ct = default)
    {
        if (!_options.Enabled)
        {
            return Array.Empty<string>();
        }

        // TFRs are handled on every call, ahead of the hourly gate. Their failures are caught
        // inside TfrStepAsync and never count toward the weather back-off.
        IReadOnlyList<string> tfrNews = await TfrStepAsync(ct);

        DateTime now = Now;
        // Without force, nothing more happens until RefreshSchedule reports an hourly slot passed
        // since _lastCheck. RefreshMinutePastHour defaults to 0 when there are no weather options.
        if (!force && !RefreshSchedule.HourlyDue(_lastCheck, now,
            _weather?.RefreshMinutePastHour ?? 0))
        {
            return tfrNews;
        }
        // Back-off: after two failures in a row the slot is measured from _failedAt instead, so a
        // failing source is retried at most once per slot rather than on every call. Force skips
        // both gates.
        if (!force && _failedRuns >= 2
            && !RefreshSchedule.HourlyDue(_failedAt, now, _weather?.RefreshMinutePastHour ?? 0))
        {
            return tfrNews;
        }

        try
        {
            IReadOnlyList<string> changes = await CheckAsync(ct);
            // Any success clears the back-off.
            _failedRuns = 0;
            return tfrNews.Concat(changes).ToArray();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The exception filter leaves cancellation out, so a cancelled check does not count as
            // a failure. The exception is rethrown after the count and time are recorded.
            _failedRuns++;
            _failedAt = Now;
            throw;
        }
    }

    async Task<IReadOnlyList<string>> CheckAsync(CancellationToken ct)
    {
        // Taken before the slow reads, so _lastCheck records when the check began, not when it
        // finished.
        DateTime started = Now;
        List<string>? watched = await WatchedAsync(ct);
        if (watched.Count == 0)
        {
            return Array.Empty<string>();
        }

        IReadOnlyDictionary<string, Metar> reports = await _metars.MetarsAsync(watched, ct);

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // These rows are tracked, so any change DisruptionTracker.Check makes to them is written
        // by the SaveChangesAsync below.
        List<AirportDisruption> open = await db.AirportDisruptions
            .Where(d => d.EndedUtc == null && d.Source == null).ToListAsync(ct);

        // Forecasts are only asked for where the METAR already looks
        // disrupted.
        List<string> disrupted = Disrupted(reports);
        Dictionary<string, Taf> forecasts = new();
        // Without a TAF source, the tracker gets an empty forecast map alongside the METARs.
        if (_tafs is not null)
        {
            foreach (string[] batch in disrupted.Chunk(TafBatch))
            {
                foreach ((string icao, Taf taf) in
                    await _tafs.TafsAsync(batch, ct))
                {
                    // The batches are disjoint, because Disrupted lists each report once; the
                    // indexer would simply overwrite a repeated ICAO.
                    forecasts[icao] = taf;
                }
            }
        }

        DisruptionUpdate update = DisruptionTracker.Check(open, reports, forecasts,
            Now, _options);

        // Mark the ones at airline airports before they are shown.
        if (_world is not null && update.Opened.Count > 0)
        {
            List<string> opening = update.Opened.Select(d => d.AirportIcao).ToList();
            await using WorldDbContext world = await _world.CreateDbContextAsync(ct);
            // One query covers all opening airports. An airport counts as an airline airport when
            // the world database marks it IsLarge; airports missing there end up false.
            HashSet<string> airlineAt = (await world.Airports.AsNoTracking()
                .Where(a => opening.Contains(a.Icao) && a.IsLarge)
                .Select(a => a.Icao).ToListAsync(ct)).ToHashSet();
            foreach (AirportDisruption d in update.Opened)
            {
                d.AirlineAirport = airlineAt.Contains(d.AirportIcao);
            }
        }

        // New rows are only added to the context here. The SaveChangesAsync after PostNewsAsync
        // writes them.
        db.AirportDisruptions.AddRange(update.Opened);

        // Rows whose ripple ran out more than a week ago are dropped.
        DateTime cutoff = Now.AddDays(-7);
        // ExecuteDeleteAsync runs in the database at once, ahead of SaveChangesAsync. It removes
        // weather and TFR rows alike once their ripple is seven days past, and keeps rows with no
        // ripple. Example: a check at noon on day 10 deletes a row rippling until day 2 and keeps
        // one rippling until day 4.
        await db.AirportDisruptions
            .Where(d => d.RippleUntilUtc != null && d.RippleUntilUtc < cutoff)
            .ExecuteDeleteAsync(ct);

        await PostNewsAsync(db, update, ct);
        await db.SaveChangesAsync(ct);

        // Trips and jobs are judged on every open disruption, weather and
        // TFR alike, one per airport.
        List<AirportDisruption> tfrs = await db.AirportDisruptions
            .Where(d => d.EndedUtc == null && d.Source == "tfr").ToListAsync(ct);
        // IsOpen drops rows the tracker just ended. Worst then keeps one row per airport, which
        // ApplyAsync needs because it builds a dictionary keyed on ICAO.
        List<AirportDisruption> effective = Worst(open.Where(d => d.IsOpen)
            .Concat(update.Opened).Concat(tfrs)).Values.ToList();
        (int waived, int moved, int expired) = await ApplyAsync(db, effective, ct);

        // Reached only on success, so a check that throws stays due by the schedule.
        _lastCheck = started;
        if (waived + moved + expired > 0)
        {
            _logger.LogInformation(
                "Disruptions: {Waived} trips waived for delay, {Moved} open jobs delayed, {Expired} expired",
                waived, moved, expired);
        }

        // Headlines run in the order opened, moved, ended. RefreshAsync returns them after the TFR
        // headlines.
        IReadOnlyList<string> changes = update.Opened.Concat(update.Moved).Concat(update.Ended)
            .Select(d => d.Headline).ToList();
        if (changes.Count > 0)
        {
            _logger.LogInformation(
                "Disruptions: {Opened} opened, {Moved} moved, {Ended} ended of {Watched} airports watched ({Open} open)",
                update.Opened.Count, update.Moved.Count, update.Ended.Count,
                watched.Count, open.Count(d => d.IsOpen) + update.Opened.Count);
            foreach (string c in changes)
            {
                _logger.LogInformation("Disruption: {Line}", c);
            }
        }

        return changes;
    }

    /// <summary>
    /// Posts closures and reopenings to the newswire. Several airports in one
    /// region with the same cause become a digest; past the per-check cap only
    /// airport posts go out, as details.
    /// </summary>
    async Task PostNewsAsync(SaveDbContext db, DisruptionUpdate update,
        CancellationToken ct)
    {
        // Needs both a newswire and news options with Enabled set; the pattern binds those options
        // to o.
        if (_newswire is null || _options.News is not { Enabled: true } o)
        {
            return;
        }
        DisruptionNewsOptions news = o;

        // Maps region id to display name for the digest text. An id with no name falls back to the
        // id itself.
        Dictionary<string, string> regions = _board.Regions()
            .ToDictionary(r => r.Id, r => r.Name);
        // One RegionIdAsync lookup per airport, even when it appears in several lists. A null
        // region keeps that airport out of any digest.
        Dictionary<string, string?> regionOf = new();
        foreach (AirportDisruption d in
            update.Opened.Concat(update.Moved).Concat(update.Ended))
        {
            if (!regionOf.ContainsKey(d.AirportIcao))
            {
                regionOf[d.AirportIcao] =
                    await _board.RegionIdAsync(d.AirportIcao, ct);
            }
        }

        // The last argument combines DisruptionKey with the kind and the expected end to the
        // minute, so a closure whose end moves yields a different string from its first post.
        // Closed rows get the Bad tone; lesser states get Warn.
        NewsPost Closed(AirportDisruption d, string kind) =>
            NewsPost.Airport(d.AirportIcao, regionOf[d.AirportIcao], kind, d.Headline,
                $"{DisruptionKey(d)}:{d.Kind}:{d.ExpectedEndUtc:yyyyMMddHHmm}")
                with { Tone = d.Kind == DisruptionKind.Closed ? "Bad" : "Warn",
                    UntilUtc = d.ExpectedEndUtc, Weight = news.ClosedWeight };

        // Reopenings append a fixed ':ended' to the disruption key and run until the ripple ends.
        NewsPost Reopened(AirportDisruption d, string kind) =>
            NewsPost.Airport(d.AirportIcao, regionOf[d.AirportIcao], kind, d.Headline,
                $"{DisruptionKey(d)}:ended")
                with { Tone = "Good", UntilUtc = d.RippleUntilUtc,
                    Weight = news.ReopenedWeight };

        // Moved disruptions always go out at once as detail posts, outside the per-check cap
        // below.
        foreach (AirportDisruption d in update.Moved)
        {
            await _newswire.PostAsync(db, Closed(d, "disruption.closed.detail"), ct);
        }

        List<(NewsPost Post, int Airline, int Airport)> posts = new();
        // The same logic runs twice: first on the opened rows as closures, then on the ended rows
        // as reopenings.
        foreach (bool closing in new[] { true, false })
        {
            IReadOnlyList<AirportDisruption> rows = closing
                ? update.Opened : update.Ended;
            List<AirportDisruption> disrupted = rows.ToList();
            // A digest needs at least DigestFromAirports airports sharing a region and a cause; a
            // setting under 2 turns digests off. Example with 3: three airports in one region with
            // one cause form a digest, while two do not and are posted one by one.
            List<IGrouping<(string Region, string Cause), AirportDisruption>> digests =
                news.DigestFromAirports < 2 ? new() : disrupted
                    .Where(d => regionOf[d.AirportIcao] is not null)
                    .GroupBy(d => (Region: regionOf[d.AirportIcao]!, d.Cause))
                    .Where(g => g.Count() >= news.DigestFromAirports).ToList();
            // Airports inside a digest get no separate headline post further down.
            HashSet<string> digested = digests.SelectMany(g => g)
                .Select(d => d.AirportIcao).ToHashSet();
            foreach (IGrouping<(string Region, string Cause), AirportDisruption> g in digests)
            {
                IEnumerable<string> airline = g.Where(d => d.AirlineAirport)
                    .Select(d => d.AirportIcao);
                string count = NewsText.Count(g.Count(), "airport");
                string where = regions.GetValueOrDefault(g.Key.Region, g.Key.Region);
                // Up to three ICAOs are named, airline airports first.
                string names = NewsText.List(g.OrderByDescending(d => d.AirlineAirport)
                    .Select(d => d.AirportIcao), 3);
                // An hour stamp goes into the key, so the same region and cause can form a new
                // digest in a later hour.
                string day = $"{Now:yyyyMMddHH}";
                // The verb follows the cause: a cause ending in 's' reads 'hit', any other reads
                // 'hits'. A closing digest is Bad if any member is Closed and runs until the
                // latest expected end among its members.
                NewsPost post = closing
                    ? NewsPost.Region(g.Key.Region, "disruption.digest",
                        $"{g.Key.Cause} {(g.Key.Cause.EndsWith('s') ? "hit" : "hits")} {count} in {where}: {names}",
                        $"disruption.digest:{g.Key.Region}:{g.Key.Cause}:{day}")
                        with { Tone = g.Any(d => d.Kind == DisruptionKind.Closed) ? "Bad" : "Warn",
                            UntilUtc = g.Max(d => d.ExpectedEndUtc), Weight = news.DigestWeight }
                    : NewsPost.Region(g.Key.Region, "disruption.digest.reopened",
                        $"{g.Key.Cause} eases: {count} in {where} reopen, {names}",
                        $"disruption.digest.reopened:{g.Key.Region}:{g.Key.Cause}:{day}")
                        with { Tone = "Good", UntilUtc = g.Max(d => d.RippleUntilUtc),
                            Weight = news.ReopenedWeight };
                if (airline.Any())
                {
                    post = post with
                    {
                        Detail = $"Airline airports: {NewsText.List(airline, 4)}"
                    };
                }
                // Digests get rank 0, so they sort ahead of every single-airport post; their
                // airport count breaks ties.
                posts.Add((post, 0, g.Count()));
                // Every digest member still gets its own detail post, sent now and not counted
                // against the cap.
                foreach (AirportDisruption d in g)
                {
                    await _newswire.PostAsync(db, closing
                        ? Closed(d, "disruption.closed.detail")
                        : Reopened(d, "disruption.reopened.detail"), ct);
                }
            }
            foreach (AirportDisruption d in disrupted.Where(d => !digested.Contains(d.AirportIcao)))
            {
                // Single airports rank 1 when they are airline airports and 2 otherwise, each with
                // a count of one.
                posts.Add((closing
                    ? Closed(d, "disruption.closed")
                    : Reopened(d, "disruption.reopened"),
                    d.AirlineAirport ? 1 : 2, 1));
            }
        }

        // Final order: digests, then airline airports, then the rest. Larger digests come first,
        // and within equal ranks closures come before reopenings.
        IOrderedEnumerable<(NewsPost Post, int Airline, int Airport)> ordered = posts
            .OrderBy(x => x.Airline).ThenByDescending(x => x.Airport);
        List<NewsPost> log = ordered
            .ThenBy(x => x.Post.Kind.Contains("reopened") ? 1 : 0).Select(x => x.Post).ToList();
        for (int i = 0; i < log.Count; i++)
        {
            // The first MaxClosuresPerCheck posts go out unchanged, and a negative setting counts
            // as 0. Example: with 2 and five queued posts, the first two are posted as they are.
            if (i < Math.Max(0, news.MaxClosuresPerCheck))
            {
                await _newswire.PostAsync(db, log[i], ct);
                continue;
            }
            // Past the cap, airport posts have '.detail' appended to their kind, and region
            // digests are not posted at all.
            if (log[i].Scope == NewsScope.Airport)
            {
                await _newswire.PostAsync(db, log[i] with { Kind = log[i].Kind + ".detail" }, ct);
            }
        }
    }

    async Task<(int Waived, int Moved, int Expired)> ApplyAsync(SaveDbContext db,
        IReadOnlyList<AirportDisruption> open, CancellationToken ct)
    {
        // With nothing disrupted there is nothing to apply, and nothing is saved.
        if (open.Count == 0)
        {
            return (0, 0, 0);
        }

        // ToDictionary throws on a repeated ICAO, so both callers pass Worst output, which has one
        // row per airport.
        Dictionary<string, AirportDisruption> byAirport = open.ToDictionary(d => d.AirportIcao);
        List<string> icaos = [.. byAirport.Keys];

        int waived = 0;
        int moved = 0;
        int expired = 0;

        // Trips already under way are waived when their next client leg
        // touches a disrupted airport.
        List<Trip> aboard = await db.Trips.IgnoreQueryFilters(["Company"])
            .Include(t => t.Legs)
            .Where(t => (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                && (icaos.Contains(t.OriginIcao) || icaos.Contains(t.DestinationIcao)
                    || t.Legs.Any(l => icaos.Contains(l.FromIcao) || icaos.Contains(l.ToIcao))))
            .ToListAsync(ct);
        // The query ignores the query filter named Company, so trips of every company are seen. It
        // matches broadly on origin, destination or any leg; the precise test is on the next
        // client leg.
        foreach (Trip trip in aboard)
        {
            if (DisruptionEffects.NextClientLeg(trip) is { } leg)
            {
                (string from, string to) = leg;
                // The leg's origin is looked up first, so when both ends are disrupted the
                // departure row decides. A trip counts only when Waive returns true.
                AirportDisruption? disruption = byAirport.GetValueOrDefault(from)
                    ?? byAirport.GetValueOrDefault(to);
                if (disruption is not null
                    && DisruptionEffects.Waive(trip, disruption, Now, _options))
                {
                    waived++;
                }
            }
        }

        // Only open jobs departing a disrupted airport are considered; a disrupted destination
        // alone leaves an open job as it is.
        List<Trip> jobs = await db.Trips
            .Where(t => t.Status == TripStatus.Open && icaos.Contains(t.OriginIcao))
            .ToListAsync(ct);

        MarketEventLog.Changes fresh = new();
        foreach (Trip trip in jobs)
        {
            // Indexing cannot miss, because the query limited origins to the keys of byAirport.
            // Outcomes other than Moved and Expired count nothing.
            switch (DisruptionEffects.MoveOpenJob(trip, byAirport[trip.OriginIcao], Now))
            {
                case OpenJobChange.Moved:
                    moved++;
                    // Each moved or expired job marks its region in one batch, which is recorded
                    // below only when a MarketEventLog is present.
                    fresh.Posted(trip.RegionId);
                    break;
                case OpenJobChange.Expired:
                    expired++;
                    fresh.Posted(trip.RegionId);
                    break;
            }
        }
        _marketEvents?.Add(db, fresh, Now);

        // Booked clients are judged on the weather closures; the way round
        // has to avoid every disrupted airport.
        Dictionary<string, AirportDisruption> weatherOnly = Worst(await db.AirportDisruptions.AsNoTracking()
            .Where(d => d.EndedUtc == null && d.Source == null)
            .ToListAsync(ct));
        // Argument order matters here. weatherOnly holds the closures a trip is judged on, and
        // byAirport holds every effective disruption, TFR included, which an alternate must avoid.
        int claimed = await CallOffNoWayRoundAsync(db, weatherOnly, byAirport, ct);
        if (claimed > 0)
        {
            _logger.LogInformation(
                "Disruptions: {Count} booked clients have no way round a closure and call their trips off",
                claimed);
        }
        // Same split as the call above: NPC bookings are judged on weather closures only, and the
        // alternate must avoid every disrupted airport.
        int claimedNpc = await ApplyNpcBookingsAsync(db, weatherOnly, byAirport, ct);
        if (claimedNpc > 0)
        {
            _logger.LogInformation(
                "Disruptions: {Count} NPC bookings took the client's weather default",
                claimedNpc);
        }

        // One save commits the waivers, job changes, market events and queued cancellations made
        // on this context.
        await db.SaveChangesAsync(ct);

        return (waived, moved, expired);
    }

    async Task PrefetchTfrsAsync(CancellationToken ct)
    {
        if (_tfrSource is null || _tfrOptions is not { Enabled: true } o)
        {
            return;
        }
        // Skips the refresh when the last read is younger than 90% of RefreshMinutes, taking at
        // least one minute. With 10, the feed is reread only once the last read is 9 minutes old.
        if (_tfrSource.ReadUtc is { } read
            && Now - read < TimeSpan.FromMinutes(Math.Max(1, o.RefreshMinutes) * 0.9))
        {
            return;
        }
        await _tfrSource.RefreshAsync(ct);
    }

    async Task PostTfrNewsAsync(SaveDbContext db,
        List<AirportDisruption> opened, List<AirportDisruption> ended, CancellationToken ct)
    {
        if (_newswire is null || _options.News is not { Enabled: true } o)
        {
            return;
        }

        // TFR closures use TfrOptions.NewsWeight when TFR options exist, and otherwise the weather
        // closure weight.
        int weight = _tfrOptions?.NewsWeight ?? o.ClosedWeight;

        foreach (AirportDisruption d in opened)
        {
            string? region = await _board.RegionIdAsync(d.AirportIcao, ct);
            // Only closures get the headline kind; lesser restrictions are posted as detail.
            string kind = d.Kind == DisruptionKind.Closed
                ? "disruption.tfr" : "disruption.tfr.detail";
            // The key holds the NOTAM id, the kind and the start to the minute, so an escalation
            // under the same NOTAM produces a new string.
            await _newswire.PostAsync(db,
                NewsPost.Airport(d.AirportIcao, region, kind, d.Headline,
                    $"disruption.tfr:{d.AirportIcao}:{d.NotamId}:{d.Kind}:{d.StartedUtc:yyyyMMddHHmm}") with
                {
                    Tone = d.Kind == DisruptionKind.Closed ? "Bad" : "Warn",
                    UntilUtc = d.ExpectedEndUtc,
                    Weight = weight,
                }, ct);
        }
        // Only ended closures are announced; the end of a lesser restriction posts nothing.
        foreach (AirportDisruption d in ended.Where(h => h.Kind == DisruptionKind.Closed))
        {
            string? region = await _board.RegionIdAsync(d.AirportIcao, ct);
            await _newswire.PostAsync(db,
                NewsPost.Airport(d.AirportIcao, region, "disruption.tfr.reopened.detail",
                    d.Headline, $"disruption.tfr:{d.AirportIcao}:{d.NotamId}:{d.StartedUtc:yyyyMMddHHmm}:ended") with
                {
                    Tone = "Good", Weight = o.ReopenedWeight,
                }, ct);
        }
    }

    static void End(AirportDisruption d, DateTime now)
    {
        // The ripple is set to the end time itself, so an ended TFR row has no ripple left, and
        // the clean-up in CheckAsync deletes it seven days later.
        d.EndedUtc = now;
        d.RippleUntilUtc = now;
        // The headline becomes the reopening text, which the lists of ended headlines return.
        d.Headline = Tfrs.Reopened(d.AirportIcao, d.Cause);
    }

    /// <summary>
    /// The TFR half of the refresh: ends the TFR rows whose window has
    /// passed and, when the feed has been read, runs the TFR pass. A failure
    /// is logged and returns no headlines.
    /// </summary>
    async Task<IReadOnlyList<string>> TfrStepAsync(CancellationToken ct)
    {
        // With neither a feed nor options, there is nothing to end or read.
        if (_tfrSource is null && _tfrOptions is null)
        {
            return Array.Empty<string>();
        }
        DateTime now = Now;
        try
        {
            // Past rows are ended even when TFRs are disabled or the feed has never been read, so
            // rows already saved still close on time.
            IReadOnlyList<string> done = await EndPastTfrsAsync(now, ct);
            // The pass itself runs only when TFRs are enabled and the feed reports a read time.
            if (_tfrSource is null || _tfrOptions is not { Enabled: true } o
                || _tfrSource.ReadUtc is null)
            {
                return done;
            }
            return done.Concat(await TfrPassAsync(now, o, ct)).ToArray();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A failure leaves every TFR row as it is.
            _logger.LogWarning(ex, "The TFR pass failed; its rows stand until the next tick");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Ends the open TFR rows whose expected end has passed, posts their
    /// reopenings, and returns the headlines of the closures among them.
    /// </summary>
    async Task<IReadOnlyList<string>> EndPastTfrsAsync(DateTime now, CancellationToken ct)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Tracked, so the changes End makes are saved below. The <= test ends a row whose expected
        // end is exactly now.
        List<AirportDisruption> past = await db.AirportDisruptions
            .Where(d => d.EndedUtc == null && d.Source == "tfr"
                && d.ExpectedEndUtc <= now)
            .ToListAsync(ct);
        if (past.Count == 0)
        {
            return Array.Empty<string>();
        }
        foreach (AirportDisruption h in past)
        {
            End(h, now);
        }
        // The reopening posts go onto the same context before its save.
        await PostTfrNewsAsync(db, new List<AirportDisruption>(), past, ct);
        await db.SaveChangesAsync(ct);
        // Only closures produce headlines; lesser restrictions end here without one.
        return past.Where(d => d.Kind == DisruptionKind.Closed)
            .Select(d => d.Headline).ToList();
    }

    /// <summary>
    /// Records when each NOTAM without a published start was first seen, and
    /// forgets those that now have one or have left the feed.
    /// </summary>
    void NoteStartless(IReadOnlyList<TfrNotice> notices, DateTime now)
    {
        // A NOTAM counts as startless when any time window in any of its areas has no start.
        HashSet<string> startless = notices.Where(n => n.Areas.Any(a => a.Times.Any(t => t.From is null)))
            .Select(n => n.NotamId).ToHashSet(StringComparer.Ordinal);
        // Ids no longer startless, because they gained a start or left the feed, are forgotten
        // first. ToList copies the keys before the removals.
        foreach (string k in _tfrFirstSeen.Keys.Where(k => !startless.Contains(k)).ToList())
        {
            _tfrFirstSeen.TryRemove(k, out _);
        }
        foreach (string id in startless)
        {
            // TryAdd keeps the first sighting, so later passes do not reset the grace. Example:
            // first seen at 10:00 and still startless at 10:30, the entry stays at 10:00.
            _tfrFirstSeen.TryAdd(id, now);
        }
    }

    /// <summary>
    /// Reads the feed's effects on the watched airports into TFR rows, one
    /// per airport, ends those the feed no longer names, posts the news, and
    /// re-applies every open disruption when anything changed. Returns the
    /// headlines of the closures that opened or ended.
    /// </summary>
    internal async Task<IReadOnlyList<string>> TfrPassAsync(DateTime now, TfrOptions o, CancellationToken ct)
    {
        (IReadOnlyDictionary<string, DestinationAirport> usable, _) = await _board.AirportsAsync(ct);
        // Same runway rule as WatchedAsync, carrying positions for Tfrs.Effects.
        List<(string Icao, double Latitude, double Longitude)> watched = usable.Values
            .Where(a => a.LongestHardRunwayFt >= _options.MinRunwayFt)
            .Select(a => (a.Icao, a.Latitude, a.Longitude)).ToList();
        // The null-forgiving operator relies on TfrStepAsync having checked _tfrSource before
        // calling this.
        NoteStartless(_tfrSource!.Notices, now);
        // Effects are keyed without regard to case. ToDictionary throws if Tfrs.Effects returns
        // two effects for one airport.
        Dictionary<string, TfrEffect> effects = Tfrs.Effects(_tfrSource.Notices, watched, now, o,
            _tfrFirstSeen).ToDictionary(e => e.Icao, StringComparer.OrdinalIgnoreCase);
        // The feed counts as fresh when it was read within 2.5 times RefreshMinutes, taking at
        // least one minute. With 10, a read 25 minutes old is fresh and one 26 minutes old is not.
        bool fresh = _tfrSource.ReadUtc is { } r && now - r <= TimeSpan.FromMinutes(Math.Max(1, o.RefreshMinutes) * 2.5);

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        List<AirportDisruption> open = await db.AirportDisruptions
            .Where(d => d.EndedUtc == null && d.Source == "tfr").ToListAsync(ct);

        // Ends up holding one open TFR row per airport, keyed without regard to case.
        Dictionary<string, AirportDisruption> now_ = new(StringComparer.OrdinalIgnoreCase);
        List<AirportDisruption> opened = new(), ended = new();
        bool changed = false;
        // Uses the same order as Worst, so the closed or longest row for each airport is kept and
        // any duplicate is ended.
        foreach (AirportDisruption d in open.OrderByDescending(
            x => x.Kind == DisruptionKind.Closed).ThenByDescending(x => x.ExpectedEndUtc))
        {
            if (!now_.TryAdd(d.AirportIcao, d))
            {
                End(d, now);
                changed = true;
            }
        }
        foreach (TfrEffect e in effects.Values)
        {
            if (!now_.TryGetValue(e.Icao, out AirportDisruption? d))
            {
                // A new row takes the effect's start; the fields below fill it in together with
                // the existing rows.
                d = new AirportDisruption
                {
                    AirportIcao = e.Icao,
                    Source = "tfr",
                    StartedUtc = e.StartUtc,
                };
                db.AirportDisruptions.Add(d);
                opened.Add(d);
            }
            else if (d.Kind != e.Kind || Math.Abs((d.ExpectedEndUtc - e.EndUtc).TotalMinutes) >= 1
                || d.NotamId != e.NotamId)
            {
                // A change of kind, an end moved by a minute or more, or a different NOTAM
                // triggers a re-apply. Only an escalation to Closed is announced as an opening.
                // Example: an end moving from 14:00 to 14:00:30 is no change.
                changed = true;
                if (d.Kind != DisruptionKind.Closed && e.Kind == DisruptionKind.Closed)
                {
                    opened.Add(d);
                }
            }
            // Every current effect overwrites its row, even one judged unchanged, so LastSeenUtc
            // advances on every pass.
            d.NotamId = e.NotamId;
            d.Kind = e.Kind;
            d.Cause = e.Cause;
            d.Metar = $"FAA NOTAM {e.NotamId}";
            d.ExpectedEndUtc = e.EndUtc;
            d.LastSeenUtc = now;
            d.Headline = e.Headline;
        }
        // A row the feed no longer names ends only if the feed is fresh or its expected end has
        // passed, so a stale feed does not reopen airports early.
        foreach (AirportDisruption d in now_.Values.Where(d => !effects.ContainsKey(d.AirportIcao)))
        {
            if (fresh || now >= d.ExpectedEndUtc)
            {
                End(d, now);
                ended.Add(d);
            }
        }
        await PostTfrNewsAsync(db, opened, ended, ct);
        await db.SaveChangesAsync(ct);

        // The re-apply takes every open row, weather and TFR, one per airport, so trips and jobs
        // see a TFR change without waiting for the hourly weather check.
        if (opened.Count > 0 || ended.Count > 0 || changed)
        {
            List<AirportDisruption> all = await db.AirportDisruptions
                .Where(d => d.EndedUtc == null).ToListAsync(ct);
            await ApplyAsync(db, Worst(all).Values.ToList(), ct);
        }

        if (opened.Count + ended.Count > 0)
        {
            _logger.LogInformation(
                "TFRs: {Opened} opened, {Ended} ended, from {Notices} notices", opened.Count, ended.Count,
                _tfrSource.Notices.Count);
        }

        // Only closures report headlines. For an ended closure this is the reopening text set by
        // End.
        return opened.Concat(ended).Where(d => d.Kind == DisruptionKind.Closed)
            .Select(d => d.Headline).ToList();
    }

    internal static string DisruptionKey(AirportDisruption d)
    {
        // Built from the airport and the start to the minute, so two disruptions at one airport
        // starting in the same minute share a key.
        return $"disruption:{d.AirportIcao}:{d.StartedUtc:yyyyMMddHHmm}";
    }

    /// <summary>
    /// The closest open airport in the same country, with a long enough
    /// runway, within <paramref name="alternateNm"/> of the closed one and at
    /// least 20 nm from the other end of the leg.
    /// </summary>
    static Func<string, string, string?> NearestOpenFor(
        IReadOnlyDictionary<string, DestinationAirport> usable,
        IReadOnlyDictionary<string, AirportDisruption> byAirport,
        double minRunwayFt, double alternateNm)
    {
        // Returned as a function over the maps, so each trip can ask for an alternate without
        // rebuilding them.
        return (closedIcao, otherIcao) =>
        {
            // Returns null when either end is not a usable airport or the other end is null, so no
            // alternate is offered.
            if (!usable.TryGetValue(closedIcao, out DestinationAirport? there)
                || otherIcao is null || !usable.TryGetValue(otherIcao, out DestinationAirport? other))
            {
                return null;
            }
            // Candidates leave out both leg ends and every disrupted airport, share the closed
            // airport's country and have a long enough runway. With alternateNm 60, an airport 30
            // nm from the closure but 15 nm from the other end is rejected. Among the rest the
            // nearest wins, with ties broken by ordinal ICAO.
            return usable.Values
                .Where(a => a.Icao != closedIcao && a.Icao != otherIcao
                    && !byAirport.ContainsKey(a.Icao) && a.Country == there.Country
                    && a.LongestHardRunwayFt >= minRunwayFt)
                .Select(a => (a.Icao,
                    Near: GeoMath.DistanceNm(there.Latitude, there.Longitude, a.Latitude, a.Longitude),
                    Long: GeoMath.DistanceNm(other.Latitude, other.Longitude, a.Latitude, a.Longitude)))
                .Where(x => x.Near <= alternateNm && x.Long >= 20)
                .OrderBy(x => x.Near).ThenBy(x => x.Icao, StringComparer.Ordinal)
                .Select(x => x.Icao).FirstOrDefault();
        };
    }

    /// <summary>
    /// Queues a cancellation for each booked client trip through a closed
    /// airport that has no way round the closure.
    /// </summary>
    async Task<int> CallOffNoWayRoundAsync(SaveDbContext db,
        IReadOnlyDictionary<string, AirportDisruption> byAirport,
        IReadOnlyDictionary<string, AirportDisruption> anyClosed,
        CancellationToken ct)
    {
        HappeningOptions? o = _happenings;
        // Runs only with happenings enabled, weather choice enabled, client cancels enabled and at
        // least one closure.
        if (o is null || !o.Enabled || o.WeatherChoice is not { Enabled: true } w
            || _clientCancels is not { Enabled: true } || byAirport.Count == 0)
        {
            return 0;
        }

        List<string> icaos = [.. byAirport.Keys];
        // Selects ad-tender client trips across all companies that are pending or accepted, not
        // freelance and not under a contract, with origin or destination at a closure.
        List<Trip> trips = await db.Trips.IgnoreQueryFilters(["Company"])
            .Include(t => t.Legs)
            .Where(t => (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                && t.ClientId != null && !t.IsFreelance
                && t.ContractId == null && t.TenderKind == TenderKind.None
                && (icaos.Contains(t.OriginIcao) || icaos.Contains(t.DestinationIcao)))
            .ToListAsync(ct);
        if (trips.Count == 0)
        {
            return 0;
        }

        (IReadOnlyDictionary<string, DestinationAirport> usable, _) =
            await _board.AirportsAsync(ct);
        Func<string, string, string?> nearest = DisruptionService.NearestOpenFor(
            usable, anyClosed, _options.MinRunwayFt, w.AlternateNm);

        int queued = 0;
        foreach (Trip trip in trips)
        {
            // The agenda entry is read with one query per trip; a trip without one passes null.
            Guid? aid = trip.AgendaEntryId;
            ClientAgendaEntry? entry = aid is { } eid
                ? await db.ClientAgendaEntries.AsNoTracking().FirstOrDefaultAsync(
                    e => e.Id == eid, ct)
                : null;
            // A trip is counted only when NoWayRound returns a value and Queue returns true;
            // either failing skips it.
            if (WeatherChoices.NoWayRound(trip, byAirport, Now, w, entry, nearest) is null
                || !ClientCancels.Queue(trip, "closure", Now))
            {
                continue;
            }
            queued++;
        }
        return queued;
    }

    /// <summary>
    /// Lets each accepted NPC booking through a closed airport take its
    /// client's weather default.
    /// </summary>
    async Task<int> ApplyNpcBookingsAsync(SaveDbContext db,
        IReadOnlyDictionary<string, AirportDisruption> byAirport,
        IReadOnlyDictionary<string, AirportDisruption> anyClosed,
        CancellationToken ct)
    {
        HappeningOptions? o = _happenings;
        // Unlike the call-off path, this one does not require client cancel options.
        if (o is null || !o.Enabled || o.WeatherChoice is not { Enabled: true } w
            || byAirport.Count == 0)
        {
            return 0;
        }

        List<string> icaos = [.. byAirport.Keys];
        // Selects accepted operator bookings that are not freelance and not lifted for another
        // company. Unlike the call-off query, this one keeps the query filters.
        List<Trip> trips = await db.Trips
            .Where(t => t.Status == TripStatus.Accepted
                && t.OperatorId != null && !t.IsFreelance
                && t.LiftForCompanyId == null
                && (icaos.Contains(t.OriginIcao) || icaos.Contains(t.DestinationIcao)))
            .ToListAsync(ct);
        if (trips.Count == 0)
        {
            return 0;
        }

        (IReadOnlyDictionary<string, DestinationAirport> usable, _) =
            await _board.AirportsAsync(ct);
        // Agenda entries are loaded here in one query rather than one per trip.
        List<Guid> entryIds = trips.Where(t => t.AgendaEntryId != null)
            .Select(t => t.AgendaEntryId!.Value).ToList();
        Dictionary<Guid, ClientAgendaEntry> entries = entryIds.Count == 0
            ? new Dictionary<Guid, ClientAgendaEntry>()
            : await db.ClientAgendaEntries.AsNoTracking()
                .Where(e => entryIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, ct);
        Func<string, string, string?> nearest = DisruptionService.NearestOpenFor(
            usable, anyClosed, _options.MinRunwayFt, w.AlternateNm);

        int accepted = 0;
        foreach (Trip trip in trips)
        {
            ClientAgendaEntry? entry = trip.AgendaEntryId is { } eid
                ? entries.GetValueOrDefault(eid)
                : null;
            // A non-null result is the line that gets logged, and it counts as one booking taking
            // the default.
            if (WeatherChoices.TakeDefaultForBooking(trip, byAirport, Now, w, entry, nearest) is { } what)
            {
                _logger.LogInformation("Disruptions: {Said}", what);
                accepted++;
            }
        }
        return accepted;
    }
}
