/*
 * Places a marshaller figure, then a row of guide cones and, at night, lamps lifted above each
 * cone, on a leg's stand through the ramp link, and removes them a set time after parking or when
 * asked. Each arrival takes a new turn number, and every await in ArriveAsync, LampsAsync and
 * FootAsync compares it afterwards. That way work from a superseded turn stops, and any object
 * that arrives late is removed at once. The link's events and Connection only record a stale
 * reason; Settle acts on it at the start of the next public call, either removing what stood or
 * just forgetting it. Connection also trips the feature off when a drop closely follows a
 * placement.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Ramp;
using static BelveRo.Core.Ramp.ParkingGuide;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// Puts a marshaller, the parking guide's cones and, at night, lamps on the
/// cones on the current leg's stand through the ground link, and takes them
/// away again after parking.
/// </summary>
public sealed class StandMarshaller
{
    /// <summary>How long the marshaller and the cones stay after parking.</summary>
    internal TimeSpan StaysAfterParked { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Told why when the marshaller turns itself off after a dropped connection.</summary>
    public Action<string>? TurnedOff { get; set; }

    /// <summary>The world's clock; the tests set it.</summary>
    internal Func<DateTime> Now { get; set; } = () => AppClock.UtcNow;

    /// <summary>How long a leg waits for SimConnect to come up before the add gives up.</summary>
    internal TimeSpan SimConnectWait { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>The player's own setting for the marshaller; the tests set it.</summary>
    internal Func<bool> PlayerOn { get; set; } = () => PlayerSettings.Load().StandMarshallerOn;

    /// <summary>
    /// The ramp link that starts, places, locates and removes sim objects; every id held here came
    /// from it.
    /// </summary>
    private readonly IRampLink _link;
    private readonly IStandGate _gate;
    private readonly FacilityOptions _options;
    /// <summary>
    /// Optional per-run counter. When it is present, its Made count caps placements and its LastUtc
    /// replaces _placedTicks in the drop guard.
    /// </summary>
    private readonly RampObjects? _objects;
    /// <summary>
    /// When null, a comparison such as Made &gt;= null?.MaxPerSession is false in C#, so no cap is
    /// ever applied.
    /// </summary>
    private readonly RampTrafficOptions? _ramp;
    private readonly ILogger<StandMarshaller> _logger;
    /// <summary>
    /// Ids of cones placed for the current turn, in placement order; Take removes them through the
    /// link and Settle only clears them.
    /// </summary>
    private readonly List<uint> _cones = [];
    /// <summary>
    /// Ids of lamps, each placed on one of the cones above; they are removed and cleared together
    /// with the cones.
    /// </summary>
    private readonly List<uint> _lamps = [];
    /// <summary>
    /// Pause between FootAsync's reads of a cone's position; the first read is never delayed.
    /// </summary>
    internal TimeSpan LampReadEvery { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Passed to every place request as its time limit.
    /// </summary>
    internal const double PlaceWithinSeconds = 10;
    /// <summary>
    /// With 4 reads and 500 ms between them, FootAsync waits at most 1.5 s in delays per cone.
    /// </summary>
    internal const int LampReads = 4;
    /// <summary>
    /// Upper bound for the configured lamp lift; a negative setting is clamped to 0.
    /// </summary>
    internal const double MaxLampLiftM = 0.5;

    /// <summary>
    /// With the 3 s wait this gives at most 12 polls before ArriveAsync gives up.
    /// </summary>
    private static readonly TimeSpan SimConnectPoll = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Only the On getter clears this, when the player's setting reads off.
    /// </summary>
    private int _tripped;              // 0/1; once tripped it stays off until the player turns it off
    // Why what stood went with the sim: after a dropped connection it's taken
    // back, after the sim ended it's only forgotten (Settle())
    private const int TrackingDropped = 1, CopyEnded = 2;

    /// <summary>
    /// Stamped before each place request, so the guard measures from the latest request, not the
    /// first.
    /// </summary>
    private long _placedTicks;         // the world's UTC ticks; a drop this soon is the placement's fault
    /// <summary>
    /// Lets Connection react only to a change from 1 to 0; the -1 start means a first
    /// "disconnected" is ignored.
    /// </summary>
    private int _connected = -1;       // the sim's last SimConnect state as the link's heard it; -1 until the first word

    // What stands, which is that turn's; Gone() or another Arrive() retires the turn,
    // so a place that comes back late takes the copy back instead of leaking it
    private Guid? _leg;
    /// <summary>
    /// The stand used by the current turn; ArriveAsync compares it to skip a repeat, and Parked
    /// measures from it.
    /// </summary>
    private ChosenStand? _at;
    /// <summary>
    /// The marshaller's object id, or null when no marshaller stands, including when every title
    /// failed.
    /// </summary>
    private uint? _obj;
    /// <summary>
    /// Raised by ArriveAsync, Gone and Settle; any async step holding an older value stops and
    /// gives back what it just got.
    /// </summary>
    private int _turn;

    // Set by the link's events and by a dropped connection; Settle() reads it
    private int _stale;

    /// <summary>
    /// The two handlers only write CopyEnded, because objects went away with the sim and must not
    /// be removed; the actual forgetting waits for Settle on the next call.
    /// </summary>
    public StandMarshaller(IRampLink link, IStandGate gate, FacilityOptions options, ILogger<StandMarshaller> logger, RampObjects? objects = null, RampTrafficOptions? ramp = null)
    {
        _link = link;
        _gate = gate;
        _options = options;
        _logger = logger;
        _objects = objects;
        _ramp = ramp;
        // The sim's objects went with the sim: what stood is only forgotten
        link.Ended += (_, _) => Volatile.Write(ref _stale, CopyEnded);
        link.SimChanged += (_, on) =>
        {
            if (!on)
                Volatile.Write(ref _stale, CopyEnded);
        };
    }

    /// <summary>On when the gate offers it, the player wants it and it hasn't turned itself off.</summary>
    public bool On
    {
        get
        {
            var player = PlayerOn();
            // Reading On has a side effect: a tripped state stays only while the player's setting
            // remains on.
            if (!player)               // turning it off on the page clears a trip
                Interlocked.Exchange(ref _tripped, 0);
            return _gate.On && _gate.MarshallerOffered && player && Volatile.Read(ref _tripped) == 0;
        }
    }

    /// <summary>The leg whose marshaller stands, or null.</summary>
    public Guid? LegId { get { Settle(); return _leg; } }

    /// <summary>
    /// Hears the ground link's connection to the sim. A drop the sim didn't
    /// report as its own close, within <c>MarshallerGuardSeconds</c> of a
    /// placement, turns the marshaller off on this PC.
    /// </summary>
    public void Connection(bool connected, bool closedBySim)
    {
        // True when this word is a change, so the words are told once each
        if (Interlocked.Exchange(ref _connected, connected ? 1 : 0) != 1 || connected)
            return;

        // CompareExchange keeps an already recorded CopyEnded, so an ended sim is not turned into
        // a removal.
        Interlocked.CompareExchange(ref _stale, TrackingDropped, 0);
        var home = _objects;
        // Uses the counter's last request time when a counter exists, else this class's own stamp;
        // 0 means nothing was placed yet.
        var placed = home?.LastUtc?.Ticks ?? Interlocked.Read(ref _placedTicks);
        // Resets the counter for the sim's new run; this happens even when the guard below does
        // not trip.
        _objects?.NewRun();            // the sim's run ended: what it planted is gone, and the cap reads zero
        // A close that the sim reported as its own, or a feature already off, never trips it.
        if (placed == 0 || closedBySim || !On)
            return;
        // For example, with a guard of 5 s, a drop 3 s after the last request trips; one 8 s after
        // does not, and a clock that ran backwards never trips.
        var since = Now() - new DateTime(placed, DateTimeKind.Utc);
        if (since < TimeSpan.Zero || since.TotalSeconds > _options.Stands.MarshallerGuardSeconds)
            return;

        // Said once per placement
        Interlocked.Exchange(ref _placedTicks, 0);
        var why = $"MSFS 2024 dropped its connection {since.TotalSeconds:0} s after a placement";
        _logger.LogWarning("The marshaller turned itself off on this PC: {Reason}", why);
        Interlocked.Exchange(ref _tripped, 1);
        // A failing handler is only logged, so the tripped state set above always holds.
        try
        {
            TurnedOff?.Invoke(why);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The marshaller: turning itself off couldn't be finished");
        }
    }

    /// <summary>
    /// Places the marshaller on the leg's stand, then the parking guide's cones
    /// and, at night, lamps on them; whatever stood for an earlier turn is
    /// taken away first.
    /// </summary>
    public async Task ArriveAsync(Guid legId, ChosenStand stand, IReadOnlyList<StandNeighbour>? neighbours = null, bool onlyIfOut = false, double? lengthM = null, AircraftClass? cls = null, string? lengthFrom = null)
    {
        // Acts first on any recorded drop or end, so the checks below see cleared state.
        Settle();
        if (!On)
        {
            // Clears anything still standing when the feature is off.
            Gone();
            return;
        }

        // Only for the leg that stands when asked so, and nothing new where
        // the same stand of the same leg already has something out
        if (onlyIfOut && _leg != legId)
            return;
        // Same leg and same label, with the stands less than 1 m apart and something still out:
        // for example, a repeat call for the same leg and stand leaves the existing objects in
        // place.
        if (_leg == legId && (_obj is not null || _cones.Count > 0) && _at is { } was0 && was0.Label == stand.Label && StandPicker.Metres(was0.Latitude, was0.Longitude, stand.Latitude, stand.Longitude) < 1)
            return;

        // Taking the turn before Take and before any await makes an earlier ArriveAsync's pending
        // step see the mismatch and give back its late objects.
        var turn = ++_turn; // any other Arrive's wait falls away behind this one
        Take(); // whatever stood belonged to an earlier turn
        _leg = legId;
        _at = stand;

        // Any exception below is logged at information level only; objects already recorded stay
        // recorded for Take.
        try
        {
            // The link starts first; one that wasn't running waits a bounded
            // time for the sim's connection
            var was = _link.Running;
            // StartAsync is run on the thread pool; if it reports false, the leg and stand stay
            // recorded but nothing is placed.
            if (!await Task.Run(() => _link.StartAsync()))
                return;

            TimeSpan waited = TimeSpan.Zero;
            // Only a link that was not running before waits; a link that was already running is
            // judged straight away.
            while (!was && !_link.SimConnected && waited < SimConnectWait)
            {
                await Task.Delay(SimConnectPoll);
                waited += SimConnectPoll;
            }

            if (!_link.SimConnected)
            {
                _logger.LogInformation("No marshaller at {Stand}: the ground link's connection to the sim isn't open", stand.Label);
                return;
            }

            // The aircraft's half wingspan from the sim, for the guide's span
            // and for the marshaller's spot beside the stand
            var half = await HalfSpanAsync();
            // The wait for the span may have let another turn begin, so this one stops before
            // building a guide.
            if (turn != _turn)
                return;

            var guide = _gate.ConesOffered
                ? ParkingGuide.For(stand, null, lengthM, StandPicker.SpanFor(half * 2, cls, _options.Stands), _options.Stands)
                : null;
            _guide = guide;
            // Kept for Parked's log: the given length and its source, or the 16 m default text
            // when no positive length came in.
            _guideLength = (lengthM, lengthM is > 0 ? lengthFrom ?? "the leg's aircraft" : "the 16 m default");
            if (guide is not null && !(lengthM is > 0))
                _logger.LogInformation("The parking guide at {Icao} {Stand} has no length for the aircraft: a 16 m type's is used", stand.Icao, stand.Label);
            // Past the nose cone where its line is clear of the stands nearby;
            // abeam is the fallback
            var spot = guide?.Marshaller is { } nose && StandPicker.RoomAround(nose.Latitude, nose.Longitude, neighbours) >= 1
                ? nose
                : null;
            var at = spot is not null
                ? ((double, double, double)?)(spot.Latitude, spot.Longitude, spot.HeadingTrue)
                : StandPicker.MarshallerSpot(stand, neighbours, half);
            var where = spot is not null ? "beyond the nose cone" : guide is null ? "abeam" : "abeam, as the nose's line isn't clear of the stands nearby";
            if (at is not var (lat, lon, heading))
            {
                _logger.LogInformation("No marshaller at {Icao} {Stand}: neither side is clear of the stands beside it", stand.Icao, stand.Label);
            }
            else
            {
                // Tries the stand's own marshaller title, then the fixed one; Distinct keeps the
                // same title from being tried twice, and the first success breaks out.
                foreach (var title in new[] { StandPicker.MarshallerTitle(stand), "Marshaller_Male_Summer_Caucasian" }.Distinct())
                {
                    RampObjects? cap = _objects;
                    // The cap check ends the whole arrival with return, so no cones or lamps
                    // follow it.
                    if (cap is not null && cap.Made >= _ramp?.MaxPerSession)
                    {
                        _logger.LogInformation("No marshaller at {Stand}: the {Cap} objects of this run of the sim are made", stand.Label, _ramp!.MaxPerSession);
                        return;
                    }
                    // The stamp and the counter's Asked come before the await, so a drop during
                    // the request still counts as following a placement.
                    Interlocked.Exchange(ref _placedTicks, Now().Ticks);
                    _objects?.Asked(Now());
                    var created = await _link.PlaceAsync(title, lat, lon, heading, PlaceWithinSeconds);
                    // Take has already run for the newer turn, so an object arriving now is held
                    // by nobody unless it is removed here.
                    if (turn != _turn) // taken or replaced while waiting
                    {
                        if (created.ObjectId is { } later)
                            _link.Remove(later);
                        return;
                    }

                    if (created.ObjectId is { } obj)
                    {
                        _obj = obj;
                        _logger.LogInformation("A marshaller ({Title}) stands {Where} at {Icao} {Stand}", title, where, stand.Icao, stand.Label);
                        break;
                    }

                    _logger.LogInformation("MSFS 2024 didn't place {Title} at {Stand}: {Why}", title, stand.Label, created.Problem);
                }
            }

            // The cones go after the marshaller, whether or not it stood
            if (guide is not null)
            {
                // Pairs each cone id with the spot it was asked for, so lamps can check the cone's
                // reported position against it.
                var made = new List<(uint Id, Spot Spot)>();
                foreach (var cone in guide.Cones)
                {
                    RampObjects? cap = _objects;
                    if (cap is not null && cap.Made >= _ramp?.MaxPerSession)
                    {
                        _logger.LogInformation("No more cones at {Stand}: the {Cap} objects of this run of the sim are made", stand.Label, _ramp!.MaxPerSession);
                        return;
                    }
                    Interlocked.Exchange(ref _placedTicks, Now().Ticks);
                    _objects?.Asked(Now());
                    var created = await _link.PlaceAsync("Cone_Medium", cone.Latitude, cone.Longitude, cone.HeadingTrue, PlaceWithinSeconds);
                    if (turn != _turn) // taken or replaced while waiting: take it back
                    {
                        if (created.ObjectId is { } ahead)
                            _link.Remove(ahead);
                        return;
                    }

                    if (created.ObjectId is not { } obj)
                    {
                        _logger.LogInformation("MSFS 2024 didn't place {Title} at {Stand}: {Why}", "Cone_Medium", stand.Label, created.Problem);
                        // The first cone that fails to place ends the row; cones already placed
                        // stay and still get lamps.
                        break;
                    }

                    _cones.Add(obj);
                    made.Add((obj, cone));
                }

                if (made.Count > 0)
                {
                    _logger.LogInformation("The parking guide's {Count} cones stand at {Icao} {Stand} (the nose {From})", _cones.Count, stand.Icao, stand.Label, guide.NoseFromSim ? "from the sim" : $"at {_options.Stands.ConeNoseShare:0.00} of {lengthM ?? 16:0.0} m");
                    // Runs only when at least one cone stood in this call.
                    await LampsAsync(turn, stand, made);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "No marshaller at {Stand}", stand.Label);
        }
    }

    /// <summary>
    /// A lamp on each cone that stands, so the row reads at night:
    /// only at the sim's night times of day, each lifted off the cone's foot as
    /// the sim reports it.
    /// </summary>
    async Task LampsAsync(int turn, ChosenStand stand, IReadOnlyList<(uint Id, Spot Spot)> cones)
    {
        // The option turns lamps off for every stand, whatever the sim's time of day.
        if (!_options.Stands.ConeLamps)
            return;

        // Lamps only for the times of day 0, 2 and 3; none when the sim doesn't say
        var tod = await _link.TimeOfDayAsync();
        if (turn != _turn)
            return;
        // Lamps go out only when the sim reports one of the codes 0, 2 or 3; any other value, or
        // null, means no lamps.
        if (tod is not (0 or 2 or 3))
        {
            _logger.LogInformation("No lamps on the cones at {Stand}: {Why}",
                stand.Label, tod is null ? "the sim didn't say the time of day" : "it's day in the sim");
            return;
        }

        // Example: a 0.3 m setting gives about 0.98 ft, and 0.8 m is clamped to 0.5 m, which gives
        // about 1.64 ft.
        var liftFt = Math.Clamp(_options.Stands.ConeLampLiftM, 0.0, MaxLampLiftM) / 0.3048;
        foreach (var (made, spot) in cones)
        {
            RampObjects? cap = _objects;
            if (cap is not null && cap.Made >= _ramp?.MaxPerSession)
            {
                _logger.LogInformation("No more lamps at {Stand}: the {Cap} objects of this run of the sim are made", stand.Label, _ramp!.MaxPerSession);
                break;
            }

            // Where the sim reports the cone is what the lift works from
            var where = await FootAsync(made, spot, turn);
            if (turn != _turn)
                return;
            if (where is null)
            {
                _logger.LogInformation("No lamp on cone {Cone} at {Stand}: the sim didn't say it stands on the ground", made, stand.Label);
                continue;
            }

            // A drop or end recorded since the reads started stops all further lamps; Settle will
            // deal with what stands.
            if (Volatile.Read(ref _stale) != 0)
                return;

            // What the disconnect guard measures from: the lamp's request is the sim's last word when the pipe drops
            Interlocked.Exchange(ref _placedTicks, Now().Ticks);
            _objects?.Asked(Now());
            // The stick stands at the cone's reported height plus the lift
            BelveRo.Sim.Ramp.RampCreated created = await _link.PlaceAtAsync("Marshaller_Stick", where.Latitude, where.Longitude, where.AltitudeFt + liftFt, spot.HeadingTrue, PlaceWithinSeconds);
            if (turn != _turn)
            {
                if (created.ObjectId is { } late)
                    _link.Remove(late);
                return;
            }

            if (created.ObjectId is not { } lamp)
            {
                _logger.LogInformation("MSFS 2024 didn't place {Title} at {Stand}: {Why}", "Marshaller_Stick", stand.Label, created.Problem);
                // The first failed lamp ends the loop; earlier lamps remain in _lamps.
                break;
            }
            _lamps.Add(lamp);
        }

        if (_lamps.Count > 0)
            _logger.LogInformation("{Count} cones at {Icao} {Stand} are lit for the night", _lamps.Count, stand.Icao, stand.Label);
    }

    /// <summary>
    /// Where the cone stands, for the lamp's lift: the first of a few reads that
    /// has it on the ground and near the spot it was asked for, or null.
    /// </summary>
    async Task<BelveRo.Sim.Ramp.SimObjectPlace?> FootAsync(uint cone, Spot asked, int turn)
    {
        // The loop also stops as soon as the turn changes, and then returns null.
        for (int read = 0; read < LampReads && turn == _turn; read++)
        {
            if (read > 0)
                await Task.Delay(LampReadEvery);
            BelveRo.Sim.Ramp.SimObjectPlace? where = await _link.WhereAsync(cone);
            // Accepted only when the cone reports within 0.5 ft of the ground and lies less than 2
            // m from where it was asked for; a read that misses either test is retried.
            if (where is not null
                && Math.Abs(where.AboveGroundFt) < 0.5
                && StandPicker.Metres(where.Latitude, where.Longitude, asked.Latitude, asked.Longitude) < 2)
                return where;
        }

        return null;
    }

    // The parking guide for the leg's stand; null when cones aren't offered
    ParkingGuide.Guide? _guide;

    // That guide's length and where it came from (the leg's aircraft when the order carried one, else the 16 m default)
    (double? Metres, string From) _guideLength;

    /// <summary>The aircraft's half wingspan as the sim reports it, or null.</summary>
    async Task<double?> HalfSpanAsync()
    {
        try
        {
            double? span = (await _link.UserAsync())?.WingspanM;
            // For example, 35.8 m gives 17.9; a span of 0, none at all, or 120 m and more gives
            // null.
            return span is > 0 and < 120 ? span / 2.0 : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The marshaller: the aircraft's wingspan couldn't be read");
            return null;
        }
    }

    /// <summary>
    /// The crew has parked on the leg: logs where the aircraft stopped against
    /// the stand and the guide, then takes everything away after
    /// <see cref="StaysAfterParked"/>.
    /// </summary>
    public void Parked(Guid legId, double? latitude = null, double? longitude = null)
    {
        Settle();
        // Only the leg that stands gets timed removal; other legs are ignored.
        if (_leg != legId)
            return;

        // Where the aircraft stopped, along and across the stand's heading
        if (_guide is { } guide && _at is { } stood && latitude is { } lat && longitude is { } lon)
        {
            // Rotates the north and east offsets into the stand's frame. For example, with heading
            // 90° and the aircraft 10 m east of the stand, this gives 10 m along and 0 m across.
            var heading = stood.HeadingTrue * Math.PI / 180;
            // Degree differences times these factors give metres; east is shrunk by the cosine of
            // latitude.
            var north = (lat - stood.Latitude) * 110_574;
            var east = (lon - stood.Longitude) * 111_320 * Math.Cos(stood.Latitude * Math.PI / 180);
            _logger.LogInformation(
                "Parked at {Icao} {Stand} ({StandLat:0.000000}, {StandLon:0.000000}): {Along:0.0} m along, {Across:0.0} m across; the nose cone at {ConeLat:0.000000}, {ConeLon:0.000000}; the length {Length} m, from {From}",
                stood.Icao, stood.Label, stood.Latitude, stood.Longitude,
                north * Math.Cos(heading) + east * Math.Sin(heading), -north * Math.Sin(heading) + east * Math.Cos(heading),
                guide.NoseCone.Latitude, guide.NoseCone.Longitude,
                _guideLength.Metres?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "16", _guideLength.From);
        }

        // The turn is taken now, so a later ArriveAsync or Gone during the wait makes the delayed
        // removal do nothing.
        var turn = _turn;
        // Not awaited: the removal runs by itself after StaysAfterParked.
        _ = GoLaterAsync(turn);
    }

    async Task GoLaterAsync(int turn)
    {
        await Task.Delay(StaysAfterParked);
        if (turn == _turn)
            Gone();
    }

    /// <summary>Takes whatever stands away and retires the turn.</summary>
    public void Gone()
    {
        Settle();
        // Raising the turn before Take makes any arrival still waiting give back what it gets
        // later.
        _turn++;
        Take();
        _leg = null;
        _at = null;
    }

    /// <summary>Acts once on what the link's events or a dropped connection said, then forgets what stood.</summary>
    void Settle()
    {
        // Exchange reads and clears the reason in one step, so each recorded reason is acted on
        // only once.
        int why = Interlocked.Exchange(ref _stale, 0);
        if (why == 0)
            return;
        // Pending async steps from before the drop or end see a new turn and stop.
        _turn++;
        if (why == TrackingDropped)             // the connection dropped: take back what stood
            Take();
        // After an end, ids are dropped without Remove calls, since the sim's objects are already
        // gone.
        _obj = null; // gone with the sim objects, if any
        _leg = null;
        _at = null;
        _cones.Clear();
        _lamps.Clear();
    }

    /// <summary>
    /// Removes the marshaller, cones and lamps through the link and empties the lists; the turn is
    /// left as it is.
    /// </summary>
    void Take()
    {
        if (_obj is { } obj)
            _link.Remove(obj);
        _obj = null;
        foreach (uint cone in _cones)
            _link.Remove(cone);
        _cones.Clear();
        foreach (uint lamp in _lamps)
            _link.Remove(lamp);
        _lamps.Clear();
    }
}
