/*
 * Adds event-crowd surcharges to awaiting charter jobs, answers which crowd is at an airport, and
 * lists which event waves are due. EventsAsync is the shared source: it reads events from the
 * EventStore over a window around today, keeps those with an airport and a tier the crowd options
 * price, and caches that list for an hour. AtAsync, WavesDueAsync and PriceOpenJobsAsync all read
 * through that cache. PriceOpenJobsAsync first works out each trip's extra fee from an untracked
 * projection, then reloads the matching trips as tracked entities, applies the fee, logs market
 * changes, posts crowd news and saves everything in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.News;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Real-world crowds at the runway end: an event fills the event airport's ramps, and every stop
/// there is worth more while the crowd is on — handling fees multiplied, a fuel surcharge on top
/// (Core's <see cref="EventCrowds"/> rule).
///
/// One source of truth (<see cref="EventStore"/> feeds, cached an hour):
/// <list type="bullet">
/// <item><description>
/// <b>Open jobs.</b> <see cref="PriceOpenJobsAsync"/> is the engine tick's pass — every awaiting
/// job with a stop in a crowd pays the surge on top of its fees. The whole pass is one save.
/// </description></item>
/// <item><description>
/// <b>The current wave.</b> <see cref="WavesDueAsync"/> answers which events' waves are due and
/// how far out the crowd reaches.
/// </description></item>
/// <item><description>
/// <b>A single stop.</b> <see cref="AtAsync"/> answers which crowd, if any, is at an airport at a
/// given time.
/// </description></item>
/// </list>
/// </summary>
public sealed class EventCrowdService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly EventStore _events;
    private readonly EventOptions _eventOptions;
    private readonly DisruptionOptions _options;
    private readonly EconomyOptions _economy;
    private readonly TimeProvider _time;
    private readonly ILogger<EventCrowdService> _logger;
    /// <summary>
    /// The market log, newswire and service provider are optional; when null, the pricing pass
    /// skips market logging, crowd posts or the region lookup respectively.
    /// </summary>
    private readonly MarketEventLog? _marketEvents;
    private readonly Newswire? _newswire;
    private readonly IServiceProvider? _services;
    /// <summary>
    /// The whole cache is replaced by one assignment, and volatile makes the new reference visible
    /// to other threads; with no lock, two callers that both find it stale each load, and the later
    /// assignment stands.
    /// </summary>
    private volatile Loaded? _loaded;

    public EventCrowdService(
        IDbContextFactory<SaveDbContext> saveFactory,
        EventStore events,
        EventOptions eventOptions,
        DisruptionOptions options,
        EconomyOptions economy,
        TimeProvider time,
        ILogger<EventCrowdService> logger,
        MarketEventLog? marketEvents = null,
        Newswire? newswire = null,
        IServiceProvider? services = null)
    {
        _saveFactory = saveFactory;
        _events = events;
        _eventOptions = eventOptions;
        _options = options;
        _economy = economy;
        _time = time;
        _logger = logger;
        _marketEvents = marketEvents;
        _newswire = newswire;
        _services = services;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;
    private EventCrowdOptions O => _options.Events;

    /// <summary>The feature's switches.</summary>
    public EventCrowdOptions Options => O;

    /// <summary>The disruption news switches the crowd notices post under.</summary>
    public DisruptionNewsOptions News => _options.News;

    /// <summary>
    /// An empty ByTier map means no tier can draw a crowd, so the feature counts as off even when
    /// enabled.
    /// </summary>
    private bool On => _options.Enabled && O.ByTier.Count > 0;

    /// <summary>
    /// The crowd at <c>icao</c> while <paramref name="atUtc"/> falls inside the event's window —
    /// null when the feature is off, no airport is given, or nothing's on.
    /// </summary>
    public async Task<EventCrowd?> AtAsync(string? icao, DateTime atUtc, CancellationToken ct = default)
    {
        if (!On || icao is null)
        {
            return null;
        }

        // Reads the cached event list, so a call normally costs no store query within the hour.
        return EventCrowds.At(icao, atUtc, await EventsAsync(ct), _eventOptions, O);
    }

    public async Task<IReadOnlyList<RealEvent>> EventsAsync(CancellationToken ct = default)
    {
        if (!On)
        {
            return [];
        }

        // Cache holds for strictly under an hour: loaded at 10:00, a call at 10:59 reuses it and
        // one at 11:00 reloads.
        if (_loaded is { } loaded && (Now - loaded.AtUtc).TotalHours < 1)
        {
            return loaded.Events;
        }

        // Only what can crowd an airport matters: an event with an airport and a tier the crowd options price.
        var horizon = DateOnly.FromDateTime(Now);
        // The window reaches back ceil(DaysAfter) plus 14 days, so events that started earlier but
        // are still crowding are kept; with DaysAfter 1.5 it starts 16 days ago and ends 60 days
        // ahead.
        var all = await _events.ListAsync(horizon.AddDays(-(int)Math.Ceiling(O.DaysAfter) - 14), horizon.AddDays(60), ct);
        var crowded = all
            .Where(e => e.AirportIcao is not null && EventRules.Tier(e, _eventOptions) is { } t && O.ByTier.ContainsKey(t.Name))
            .ToList();
        // An empty result is cached too, so a quiet period does not query the store on every call
        // for an hour.
        _loaded = new Loaded(Now, crowded);
        return crowded;
    }

    /// <summary>
    /// Posts each crowd's notice on the newswire at its airport: the stop-fee multiplier, any fuel
    /// surcharge, and the day the crowd lifts.
    /// </summary>
    private async Task PostCrowdsAsync(SaveDbContext db, IReadOnlyList<RealEvent> crowded, CancellationToken ct)
    {
        // No posts when no newswire was supplied or news is missing or disabled.
        if (_newswire is null || _options.News is not { Enabled: true } news)
        {
            return;
        }

        foreach (var e in crowded)
        {
            // Checking this one event at the current time yields null outside its crowd window, so
            // only crowds on right now are posted.
            var crowd = EventCrowds.At(e.AirportIcao!, Now, [e], _eventOptions, O);
            if (crowd is null) { continue; }
            var (_, until) = EventCrowds.Span(e, O);
            // Invariant formatting: a multiplier of 1.5 reads "×1.5" and 2.0 reads "×2"; the fuel
            // clause is added only when the surcharge is positive.
            var body = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{crowd.Name} fills the ramps at {e.AirportIcao}: stop fees ×{crowd.Rules.FeeMultiplier:0.#}")
                + (crowd.Rules.FuelSurchargeUsd > 0m
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $", fuel +${crowd.Rules.FuelSurchargeUsd:0.00} a gallon")
                    : "")
                + " until " + until.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture);
            // The region comes from CharterBoardService resolved through the provider; when the
            // provider or service is absent the post has a null region.
            var regionService = _services?.GetService(typeof(CharterBoardService)) as CharterBoardService;
            string? region = regionService is not null ? await regionService.RegionIdAsync(e.AirportIcao!, ct) : null;
            // The key pairs the post with the event's id, and the post carries the crowd's end as
            // its until time.
            await _newswire.PostAsync(db, NewsPost.Airport(e.AirportIcao!, region, "event.crowd", body,
                "event.crowd:" + e.Id) with
            {
                Tone = "Warn",
                UntilUtc = until,
                Weight = news.CrowdWeight
            }, ct);
        }
    }

    /// <summary>
    /// Events whose wave is due and how far out the crowd reaches (their tier's reach).
    /// </summary>
    public async Task<IReadOnlyList<(RealEvent Event, double ReachNm)>> WavesDueAsync(CancellationToken ct = default)
    {
        // Taken once so every event is judged against the same instant.
        var now = Now;
        // A tier without a reach maps to 0 and is dropped by the next filter.
        return (await EventsAsync(ct))
            .Where(e => EventCrowds.WaveDue(e, now, O))
            .Select(e => (e, tier: EventRules.Tier(e, _eventOptions)?.ReachNm ?? 0))
            .Where(w => w.tier > 0)
            .ToList();
    }

    /// <summary>
    /// The engine tick's open-jobs pass: the stops of every awaiting job that fall in an event
    /// crowd pay the crowd's handling fee on top — one save, the priced trips rebalanced, and the
    /// crowds' notices posted.
    /// </summary>
    public async Task<int> PriceOpenJobsAsync(CancellationToken ct = default)
    {
        if (!On)
        {
            return 0;
        }

        var crowded = await EventsAsync(ct);
        if (crowded.Count == 0)
        {
            return 0;
        }
        // Distinct event airports used for the SQL origin and destination filter.
        var airports = crowded.Select(e => e.AirportIcao!).Distinct().ToList();

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Open = awaiting and not yet surcharged. Filter in SQL by either end being an event
        // airport or an itinerary whose stops may be, then settle in memory.
        var candidates = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Booked
                        && t.EventFees == 0m
                        && (airports.Contains(t.OriginIcao) || airports.Contains(t.DestinationIcao)
                            || t.ItineraryJson != null))
            .Select(t => new Trip
            {
                Id = t.Id,
                OriginIcao = t.OriginIcao,
                DestinationIcao = t.DestinationIcao,
                ItineraryJson = t.ItineraryJson,
                MinClass = t.MinClass,
                DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                DepartureWindowEndUtc = t.DepartureWindowEndUtc,
                DistanceNm = t.DistanceNm,
                EstimatedBlockHours = t.EstimatedBlockHours,
                Price = t.Price,
                StandbyAmount = t.StandbyAmount,
            })
            .ToListAsync(ct);

        // Crowd per job: every crowded stop adds its surge; the first crowd found names it.
        var feeOfCrowd = new Dictionary<Guid, (decimal Extra, EventCrowd Crowd)>();
        foreach (var trip in candidates)
        {
            // Each crowded stop adds the crowd-priced fee minus the base fee: base 400 priced to
            // 600 adds 200, and two such stops add 400.
            var fee = _economy.FeesFor(trip.MinClass);
            decimal extra = 0m;
            EventCrowd? named = null;
            void Consider(string icao, DateTime at)
            {
                var c = EventCrowds.At(icao, at, crowded, _eventOptions, O);
                if (c is null) { return; }
                extra += EventCrowds.Fee(fee, c) - fee;
                // The first crowd met names the surcharge; later crowds only add to the amount.
                named ??= c;
            }
            var legs = Itinerary.Of(trip);
            // The origin is judged at the departure window start; each leg's destination at the
            // window end plus its block hours.
            Consider(legs[0].FromIcao, legs[0].WindowStartUtc);
            foreach (var leg in legs)
            {
                Consider(leg.ToIcao, leg.WindowEndUtc.AddHours(leg.BlockHours));
            }
            // Trips with no crowded stop get no entry and are left untouched.
            if (extra > 0m)
            {
                feeOfCrowd[trip.Id] = (extra, named!);
            }
        }

        var changes = new MarketEventLog.Changes();
        var priced = 0;
        var ids = feeOfCrowd.Keys.ToList();
        // Tracked reload repeats the Awaiting and EventFees checks, so a trip changed since the
        // first query is skipped; no ids means no query.
        var full = ids.Count == 0 ? [] : await db.Trips.Where(t => ids.Contains(t.Id)
            && t.Status == TripStatus.Booked
            && t.EventFees == 0m).ToListAsync(ct);
        foreach (var trip in full)
        {
            var (extra, crowd) = feeOfCrowd[trip.Id];
            // A non-zero EventFees keeps this trip out of every later pass, so the surcharge is
            // applied once.
            trip.EventFees = extra;
            trip.EventFeesFor = crowd.Name;
            trip.Fees += extra;
            trip.Price += extra;
            // Fees and Price both rise by the extra before the itinerary is rebalanced against the
            // new totals.
            Itinerary.Balance(trip);
            // Records a change for the trip's region in the market log batch.
            changes.Posted(trip.RegionId);
            priced++;
        }
        _marketEvents?.Add(db, changes, Now);
        await PostCrowdsAsync(db, crowded, ct);
        // Market log entries, crowd posts and repriced trips are written by this single save.
        await db.SaveChangesAsync(ct);
        if (priced > 0)
        {
            _logger.LogInformation("Event crowds: {Count} open jobs took their event airports' fees", priced);
        }
        // The count is of trips surcharged in this pass, not of crowds found.
        return priced;
    }

    /// <summary>
    /// Cache entry: load time and the filtered events.
    /// </summary>
    private sealed record Loaded(DateTime AtUtc, IReadOnlyList<RealEvent> Events);
}
