/*
 * Drives ramp traffic from a loop that runs once a second. Each step takes a sim snapshot and
 * tracks the ground, air, landing and parking state. It then decides whether to read the field,
 * refresh the player's stands and the sim's traffic, remove aircraft, or ask the link for one
 * more. The reads run as tasks that later steps pick up once they have completed, so a step never
 * waits on them. Creates go one at a time: the call in flight sits in _pending, its answer is
 * taken at the start of the next step, and the next ask waits out the spacing. Per-stand state is
 * cleared together by ResetStand, and the link's end and the sim's closing arrive as flags set on
 * the link's thread, which the next step takes on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Ramp;
using BelveRo.Sim.Ramp;
using BelveRo.Core.Tracking;

namespace BelveRo.App.Ramp;

/// <summary>
/// Puts general aviation on the ramp where the player is parked, on the models the field's operators fly.
/// One after another at the airport the aircraft is at, while it stands with its engines off or slows
/// after landing, each at a stand by its FBO where one is free, otherwise where the sim puts it.
///
/// Gone again when the aircraft leaves its stand, when traffic is switched off, and when the sim's
/// flight or connection ends.
///
/// A step that throws is logged and the next one goes on: the loop turns once a second.
/// </summary>
public sealed partial class RampTrafficDriver : IDisposable
{
    /// <summary>
    /// Used for starting, listing, creating, parking, removing and reading traffic; its Ended and
    /// SimChanged events are attached on the first step and detached in Dispose.
    /// </summary>
    private readonly IRampLink _link;
    /// <summary>
    /// Answers the field questions: the airport at a position, its ramp, types, operators flying,
    /// ground, parking and the player's stands.
    /// </summary>
    private readonly IRampWorld _world;
    private readonly RampTrafficOptions _options;
    /// <summary>
    /// Every step time and the loop's timer come from here, so a test can drive time by hand.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<RampTrafficDriver> _logger;

    /// <summary>The status while traffic is on and waits for the aircraft to park or slow after landing.</summary>
    internal const string OnLine = "On: others come while you're parked, engines off, or slowing after landing";

    /// <summary>The status once the ramp link has ended: nothing more is shown in this flight.</summary>
    internal const string StoppedLine = "The ramp link stopped: none until the sim's next flight";

    /// <summary>
    /// Registration to the object id the link returned for each created aircraft; these ids are
    /// what Remove and RemoveAll send back to the link.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, uint> _shown;
    /// <summary>
    /// Registrations whose create without a stand failed at this stand; passed to
    /// RampTrafficRules.Change and cleared by ResetStand.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _failedHere;
    /// <summary>
    /// The spot of each aircraft created at a chosen stand, so StandFor keeps later ones clear of
    /// it and the hold check can find it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, RampSpot> _placed;
    /// <summary>
    /// The last field read taken; replaced with copies as the held stands and traffic are read
    /// again, and null until a read with an airport has been taken.
    /// </summary>
    private RampPlaces _places;
    /// <summary>
    /// From the facility options when given, otherwise defaults; supplies the traffic radius and
    /// the stand rules.
    /// </summary>
    private readonly StandOptions _standOptions;
    /// <summary>
    /// Counts the asks (Made) and keeps the last ask's time (LastUtc), which the connection guard
    /// measures from.
    /// </summary>
    private readonly RampObjects _objects;
    // Refused at a stand: asked for again only where the sim puts it, until the stand is reset
    private readonly System.Collections.Generic.HashSet<string> _parkRefused;
    /// <summary>
    /// A traffic read started before a create when the last one is stale; taken by a later step
    /// once complete.
    /// </summary>
    private Task<System.Collections.Generic.IReadOnlyList<double[]>> _trafficRead;
    /// <summary>
    /// Cleared on every ask, so the next create first waits for a traffic read that includes the
    /// aircraft just placed.
    /// </summary>
    private DateTime? _trafficReadUtc;
    /// <summary>
    /// When the player's stands were last read; checked for freshness before a create while
    /// holding.
    /// </summary>
    private DateTime? _heldReadUtc;
    /// <summary>
    /// Failed traffic reads in a row; at two the last known positions are accepted as fresh.
    /// </summary>
    private int _trafficFailures;
    // How many of the wanted wait for a stand while the aircraft taxis
    private int _waiting;
    // The create that was asked and not yet answered, with the stand it was given (null: where the
    // sim puts it)
    private (Task<Sim.Ramp.RampCreated> Call, Core.Ramp.RampPick Pick, Core.Airports.SimStand Stand)? _pending;
    /// <summary>
    /// Set when the create in flight should be undone on arrival; TakeAnswer clears it after every
    /// answer.
    /// </summary>
    private bool _dropPending;
    // The field's read in flight
    private Task<RampRead> _reading;
    /// <summary>
    /// Kept across stands so the installed titles are listed once per connection; cleared on the
    /// link's end or a lost connection, so the next read lists them again.
    /// </summary>
    private RampModels _models;
    /// <summary>
    /// What RampTrafficRules.Wanted chose for this field; empty until a read is taken and after
    /// ResetStand.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Core.Ramp.RampPick> _wanted;
    /// <summary>
    /// Set by the first read at this stand that found a field; while it is set, reads skip the
    /// airport lookup.
    /// </summary>
    private string _icao;
    // Connected at the last step
    private bool _wasConnected;
    // Turned off by the driver itself after the sim dropped its connection soon after a placement,
    // until the user switches traffic off
    private bool _tripped;
    // The sim flight the shown aircraft belong to
    private int _session;
    // The flight in which the link ended or didn't start: nothing more is asked in it
    private int? _linkEndedInSession;
    // The link's end on its own thread, until the next step takes it
    private volatile bool _linkEnded;
    // Disposed
    private int _disposed;
    // Stops the loop
    private CancellationTokenSource _loop;
    // The sim's connection closing, on the link's thread, until the next step takes it
    private volatile bool _simClosed;
    // The parking brake was set at this stand
    private bool _brakeWasSet;
    // Stopped asking here after a create that wasn't answered in time, until the stand is reset
    private bool _stopHere;
    // Traffic was on at the last step
    private bool _wasOn;
    // Whether this instance has attached to the link's events (only once per instance)
    private bool _watching;
    // Off the ground long enough to count as flying
    private bool _wasAirborne;
    // On the ground again after flying, away from where the aircraft last stood still
    private bool _landed;
    // Since when the aircraft has been off the ground: only after
    // RampTrafficOptions.AirborneAfterSeconds does it count as flying
    private DateTime? _offGroundSinceUtc;
    // Slowing after landing
    private bool _slowed;
    // Where the aircraft last stood still with its engines off
    private (double Latitude, double Longitude)? _originAt;
    // Where the aircraft was at the last step
    private (double Latitude, double Longitude)? _here;
    /// <summary>
    /// A read of the player's stands in flight; a failed one leaves the earlier list in place.
    /// </summary>
    private Task<System.Collections.Generic.IReadOnlyList<ChosenStand>> _heldRead;
    /// <summary>
    /// Keeps held-stand reads at least five seconds apart.
    /// </summary>
    private DateTime _nextHeldUtc;
    // Since when the aircraft has been parked: it counts after RampTrafficOptions.SettleSeconds
    private DateTime? _parkedSinceUtc;
    // The stand the player is at, and the one last left: none come again at the latter
    private (double Latitude, double Longitude)? _stand;
    /// <summary>
    /// Not cleared by ResetStand: only a landing or a new sim flight forgets it, so stopping again
    /// at the same spot brings none.
    /// </summary>
    private (double Latitude, double Longitude)? _leftStand;
    // Kept back from the next ask, see RampTrafficOptions.RefreshMinutes
    private DateTime _nextReadUtc;
    // Waited out between asks, see RampTrafficOptions.SpacingSeconds
    private DateTime _nextCreateUtc;

    /// <summary>
    /// facilities and objects are optional; without them the stand rules and the ask counter start
    /// from their defaults.
    /// </summary>
    public RampTrafficDriver(IRampLink link, IRampWorld world, RampTrafficOptions options, TimeProvider time, ILogger<RampTrafficDriver> logger,
        FacilityOptions? facilities = null, RampObjects? objects = null)
    {
        _link = link;
        _world = world;
        _options = options;
        _time = time;
        _logger = logger;
        // All registration keys compare case-insensitively, matching the comparison TakeAnswer
        // uses against _wanted.
        _shown = new(StringComparer.OrdinalIgnoreCase);
        _failedHere = new(StringComparer.OrdinalIgnoreCase);
        _placed = new(StringComparer.OrdinalIgnoreCase);
        _standOptions = facilities?.Stands ?? new StandOptions();
        _objects = objects ?? new RampObjects();
        _parkRefused = new(StringComparer.OrdinalIgnoreCase);
        _wanted = [];
        // int.MinValue marks that no sim flight has been seen yet, so the first session is adopted
        // without removing anything.
        _session = int.MinValue;
        _nextHeldUtc = DateTime.MinValue;
        // MinValue lets the first read and the first create go at once.
        _nextReadUtc = _nextCreateUtc = DateTime.MinValue;
        // Until the host sets them, traffic counts as off and neither cones nor keeping through
        // the taxi are offered.
        IsOn = static () => false;
        ConesOffered = static () => false;
        KeepOnTaxi = static () => false;
        Status = "Off";
    }

    /// <summary>Whether traffic should be shown at all.</summary>
    public Func<bool> IsOn { get; set; }

    /// <summary>Passed on to the choice of what to create and remove.</summary>
    public Func<bool> ConesOffered { get; set; }

    /// <summary>Whether the shown aircraft stay while the player taxis: none new come while moving.</summary>
    public Func<bool> KeepOnTaxi { get; set; }

    /// <summary>Told why, when the driver turned ramp traffic off itself.</summary>
    public Action<string> TurnedOff { get; set; }

    /// <summary>What the tab shows beside the switch.</summary>
    public string Status { get; private set; }

    /// <summary>Raised whenever <see cref="Status"/> changes, on the driver's thread.</summary>
    public event EventHandler StatusChanged;

    /// <summary>Registrations the run created that have not been removed.</summary>
    public IReadOnlyCollection<string> Shown => [.. _shown.Keys];

    /// <summary>
    /// How many creates this run has asked for.
    /// </summary>
    public int CreatedThisRun => _objects.Made;

    // The link's end, raised on its own thread
    private void OnLinkEnded(object sender, EventArgs e) => _linkEnded = true;

    // The sim's connection closing, raised on the link's thread
    private void OnSimChanged(object sender, bool on) { if (!on) _simClosed = true; }

    /// <summary>
    /// A second call returns at once because _loop is already set; read is called once per tick to
    /// take the snapshot for that step.
    /// </summary>
    public void Start(Func<RampSimNow> read)
    {
        if (_loop != null) return;
        _loop = new();
        var ct = _loop.Token;
        // The task is not awaited; every exception in a step is caught inside it, so nothing
        // escapes unobserved.
        _ = Task.Run(async () =>
        {
            // Built on _time so a fake time provider ticks it.
            var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _time);
            try
            {
            // A failing step is logged and the next tick goes on; only a cancellation requested on
            // ct ends the loop.
            while (await WaitAsync(timer, ct))
                try { await StepAsync(read(), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _logger.LogWarning(ex, "Ramp traffic: a step failed"); }
            }
            finally { timer?.Dispose(); }
        }, ct);
    }

    // A cancelled wait ends the loop
    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // The timer's own false (disposed) and a cancellation both stop the while loop.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>One step, taken off <see cref="Start"/>'s thread and on no fixed beat: testable.</summary>
    public Task StepAsync(RampSimNow now, CancellationToken ct = default)
    {
        // One timestamp for the whole step, so every comparison in it sees the same moment.
        var at = _time.GetUtcNow().UtcDateTime;
        // Attached to the link's events once, on the first step
        if (!_watching)
        {
            _watching = true;
            // Attached here rather than in the constructor, and guarded by _watching so each
            // handler is added once.
            _link.Ended += OnLinkEnded;
            _link.SimChanged += OnSimChanged;
        }
        // Forget rather than RemoveAll: the objects went with the sim, so no removals are sent.
        if (_simClosed) { _simClosed = false; Forget("the ramp link's connection to the sim closed"); }
        // Taken first, so a create that finished since the last step is recorded before any
        // removal or new ask.
        TakeAnswer(at);
        // Off when the user switches it off and after the driver turned itself off; switching it
        // off clears the latter
        var on = IsOn();
        // Switching traffic off clears the driver's own trip, so switching it on again works.
        if (!on) _tripped = false;
        on &= !_tripped;
        // False when the sim isn't connected or isn't in a flight; by then Connection has already
        // cleared the stand and set the status.
        if (!Connection(now, at, on)) return Task.CompletedTask;

        var sample = now.Sample;
        // A new sim flight: the shown aircraft belong to the old one
        if (sample is { SimSession: var session } && session != _session)
        {
            // The previous flight's aircraft are removed, but the first session seen removes
            // nothing.
            if (_session != int.MinValue) RemoveAll("the sim loaded another flight");
            _session = session;
            _leftStand = null;
            _wasAirborne = _landed = _slowed = false;
            _offGroundSinceUtc = null;
            _originAt = _here = null;
            // A new flight starts with no stand, field or reads.
            ResetStand();
        }
        var aground = false;
        // While paused or slewing none of the flight state moves, and _here keeps the last
        // unpaused position.
        if (sample is { Paused: false, SlewActive: false })
        {
            if (!sample.OnGround)
            {
                // Example with AirborneAfterSeconds at 10: four seconds off the ground keeps
                // aground true, so the moment is Nothing; from the tenth second the aircraft
                // counts as flying.
                _offGroundSinceUtc ??= at;
                if ((at - _offGroundSinceUtc.Value).TotalSeconds < _options.AirborneAfterSeconds)
                    aground = true;
                else
                {
                    _wasAirborne = true;
                    _landed = _slowed = false;
                }
            }
            else
            {
                _offGroundSinceUtc = null;
                if (_wasAirborne)
                {
                    // Down again: a landing, unless it is near where the aircraft last stood still
                    _wasAirborne = false;
                    // A touchdown counts as a landing when no origin is known or when it is at
                    // least SameFieldMeters from the origin; with 2000 m, coming down 800 m from
                    // where it last stood still is no landing.
                    _landed = _originAt is not { } origin || RampTrafficRules.Meters(origin.Latitude, origin.Longitude,
                        sample.Latitude, sample.Longitude) >= _options.SameFieldMeters;
                    _slowed = false;
                    // After flying, the stand left before no longer blocks a new one.
                    _leftStand = null;
                }
                // Standing with the engines off: where the next flight starts from
                if (!sample.EngineRunning && sample.GroundSpeedKt < _options.StoppedBelowKt)
                {
                    // Stopped with the engines off: this becomes the origin, and any landing or
                    // slowing state ends.
                    _originAt = (sample.Latitude, sample.Longitude);
                    _landed = _slowed = false;
                }
            }
            _here = (sample.Latitude, sample.Longitude);
        }
        // Checked after the flight state is tracked, so the state stays current even while the
        // link is down.
        if (LinkEnded()) return Task.CompletedTask;
        if (!on)
        {
            // Removes only on the step where traffic turns off; later off steps just keep the
            // status.
            if (_wasOn) RemoveAll("ramp traffic was turned off");
            _wasOn = false;
            ResetStand();
            SetStatus("Off");
            return Task.CompletedTask;
        }
        _wasOn = true;
        // While just off the ground nothing is decided; otherwise the rules pick the moment from
        // the sample and the latched flags.
        var moment = aground ? RampMoment.Hold
            : RampTrafficRules.Moment(sample, _brakeWasSet, _landed, _slowed, _options);
        switch (moment)
        {
            case RampMoment.Hold:
                return Task.CompletedTask;
            case RampMoment.Leaving:
                // Kept through the taxi while that is asked for
                if (KeepOnTaxi() && sample.OnGround)
                {
                    // The shown aircraft stay and nothing new is asked until the aircraft stops or
                    // the setting goes off.
                    SetStatus($"Test 5: {_shown.Count} kept through the taxi, none new while moving");
                    return Task.CompletedTask;
                }
                _landed = false;
                _slowed = false;
                // The stand being left is kept so that none come again at it.
                if (_stand is { } guarded) _leftStand = guarded;
                // Removes what is shown and marks any create in flight to be undone on arrival.
                if (_shown.Count > 0 || _pending is not null)
                    RemoveAll("the aircraft is leaving its stand");
                ResetStand();
                SetStatus(OnLine);
                return Task.CompletedTask;
        }
        // Slowing after landing: the parked timer is dropped, so a later stop settles from
        // scratch.
        if (moment == RampMoment.TaxiingIn) { _parkedSinceUtc = null; _slowed = true; }
        else
        {
            _landed = false;
            // Latched for this stand and passed back into Moment; ResetStand clears it.
            if (sample.ParkingBrakeSet) _brakeWasSet = true;
            _parkedSinceUtc ??= at;
            // Example with SettleSeconds at 20: parked at 12:00:00, every step returns until
            // 12:00:20.
            if ((at - _parkedSinceUtc.Value).TotalSeconds < _options.SettleSeconds) return Task.CompletedTask;
            // None come again at the stand the player just left
            if (_stand is null && _leftStand is { } left &&
                RampTrafficRules.Meters(left.Latitude, left.Longitude, sample.Latitude, sample.Longitude) < _options.NewStandMeters)
            {
                SetStatus("On: none again at the stand just left; next stand or flight");
                return Task.CompletedTask;
            }
            // The stand is fixed at the first settled position, and setting _nextReadUtc to now
            // makes the field read start in this step.
            if (_stand is null) { _stand = (sample.Latitude, sample.Longitude); _nextReadUtc = at; }
        }
        // The link ended or didn't start in this sim flight: nothing more is asked until the
        // session changes.
        if (_linkEndedInSession == _session) { SetStatus(StoppedLine); return Task.CompletedTask; }
        // One read at a time, started again every RefreshMinutes while at this stand.
        if (_reading is null && at >= _nextReadUtc)
        {
            _reading = ReadAsync(sample.Latitude, sample.Longitude, ct);
            _nextReadUtc = at.AddMinutes(_options.RefreshMinutes);
        }
        if (_reading is { IsCompleted: true } finished)
        {
            _reading = null;
            // False means no field is known at all, so there is nothing to compare or create.
            if (!TakeRead(finished, at)) return Task.CompletedTask;
        }
        if (_icao is null) return Task.CompletedTask;
        var holding = moment == RampMoment.TaxiingIn;
        // While holding after landing the player's stands are read again, at least five seconds
        // apart: a HeldRefreshSeconds of 2 still gives 5.
        if (holding && _heldRead is null && at >= _nextHeldUtc && _places is not null)
        { _heldRead = HeldAsync(_icao, ct); _nextHeldUtc = at.AddSeconds(Math.Max(5, _options.HeldRefreshSeconds)); }
        if (_heldRead is { IsCompleted: true } heldDone)
        {
            _heldRead = null;
            // A failed or null read keeps the earlier held list.
            if (heldDone.IsCompletedSuccessfully && heldDone.Result is { } held && _places is { } had)
            { _places = had with { Held = held }; _heldReadUtc = at; }
        }
        // Compares what is shown with what is wanted, leaving out failed registrations; this gives
        // the removals and the picks to create, in order.
        var change = RampTrafficRules.Change(_shown.Keys, _wanted, _failedHere, _objects.Made, _options, ConesOffered());
        // Removed here because they are shown but no longer wanted.
        foreach (var gone in change.Remove) Remove(gone, "it left the field");
        // A placed aircraft goes when the player holds its stand
        foreach (var (registration, spot) in _placed.ToList())
            if (_places is { Held: { } ph } && ph.Any(h => RampParkingRules.Overlaps(spot, RampParkingRules.HeldSpot(h, _places.WingspanM, _options))))
                Remove(registration, "the player holds its stand");
        if (_trafficRead is { IsCompleted: true } traffic)
        {
            _trafficRead = null;
            // Positions with fewer than two values are skipped; the rest become latitude and
            // longitude pairs.
            if (traffic.IsCompletedSuccessfully && traffic.Result is { } positions && _places is { } current)
            {
                _places = current with
                {
                    Traffic = [.. positions.Where(p => p.Length >= 2).Select(p => (p[0], p[1]))],
                };
                _trafficReadUtc = at;
                _trafficFailures = 0;
            }
            else if (++_trafficFailures >= 2)
            {
                // Two failed reads in a row: the last known traffic is asked on
                _trafficReadUtc = at;
                _trafficFailures = 0;
            }
            else _nextCreateUtc = at.AddSeconds(_options.SpacingSeconds);
        }
        // An ask needs no create in flight, no stop at this stand, the spacing waited out, a
        // connected sim and something to create.
        if (_pending is null && !_stopHere && at >= _nextCreateUtc && _link.SimConnected && change.Create.Count > 0)
        {
            // Asked on fresh reads only: a stale one is read again first
            var trafficStale = _places?.Ground is not null && !Fresh(_trafficReadUtc, at);
            var heldStale = holding && !Fresh(_heldReadUtc, at);
            if (trafficStale && _trafficRead is null) _trafficRead = TrafficAsync(sample.Latitude, sample.Longitude, ct);
            if (heldStale && _heldRead is null) { _heldRead = HeldAsync(_icao, ct); _nextHeldUtc = at.AddSeconds(Math.Max(5, _options.HeldRefreshSeconds)); }
            // Both reads must be fresh; otherwise this step starts the rereads and a later step
            // creates.
            if (!trafficStale && !heldStale) Create(change, holding, at, ct);
        }
        SetStatus(Showing(change));
        return Task.CompletedTask;
    }

    // Whether a read is recent enough to ask on
    private bool Fresh(DateTime? readUtc, DateTime at)
        => readUtc is { } read && (at - read).TotalSeconds <= Math.Max(0, _options.FreshSeconds);

    /// <summary>
    /// taxiing is the holding flag from StepAsync: true while slowing after landing.
    /// </summary>
    private void Create(RampChange change, bool taxiing, DateTime at, CancellationToken ct)
    {
        // Held back while taxiing until the player holds a stand
        if (taxiing && _places?.Held.Count is not > 0) { _waiting = change.Create.Count; return; }
        // One at a time: the next is asked once this one's answer is in
        var skipped = 0;
        // At most one pick is asked per call; the loop returns after the first ask.
        foreach (var pick in change.Create)
        {
            // A registration refused at a stand is next asked for without a stand, so the sim puts
            // it.
            var spot = _parkRefused.Contains(pick.Registration) ? null : StandFor(pick, taxiing);
            // While taxiing, only onto a stand
            if (spot is null && taxiing) { skipped++; continue; }
            // Picks skipped before this one are counted as waiting for a stand.
            _waiting = skipped;
            // Without a stand the link creates the aircraft at the field; with one it is parked at
            // that stand's position and heading.
            var making = spot is null ? _link.CreateAsync(pick.Model.Title, pick.Model.Livery, pick.Registration, _icao, _options.AnswerSeconds, ct)
                // Stood by the sim at the chosen stand
                : _link.ParkAsync(pick.Model.Title, pick.Model.Livery, pick.Registration, spot.Latitude, spot.Longitude, spot.HeadingTrue, _options.AnswerSeconds, ct);
            // Held until TakeAnswer sees the call complete.
            _pending = (making, pick, spot);
            _objects.Asked(at);
            // Forces a traffic read before the next create, so positions include the aircraft just
            // asked for.
            _trafficReadUtc = null;
            _logger.LogInformation("Ramp traffic: asking for {Registration} ({Type}, {Owner}) at {Icao} as {Title}{StandIn}, {Where} ({Count} this run)",
                pick.Registration, pick.TypeName, pick.Owner, _icao, pick.Model.Title, pick.Model.StandIn ? ", a stand-in" : "",
                spot is null ? "where the sim puts it" : "at " + StandPicker.Label(spot) + " by its FBO", _objects.Made);
            return;
        }
        // Every pick was skipped: all of them wait for a stand.
        _waiting = skipped;
    }

    /// <summary>
    /// MSFS 2024's own traffic around the field, as positions; null where it can't be read.
    /// </summary>
    private async Task<IReadOnlyList<double[]>> TrafficAsync(double latitude, double longitude, CancellationToken ct)
    {
        // Any failure gives null, except a cancellation requested on ct, which propagates.
        try { return await _link.TrafficOrNullAsync(TrafficRadius(latitude, longitude, _places?.Ground), ct); }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(error, "Ramp traffic: the sim's aircraft couldn't be read again");
            return null;
        }
    }

    // The options' radius, widened by the aircraft's distance from the field's ground, at most 197 km
    private double TrafficRadius(double latitude, double longitude, RampGround ground)
        => Math.Min(197000d, (ground is null ? 0 :
            RampTrafficRules.Meters(latitude, longitude, ground.Latitude, ground.Longitude)) + _standOptions.TrafficRadiusM);

    // A dropped connection takes down what was shown; one soon after a placement turns traffic off
    // (RampTrafficRules.GuardTrips). Outside a flight nothing is shown.
    private bool Connection(RampSimNow now, DateTime at, bool on)
    {
        // Only on the step where a connection is lost.
        if (_wasConnected && !now.Connected)
        {
            // The trip is judged only while traffic is on, from the time since the last ask and
            // whether the sim closed it.
            if (on && RampTrafficRules.GuardTrips(_objects.LastUtc, at, now.ClosedBySim, _options))
            {
                // The reason reports the seconds since the last ask, such as "8 s after a
                // placement".
                var reason = $"MSFS 2024 dropped its connection {(at - _objects.LastUtc!.Value).TotalSeconds:0} s after a placement";
                _logger.LogWarning("Ramp traffic: {Reason}", reason);
                _tripped = true;
                // The host's handler failing is logged and does not stop the step.
                try { TurnedOff?.Invoke(reason); }
                catch (Exception error) { _logger.LogError(error, "Ramp traffic: turning itself off couldn't be finished"); }
            }
            // Removals are asked for even though the connection is gone.
            RemoveAll("the sim's connection ended");
            _objects.NewRun();
            _models = null;
            _linkEndedInSession = null;
            // Back to no session, so the next flight's session is adopted without a second
            // removal.
            _session = int.MinValue;
        }
        _wasConnected = now.Connected;
        // Connected and in a flight: the step goes on.
        if (now.Connected && now.InFlight) return true;
        // Outside a flight anything shown or in flight is removed, and the stand is cleared on
        // every such step.
        if (_shown.Count > 0 || _pending is not null) RemoveAll("the sim left the flight");
        ResetStand();
        SetStatus(on ? OnLine : "Off");
        return false;
    }

    // The link's end, taken on the driver's thread: what it held is gone with it, and nothing more
    // is asked in this flight
    private bool LinkEnded()
    {
        // The flag is set on the link's thread; it is taken and cleared here.
        if (!_linkEnded) return false;
        _linkEnded = false;
        // After Dispose nothing is changed; Dispose has already had the link clear its objects.
        if (_disposed == 1) return true;
        if (_shown.Count > 0)
            _logger.LogWarning("Ramp traffic: the ramp link ended with {Count} aircraft parked ({Registrations}); none comes again until the sim's next flight",
                _shown.Count, string.Join(", ", _shown.Keys));
        // No removals are sent: what the link held ended with it.
        _shown.Clear();
        _placed.Clear();
        // A create still in flight is removed if it comes back with an object.
        if (_pending is not null) _dropPending = true;
        _models = null;
        // Marks this sim flight so that StepAsync stops asking in it.
        _linkEndedInSession = _session;
        ResetStand();
        SetStatus(StoppedLine);
        return true;
    }

    // The create's answer, once the call has come back: one in flight at a time, the next no
    // earlier than the spacing after the answer
    private void TakeAnswer(DateTime at)
    {
        // Returns until the call in flight has completed.
        if (_pending is not { Call: { IsCompleted: true } done } p) return;
        _pending = null;
        // The spacing runs from the answer, not the ask.
        _nextCreateUtc = at.AddSeconds(_options.SpacingSeconds);
        // A failed call is treated as an answer with no object, carrying the inner exception's
        // message when there is one.
        var outcome = done.IsCompletedSuccessfully ? done.Result : new RampCreated(null, done.Exception?.InnerException?.Message ?? "the ramp link failed");
        // An answer that came after the aircraft was meant to be gone is removed again on arrival
        var wanted = _wanted.Any(w => string.Equals(w.Registration, p.Pick.Registration, StringComparison.OrdinalIgnoreCase));
        if (outcome.ObjectId is { } id)
        {
            if (_dropPending || !wanted)
            {
                // Removed at once: it arrived after a removal, or it is no longer in _wanted.
                _link.Remove(id);
                _logger.LogInformation("Ramp traffic: {Registration} came when it was no longer wanted: removed", p.Pick.Registration);
            }
            else
            {
                // Only now does the aircraft count as shown and become removable by registration.
                _shown[p.Pick.Registration] = id;
                // Where a stand-backed create went, for the hold check
                if (p.Stand is not null) _placed[p.Pick.Registration] = new RampSpot(p.Stand.Latitude, p.Stand.Longitude, p.Stand.RadiusM);
            }
        }
        else
        {
            // A failed create without a stand excludes the registration here; a refused stand only
            // sends it to the sim's placement next time.
            if (p.Stand is null) _failedHere.Add(p.Pick.Registration);
            else _parkRefused.Add(p.Pick.Registration);
            // Why an aircraft isn't where it should be shows in the log
            _logger.LogInformation("Ramp traffic: {Registration} wasn't parked: {Problem}", p.Pick.Registration, outcome.Problem);
            // No answer in time: nothing more is asked at this stand
            if (outcome.Problem is { } why && why.Contains("in time", StringComparison.Ordinal)) _stopHere = true;
        }
        // Cleared after every answer, so the mark never reaches the next create.
        _dropPending = false;
    }

    /// <summary>
    /// The field the aircraft is at, what its operators fly that the sim can show, and its ramp.
    /// A read that fails says why in its Problem.
    /// </summary>
    private async Task<RampRead> ReadAsync(double latitude, double longitude, CancellationToken ct)
    {
        try
        {
            // A link that won't start marks the read LinkFailed, which stops asking for the rest
            // of the flight.
            if (!await _link.StartAsync(ct))
                return new RampRead(null, null, null,
                    "The ramp link didn't start: the app's log says why", LinkFailed: true);
            // Cached models skip listing the titles and reading the types.
            var models = _models;
            if (models is null)
            {
                // What the sim has installed, matched to the types the operators fly
                var titles = await _link.ListAsync(ct);
                var types = await _world.TypesAsync(ct);
                models = RampTrafficRules.Models(titles, types, _options);
                _logger.LogInformation("Ramp traffic: this sim lists {Count} aircraft titles", models.Titles);
            }
            // The airport is looked up only when no field is known at this stand yet.
            var icao = _icao ?? await _world.AirportAsync(latitude, longitude, ct);
            // Not at an airport: Wanted is an empty list, not null, so TakeRead doesn't bring the
            // next read forward and it waits the full refresh.
            if (icao is null) return new RampRead(null, [], models, "Not at an airport the game knows");
            var ramp = await _world.RampAsync(icao, ct);
            var flying = await _world.FlyingAsync(ct);
            // What to park is chosen from the field's ramp and the operators flying, kept to types
            // with an installed model.
            var wanted = RampTrafficRules.Wanted(ramp, flying, models.For, _options);
            // Part reads that fail come back unset rather than failing the whole read.
            var places = await PlacesAsync(icao, latitude, longitude, ct);
            return new RampRead(icao, wanted, models, null, false, places);
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The message goes into Problem for the status; Wanted left null lets a retry come
            // within a minute.
            _logger.LogWarning(error, "Ramp traffic: the field's ramp couldn't be read");
            return new RampRead(null, null, null, "The field's ramp couldn't be read: " + error.Message);
        }
    }

    // What the field's ramp is drawn round: its stands and FBOs, which FBO each aircraft is at, the
    // player's stands, the sim's traffic and the aircraft's own wingspan. What can't be read this
    // time is left unread, and the sim picks the spots.
    private async Task<RampPlaces> PlacesAsync(string icao, double latitude, double longitude, CancellationToken ct)
    {
        // Turns a failed part read into null and logs it, so the rest can still be read.
        async Task<T> From<T>(Func<Task<T>> read, string what) where T : class
        {
            try { return await read(); }
            catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogInformation("Ramp traffic: {What} at {Icao} couldn't be read ({Problem}): the sim picks the spots", what, icao, error.Message);
                return null;
            }
        }
        var ground = await From(() => _world.GroundAsync(icao, ct), "the stands and FBOs");
        // Parking, traffic and wingspan are read only when the ground could be, since stands come
        // from it.
        var parking = ground is not null ? await From(() => _world.ParkingAsync(icao, ct), "the aircraft's FBOs") : null;
        // No held stands read counts as none held.
        var held = await From<IReadOnlyList<ChosenStand>>(async () => await _world.PlayerStandsAsync(icao, ct), "the player's stands") ?? [];
        var traffic = ground is not null ? await From(() => _link.TrafficOrNullAsync(TrafficRadius(latitude, longitude, ground), ct), "the sim's traffic") : null;
        var user = ground is not null ? await From(() => _link.UserAsync(ct), "the aircraft's wingspan") : null;
        // Without a new traffic read the earlier positions are kept.
        IReadOnlyList<(double, double)> positions = traffic is not null
            ? [.. traffic.Where(p => p.Length >= 2).Select(p => (p[0], p[1]))]
            : _places?.Traffic ?? [];
        // Without the user's wingspan the earlier one is kept; TrafficRead tells TakeRead whether
        // the positions are fresh.
        return new RampPlaces(ground, parking, held, positions, user?.WingspanM ?? _places?.WingspanM, traffic is not null);
    }

    // The stand for the named aircraft by its FBO, clear of the placed ones, the player's stands,
    // the player's aircraft and the sim's traffic; null where there is none or nothing to go on
    private SimStand StandFor(RampPick pick, bool taxiing)
    {
        // Taken once, so every check below sees the same read.
        var places = _places;
        // A stand needs the ground, the aircraft's FBO by registration, that FBO on the ground,
        // and a class for the type; any missing piece means no stand.
        if (places?.Ground is not { } ground || places.Parking is not { } parking ||
            parking.FboOf(pick.Registration) is not { } fboId ||
            ground.Fbos.FirstOrDefault(f => f.FboId == fboId) is not { } fbo ||
            _models?.ClassOf(pick.TypeName) is not { } ours) return null;
        // Every spot held against this one: the placed ones' stands, the player's stands and the
        // player's aircraft
        var held = _placed.Values.ToList();
        // The player's stands, each widened to the player's wingspan.
        held.AddRange(places.Held.Select(h => RampParkingRules.HeldSpot(h, places.WingspanM, _options)));
        // While taxiing the aircraft's current position is kept clear; parked, the stand it
        // settled on, falling back to the current position.
        if ((taxiing ? _here : _stand ?? _here) is { } player)
            held.Add(RampParkingRules.PlayerSpot(player.Latitude, player.Longitude, places.WingspanM, _options, taxiing));
        // Stands near the FBO are tried against the traffic and the held spots; a StandIn model
        // also passes the class of the type it clones.
        return RampParkingRules.StandFor(ground.Stands, (fbo.Latitude, fbo.Longitude), ours, places.Traffic, held, _standOptions,
            pick.Model.StandIn && _models.StandInType(pick.TypeName) is { } clone ? _models.ClassOf(clone) : null);
    }

    // The player's stands at the field, read again; null where they can't be
    private async Task<IReadOnlyList<ChosenStand>> HeldAsync(string icao, CancellationToken ct)
    {
        // Same failure handling as TrafficAsync: null unless a cancellation was asked for.
        try { return await _world.PlayerStandsAsync(icao, ct); }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(error, "Ramp traffic: the player's stands at {Icao} couldn't be read again", icao);
            return null;
        }
    }

    // The field's read, taken once it is in: whether there is a field to go on with
    private bool TakeRead(Task<RampRead> done, DateTime at)
    {
        // A read task that failed outright is treated as a read with nothing in it.
        var read = done.IsCompletedSuccessfully ? done.Result
            : new RampRead(null, default, null, "The field's ramp couldn't be read", false, null);
        // A link that didn't start: nothing more is asked in this flight
        if (read.LinkFailed) _linkEndedInSession = _session;
        // A failed read is tried again within a minute
        else if (read.Icao is null && read.Wanted is null && at.AddMinutes(1) < _nextReadUtc) _nextReadUtc = at.AddMinutes(1);
        // Models are kept even from a read that found no field.
        if (read.Models is not null) _models = read.Models;
        if (read.Icao is null)
        {
            if (read.Problem is not null) SetStatus(read.Problem);
            // A read without a field keeps the earlier field when one is known.
            return _icao is not null;
        }
        _icao = read.Icao;
        // Replacing these also replaces what Change compares against on the next steps.
        _wanted = read.Wanted ?? [];
        _places = read.Places;
        // Traffic counts as fresh only when the ground was read along with it.
        _trafficReadUtc = _places?.Ground is not null && _places.TrafficRead ? at : null;
        _heldReadUtc = at;
        // A field with nothing to park still counts, so the step goes on and removes anything no
        // longer wanted.
        if (_wanted.Count is 0)
            SetStatus("Nothing to park at " + _icao + ": no aircraft there with a native model");
        return true;
    }

    /// <summary>
    /// The count line: how many are parked, how many at FBOs, how many are coming and how many wait.
    /// </summary>
    internal static string ParkedLine(int shown, string icao, int atFbos, int coming, int waiting, bool stopped)
        => $"{shown} parked at {icao}" + (atFbos > 0 ? $" ({atFbos} at FBOs)" : "") +
           (coming > 0 ? $", {coming} coming" + (waiting > 0 ? $", {waiting} once parked" : "")
                       : stopped ? "; the sim stopped answering"
                       : waiting > 0 ? $", {waiting} once parked" : "");

    /// <summary>
    /// Removing a registration that isn't shown sends nothing.
    /// </summary>
    private void Remove(string registration, string why)
    {
        // The placed spot is dropped even when the registration isn't shown.
        _placed.Remove(registration);
        if (!_shown.Remove(registration, out var id)) return;
        _link.Remove(id);
        _logger.LogInformation("Ramp traffic: {Registration} removed: {Why}", registration, why);
    }

    private void RemoveAll(string why)
    {
        // Logged once with the count, not per aircraft.
        if (_shown.Count > 0) _logger.LogInformation("Ramp traffic: the {Count} parked removed: {Why}", _shown.Count, why);
        foreach (var id in _shown.Values) _link.Remove(id);
        _shown.Clear();
        _placed.Clear();
        if (_pending is not null) _dropPending = true;
    }

    /// <summary>
    /// Same as <see cref="RemoveAll"/>, for when the aircraft went with the sim's closing: no removal
    /// is sent.
    /// </summary>
    private void Forget(string why)
    {
        // Clears the same state as RemoveAll but sends no removals.
        if (_shown.Count > 0) _logger.LogInformation("Ramp traffic: the {Count} parked went with the sim: {Why}", _shown.Count, why);
        _shown.Clear();
        _placed.Clear();
        if (_pending is not null) _dropPending = true;
    }

    /// <summary>
    /// Everything tied to one stand: the next stand reads the field again and retries what failed
    /// here.
    /// </summary>
    private void ResetStand()
    {
        _stand = null;
        _parkedSinceUtc = null;
        _brakeWasSet = false;
        // A null ICAO makes the next read look up the airport again.
        _icao = null;
        _wanted = [];
        _places = null;
        _heldRead = null;
        _nextHeldUtc = DateTime.MinValue;
        // Refusals, failures and the stop apply to one stand only.
        _parkRefused.Clear();
        _trafficRead = null;
        _trafficReadUtc = _heldReadUtc = null;
        _trafficFailures = _waiting = 0;
        _failedHere.Clear();
        _stopHere = false;
        // A read still running is dropped; its result is never taken.
        _reading = null;
        // The next stand reads at once.
        _nextReadUtc = DateTime.MinValue;
    }

    private void SetStatus(string status)
    {
        // Unchanged text raises nothing, so the once-a-second steps don't flood listeners.
        if (status == Status) return;
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops the loop, lets go of the link's events and has the link clear what it created.</summary>
    public void Dispose()
    {
        // Only the first call runs; the flag also tells LinkEnded to do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // Cancels the token the loop waits on, which ends it.
        _loop?.Cancel();
        _link.Ended -= OnLinkEnded;
        _link.SimChanged -= OnSimChanged;
        if (_shown.Count > 0) _logger.LogInformation("Ramp traffic: the app closes with {Count} parked; the ramp link removes them", _shown.Count);
        // The link removes everything it created, shown or still in flight.
        _link.Clear();
    }

    /// <summary>
    /// The field's ramp as read: its stands and FBOs, which FBO each aircraft is at, the player's
    /// stands, the sim's traffic positions and the player's wingspan.
    /// </summary>
    private sealed record RampPlaces(RampGround Ground, RampParking Parking, IReadOnlyList<ChosenStand> Held, IReadOnlyList<(double, double)> Traffic, double? WingspanM, bool TrafficRead = true);

    /// <summary>
    /// What one read brought: the field, what it lets be parked there, and the models the link can
    /// create, any or all of which the read could get. A read that got nothing leaves them unset,
    /// and the tab what went wrong.
    /// </summary>
    private sealed record RampRead(string Icao, IReadOnlyList<RampPick> Wanted, RampModels Models, string Problem, bool LinkFailed = false, RampPlaces Places = null);
}
