/*
 * Follows one watched leg at a time from sim samples and, on a single ordered worker thread, reads
 * the leg from the trip service, looks up the arrival stand and hands the result to a ramp link
 * and stand marshaller built on first need. Sampled picks, from the flight phase and the distance
 * to a point, which one-time read to post. Post queues each read on OneThread and joins it to the
 * Idle chain. A LegWatch carries every per-leg fact and one-shot flag, and queued work first
 * checks that its watch is still the current one, so replacing or clearing the watch turns old
 * work into a no-op.
 */
namespace BelveRo.App;

using Microsoft.Extensions.Logging;
using BelveRo.App.Ramp;
using BelveRo.Contracts;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;

/// <summary>
/// The agent's ground link: while a leg is watched, it looks up the
/// arrival stand on the way in and after the touchdown, and hands the
/// result to the stand marshaller. All stand work runs in order on a
/// thread of its own.
/// </summary>
internal sealed class AgentStand : IAsyncDisposable
{
    /// <summary>
    /// Least gap between re-reads of a leg that has no point yet; LegWatch.RetryDue adds it to the
    /// time of the last read.
    /// </summary>
    internal static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(1);

    private readonly IStandGate _gate;
    private readonly FacilityOptions _options;
    private readonly Func<IRampLink> _makeLink;
    private readonly Func<IRampLink, StandMarshaller> _makeMarshaller;
    private readonly Func<string, AircraftClass?, double> _lengthOf;
    private readonly ILoggerFactory _logs;
    private readonly ILogger _logger;
    /// <summary>
    /// Work posted through Post, and the stop in DisposeAsync, run on this thread one after another
    /// in posting order.
    /// </summary>
    private readonly OneThread _thread;

    /// <summary>
    /// Set by Use; until then LegAsync and StandsOf return null, so every read ends without effect.
    /// </summary>
    private volatile Services? _services;
    /// <summary>
    /// Replaced by Watch and cleared by Ended and DisposeAsync; queued work compares its own watch
    /// to this one by reference to learn whether it is stale.
    /// </summary>
    private LegWatch? _watch;
    /// <summary>
    /// Built by PartsNow and set back to null by RestNowAsync; writes happen under _partsGate.
    /// </summary>
    private Parts? _parts;
    /// <summary>
    /// Null until Connection is first called; replayed to a marshaller built later.
    /// </summary>
    private bool? _connected;
    private readonly Lock _partsGate = new();
    /// <summary>
    /// The look in progress, if any; LookOnceAsync waits on it so two looks never overlap.
    /// </summary>
    private Task? _look;

    // The chain of posted work, readable from another thread.
    private Task _all = Task.CompletedTask;
    private readonly Lock _allGate = new();

    /// <param name="lengthOf">
    /// Maps the arriving aircraft's type name (or its class when there is
    /// no name) to its length.
    /// </param>
    public AgentStand(
        IStandGate gate, FacilityOptions options,
        Func<IRampLink> makeLink,
        Func<IRampLink, StandMarshaller> makeMarshaller,
        Func<string, AircraftClass?, double> lengthOf,
        ILoggerFactory logs)
    {
        _gate = gate;
        _options = options;
        _makeLink = makeLink;
        _makeMarshaller = makeMarshaller;
        _lengthOf = lengthOf;
        _logs = logs;
        _logger = logs.CreateLogger("Stand");
        _thread = new OneThread("Stand", _logger);
        // By default the switch is written off in the player settings; the property can be
        // replaced.
        SaveMarshallerOff = SavedOff;
    }

    /// <summary>
    /// What the pilot is told: a title and a text.
    /// </summary>
    public event Action<string, string>? Said;

    /// <summary>Stores the marshaller's switch off; tells whether it could
    /// be saved.</summary>
    internal Func<bool> SaveMarshallerOff { get; set; }

    /// <summary>
    /// The chain of every stand work item posted so far.
    /// </summary>
    internal Task Idle { get { lock (_allGate) return _all; } }

    /// <summary>
    /// The services the stand reads use.
    /// </summary>
    public void Use(ITripService trips, IAirportService airports, IOperatorService operators)
    {
        // A StandService already made for a watch keeps the services it was built with; only later
        // watches get these.
        _services = new Services(trips, airports, operators);
    }

    /// <summary>
    /// The leg that is watched (<see langword="null"/> when there is none);
    /// a new leg gets its first read at once.
    /// </summary>
    public void Watch(Guid? legId)
    {
        // Every call makes a fresh LegWatch, even for the same id, so the one-shot flags start
        // over and work queued for the previous watch becomes stale.
        LegWatch? watch = legId is { } id ? new LegWatch(id) : null;
        Volatile.Write(ref _watch, watch);
        if (watch is not null)
        {
            Post(() => BeginAsync(watch), "the leg's first read");
        }
    }

    /// <summary>
    /// One sim sample, weighed by the tracker's phase.
    /// </summary>
    public void Sampled(SimSample sample, FlightTracker tracker)
        => Sampled(sample, tracker.Phase);

    // A sample by its phase, so the same path serves for a test.
    internal void Sampled(SimSample sample, FlightPhase phase)
    {
        LegWatch? watch;

        try
        {
            watch = Volatile.Read(ref _watch);

            if (watch is null)
            {
                return;
            }

            // Arrived, then touchdown or rollout, then the airborne case are tested in that order,
            // and each branch returns, so one sample posts at most one item.
            if (phase == FlightPhase.Parked)
            {
                // Block-in, once per watch.
                if (watch.Parked())
                {
                    // Parked() is true on its first call only, so later Arrived samples post
                    // nothing.
                    Post(() => ParkedAsync(watch, sample.Latitude, sample.Longitude), "block-in");
                }

                return;
            }

            if (phase is FlightPhase.Landed)
            {
                // The arrival is read once after the touchdown as well.
                if (!watch.LandedDone && _gate.On && watch.Landed())
                {
                    Post(() => LookOnceAsync(watch, landed: true), "the look after the touchdown");
                }

                return;
            }

            // Any other sample on the ground, or any sample after the near read was taken, is
            // ignored.
            if (sample.OnGround || watch.NearDone)
            {
                return;
            }

            // The point comes from the stand service for the destination when it has one,
            // otherwise from the stored stand.
            string? icao = watch.Icao;
            (double Lat, double Lon)? point = icao is null ? null : watch.Stands?.PointOf(icao);
            Spot? spot = point switch
            {
                (double lat, double lon) => new Spot(lat, lon),
                null => watch.Point,
            };

            if (spot is null)
            {
                // No point to measure from yet: the leg is read again, at
                // most once a minute.
                if (watch.RetryDue(sample.WallUtc) && _gate.On)
                {
                    Post(() => BeginAsync(watch), "the leg read again");
                }

                return;
            }

            // Example: with RecheckNm at 30, the first sample within 30 nm of the point posts the
            // look; as after touchdown, Near() is taken only once the gate is on.
            if (GeoMath.DistanceNm(sample.Latitude, sample.Longitude, spot.Lat, spot.Lon) <= _options.Stands.RecheckNm
                && _gate.On && watch.Near())
            {
                Post(() => LookOnceAsync(watch, landed: false), "the look on the way in");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged at debug level, so the sample feed carries on.
            _logger.LogDebug(ex, "The stand's watch failed on a sample");
        }
    }

    /// <summary>
    /// The leg is over: the marshaller's leg is marked parked, or gone.
    /// </summary>
    public void Ended(bool parked)
    {
        // Exchange makes a second Ended, or one after DisposeAsync, do nothing; clearing the watch
        // also turns reads still queued stale.
        if (Interlocked.Exchange(ref _watch, null) is null)
        {
            return;
        }

        Post(() =>
        {
            // With no parts built, or no leg held by the marshaller, nothing is done.
            StandMarshaller? marshaller = Volatile.Read(ref _parts)?.Marshaller;

            if (marshaller?.LegId is { } legId)
            {
                if (parked)
                {
                    marshaller.Parked(legId);
                }
                else
                {
                    marshaller.Gone();
                }
            }

            return Task.CompletedTask;
        }, "the flight's end");
    }

    /// <summary>
    /// The simulator's connection state, passed on to the marshaller (and
    /// kept for one made later).
    /// </summary>
    public void Connection(bool connected, bool closedBySim)
    {
        // The lock keeps PartsNow from building a marshaller between this store and the check
        // below and so missing this state.
        using var _ = _partsGate.EnterScope();
        _connected = connected;

        Parts? parts = _parts;

        if (parts is null)
        {
            return;
        }

        // Called on the caller's thread rather than posted.
        parts.Marshaller.Connection(connected, closedBySim);
    }

    /// <summary>
    /// Stops this process's ground link, after the work already posted.
    /// </summary>
    public void Rest()
    {
        if (Volatile.Read(ref _parts) is null)
        {
            return;
        }

        // The stop is queued behind earlier work rather than run at once.
        Post(RestNowAsync, "the ground link's stop");
    }

    /// <summary>
    /// Stops the ground link and the stand's thread.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // With the watch cleared, every queued read returns at its Current check, so the queue
        // drains quickly before the stop.
        Volatile.Write(ref _watch, null);

        try
        {
            // The stop runs on the worker after the work already queued; the wait is capped at 10
            // s.
            await _thread.Run(RestNowAsync).WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            _logger.LogWarning("The ground link wasn't stopped within 10 s as the agent closed: its copy ends with the agent");
        }

        _thread.Dispose();
    }

    private async Task BeginAsync(LegWatch watch)
    {
        // Stale when the watch was replaced or cleared after this was posted.
        if (!Current(watch))
        {
            return;
        }

        StandMarshaller? marshaller = Volatile.Read(ref _parts)?.Marshaller;

        // A marshaller still holding another leg, or running while the gate is off, releases its
        // bay before the new leg is read.
        if (marshaller?.LegId is { } legId)
        {
            if (legId != watch.LegId || !_gate.On)
            {
                // Another leg (or the switch went off): the marshaller's
                // bay goes free.
                marshaller.Gone();
            }
        }

        if (!_gate.On || await LegAsync(watch) is not { } leg)
        {
            return;
        }

        // A stored stand at the leg's destination skips only this first look; the look on the way
        // in and the one after touchdown still happen.
        if (ChosenStand.FromJson(leg.ArrivalStandJson) is { } stand && stand.IsAt(leg.ToIcao))
        {
            // Already chosen for this arrival.
            return;
        }

        await LookOnceAsync(watch, landed: false);
    }

    // The reads never overlap: each waits for the one before it.
    private async Task LookOnceAsync(LegWatch watch, bool landed)
    {
        // A loop rather than one await, because _look may hold a newer look by the time the
        // earlier one finishes.
        while (_look is { IsCompleted: false } earlier)
        {
            await earlier;
        }

        // Checked again after the wait, since the watch may have changed meanwhile.
        if (!Current(watch))
        {
            return;
        }

        // Stored before it is awaited, so the next LookOnceAsync finds it.
        await (_look = LookAsync(watch, landed));
    }

    private async Task LookAsync(LegWatch watch, bool landed)
    {
        try
        {
            if (!_gate.On || await LegAsync(watch) is not { } leg)
            {
                return;
            }

            // On a watch's first look this builds the stand service and, through PartsNow, the
            // link and marshaller.
            StandService? stands = StandsOf(watch);

            if (stands is null)
            {
                return;
            }

            StandLook got = await stands.LookAsync(leg, watch.Class);

            // A result arriving for a replaced watch is dropped.
            if (!Current(watch))
            {
                return;
            }

            StandChoice? choice = got.Choice;

            if (choice is not null)
            {
                // Keeps the full row set, or failing that the choice's rows, for NeighboursOf.
                watch.All = choice.All ?? choice.Rows;

                if (choice.Moved is { } moved)
                {
                    _logger.LogInformation("The stand at {Icao} moved: {Moved}", leg.ToIcao, moved);
                    // Only a moved stand is said to the pilot; a first choice is only logged.
                    Said?.Invoke($"Your stand at {leg.ToIcao} moved", $"{moved}.");
                }
                else if (choice.Chosen is { } stand)
                {
                    _logger.LogInformation("The stand at {Icao}: {Stand}", leg.ToIcao, stand.Label);
                }
            }
            else
            {
                _logger.LogInformation("No stand at {Icao} this time ({Miss})", leg.ToIcao, got.Miss);
            }

            // The stand stored for the leg's own destination.
            ChosenStand? stored = ChosenStand.FromJson(leg.ArrivalStandJson);
            // A stored stand counts only when it is at the leg's destination.
            ChosenStand? landing = stored is not null && stored.IsAt(leg.ToIcao) ? stored : null;

            if (landing is not null)
            {
                // Set only the first time, so a later stand does not shift the measuring point.
                watch.Point ??= new Spot(landing.Latitude, landing.Longitude);

                // After the touchdown the marshaller is told the arrival,
                // with the other stands around it.
                if (landed)
                {
                    // Only the look after touchdown gives the arrival to the marshaller, with the
                    // length and its source taken from the type read once in LegAsync.
                    await PartsNow().Marshaller.ArriveAsync(
                        leg.Id, landing, NeighboursOf(watch, landing),
                        false, LengthOf(watch), watch.Class, LengthFrom(watch));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The stand's look at the arrival failed");
        }
    }

    private Task ParkedAsync(LegWatch watch, double lat, double lon)
    {
        // The marshaller, if built, is told where the aircraft stopped whatever the gate state;
        // the log below needs the gate on and a stored stand at the destination.
        Volatile.Read(ref _parts)?.Marshaller.Parked(watch.LegId, lat, lon);

        if (_gate.On && watch.Leg is { } leg
            && ChosenStand.FromJson(leg.ArrivalStandJson) is { } stand
            && stand.IsAt(leg.ToIcao))
        {
            _logger.LogInformation("{Icao}: {Parked}",
                leg.ToIcao,
                StandPicker.ParkedText(stand, lat, lon));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The watched leg, if it is still the active trip's leg in progress;
    /// reads the aircraft's class and type once along the way.
    /// </summary>
    private async Task<TripLeg?> LegAsync(LegWatch watch)
    {
        Services? services = _services;

        if (services is null)
        {
            return null;
        }

        Trip? trip;

        try
        {
            trip = await services.Trips.GetActiveTripAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformation("The stand: the trip in hand couldn't be read ({Reason})", ex.Message);
            return null;
        }

        // A leg is returned only when the trip is active, not freelance and not diverted, and its
        // next leg is in progress and is the watched one.
        if (trip is null || trip.IsFreelance || trip.DivertedAtIcao is not null
            || TripRules.NextLeg(trip) is not { Status: LegStatus.Dispatched } leg
            || leg.Id != watch.LegId)
        {
            return null;
        }

        // Each successful read refreshes the leg and destination that Sampled and ParkedAsync use.
        watch.Leg = leg;
        watch.Icao = leg.ToIcao;

        // The point nearness is measured from: the stored stand's.
        if (ChosenStand.FromJson(leg.ArrivalStandJson) is { } stand && stand.IsAt(leg.ToIcao))
        {
            watch.Point ??= new Spot(stand.Latitude, stand.Longitude);
        }

        // Class and type are taken once per watch; a failed read, or one for another leg, is tried
        // again on the next LegAsync.
        if (!watch.Typed)
        {
            try
            {
                AircraftReadiness? readiness = await services.Trips.ReadinessAsync();

                if (readiness?.LegId == leg.Id)
                {
                    // Class and type from the same reading.
                    (watch.Class, watch.TypeName) = (readiness.Class, readiness.TypeName);
                    watch.Typed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("The stand: the aircraft's readiness couldn't be read ({Reason})", ex.Message);
            }
        }

        return leg;
    }

    private StandService? StandsOf(LegWatch watch)
    {
        if (watch.Stands is { } made)
        {
            return made;
        }

        Services? services = _services;

        if (services is null)
        {
            return null;
        }

        // Stored on the watch so the whole leg uses one service.
        return watch.Stands = new StandService(
            PartsNow().Link, services.Airports, services.Trips, _options, _gate,
            _logs.CreateLogger<StandService>(), services.Operators);
    }

    // Makes the link and its marshaller once, and keeps them.
    private Parts PartsNow()
    {
        lock (_partsGate)
        {
            if (_parts is { } made)
            {
                return made;
            }

            // Both factories run under the lock, so callers racing here get the same pair.
            IRampLink link = _makeLink();
            StandMarshaller marshaller = _makeMarshaller(link);
            // Wired before any use, so a marshaller that switches itself off reaches TurnedOff.
            marshaller.TurnedOff = TurnedOff;

            if (_connected is { } was)
            {
                // closedBySim isn't kept, so false is replayed with the last state.
                marshaller.Connection(was, false);
            }

            return _parts = new Parts(link, marshaller);
        }
    }

    private async Task RestNowAsync()
    {
        Parts? parts;

        // Taken out under the lock, so Connection no longer reaches the old marshaller and the
        // next PartsNow builds a fresh pair.
        lock (_partsGate)
        {
            parts = _parts;
            _parts = null;
        }

        if (parts is null)
        {
            return;
        }

        // The watch's stand service holds the old link, so the next look builds one on a fresh link.
        if (Volatile.Read(ref _watch) is { } watch)
        {
            watch.Stands = null;
        }

        // The bay is released before the link goes away.
        parts.Marshaller.Gone();

        _logger.LogInformation("The agent's ground link stops: Charter Inc is open, or the agent closes");

        if (parts.Link is IDisposable link)
        {
            // Disposal runs on the thread pool and is awaited before the stop counts as done.
            await Task.Run(link.Dispose);
        }
    }

    /// <summary>
    /// Every remembered row except the chosen stand, as its point and radius, marked taken when the
    /// row isn't free.
    /// </summary>
    private static List<StandNeighbour> NeighboursOf(LegWatch watch, ChosenStand stand)
        => [.. watch.All.Where(r => !StandService.Same(r, stand))
            .Select(r => new StandNeighbour(r.Stand.Latitude, r.Stand.Longitude, r.Stand.RadiusM, !r.Free))];

    // The aircraft's length by its type name (or its class when there is
    // no name); none when neither is known.
    private double? LengthOf(LegWatch watch)
    {
        // An empty type name counts as none; with only the class known, lengthOf gets a null name
        // and the class, and with neither known the result is null.
        string? type = watch.TypeName is { Length: > 0 } name ? name : null;
        return type is not null || watch.Class is not null
            ? _lengthOf(type!, watch.Class)
            : null;
    }

    // What the length was taken from: the type's name, else the class.
    private static string? LengthFrom(LegWatch watch)
        => watch.TypeName is { Length: > 0 } ? watch.TypeName
            : watch.Class is { } cls ? $"the {cls} class"
            : null;

    // The marshaller switched itself off: the switch is saved off and the
    // pilot is told.
    private void TurnedOff(string reason)
    {
        // Saved first, so the text can say whether the save worked.
        bool saved = SaveMarshallerOff();
        Said?.Invoke(
            "The marshaller turned itself off",
            $"{reason}{(saved ? ". Charter Inc's Settings, Connections turns it on again." : ". Off for this run: its switch couldn't be saved.")}");
    }

    private bool SavedOff()
    {
        // Only IO and access failures count as not saved; other exceptions reach the caller.
        try
        {
            var saved = PlayerSettings.Load();
            saved.StandMarshallerOn = false;
            saved.Save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The marshaller's switch couldn't be saved off");
            return false;
        }
    }

    /// <summary>
    /// By reference, so a new watch for the same leg id still counts as different.
    /// </summary>
    private bool Current(LegWatch watch) => ReferenceEquals(Volatile.Read(ref _watch), watch);

    // Runs the work on the stand's thread, logs its failure, and adds it
    // to the chain.
    private void Post(Func<Task> work, string what)
    {
        // Failures are caught inside the work, so the task kept in the chain doesn't carry the
        // work's exception.
        Task posted = _thread.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The stand: {What} failed", what);
            }
        });

        lock (_allGate)
        {
            // A finished chain is replaced rather than wrapped, so it doesn't keep growing;
            // otherwise the new task joins it and Idle completes only after both.
            _all = _all.IsCompleted ? posted : Task.WhenAll(_all, posted);
        }
    }

    private sealed record Services(ITripService Trips, IAirportService Airports, IOperatorService Operators);

    private sealed record Parts(IRampLink Link, StandMarshaller Marshaller);

    /// <summary>
    /// What is known about the watched leg, and which of its one-time
    /// reads have been taken.
    /// </summary>
    private sealed class LegWatch(Guid legId)
    {
        /// <summary>
        /// Each stays 0 until its one-shot read is taken, then 1.
        /// </summary>
        private int _near, _landed, _parked;
        /// <summary>
        /// Ticks at which the next retry is due; 0 before the first RetryDue call.
        /// </summary>
        private long _retryTicks;

        public Guid LegId { get; } = legId;

        // The leg's destination; null until the trip has been read.
        public volatile string? Icao;

        // The stored stand's point; null until there is one.
        public volatile Spot? Point;

        // The stand service for this leg, made at the first read.
        public volatile StandService? Stands;

        /// <summary>
        /// Set by LegAsync on the worker and read by ParkedAsync.
        /// </summary>
        public TripLeg? Leg;

        public AircraftClass? Class;
        public string? TypeName;
        public bool Typed;

        /// <summary>
        /// Rows from the last look that had a choice; empty until then.
        /// </summary>
        public IReadOnlyList<StandRow> All = [];

        /// <summary>Takes the near read (true the first time only).</summary>
        public bool Near() => Interlocked.Exchange(ref _near, 1) == 0;

        /// <summary>
        /// The same one-shot rule as Near, for the touchdown read and for block-in.
        /// </summary>
        public bool Landed() => Interlocked.Exchange(ref _landed, 1) == 0;

        public bool Parked() => Interlocked.Exchange(ref _parked, 1) == 0;

        public bool NearDone => Volatile.Read(ref _near) != 0;

        public bool LandedDone => Volatile.Read(ref _landed) != 0;

        /// <summary>
        /// Whether a read is due again: the first call only starts the
        /// minute, and after that once a minute at most.
        /// </summary>
        public bool RetryDue(DateTime nowUtc)
        {
            // Example: a first call at t=0 stores a due time of 60 s and returns false; a call at
            // 30 s returns false; one at 65 s stores 125 s and returns true.
            long last = Interlocked.Read(ref _retryTicks);

            if (last != 0 && nowUtc.Ticks < last)
            {
                return false;
            }

            // CompareExchange lets only one of two racing callers take the slot.
            return Interlocked.CompareExchange(ref _retryTicks, nowUtc.Ticks + RetryEvery.Ticks, last) == last
                && last != 0;
        }
    }

    /// <summary>A point on the map.</summary>
    private sealed record Spot(double Lat, double Lon);
}
