/*
 * Runs the background agent's one-second loop: it waits for a device link, loads the server's
 * settings, builds the remote services on every link and the sim connection, orders, stand, tablet
 * and hub once per process, then on each tick decides whether to start, keep, park, send or hand
 * over a flight. A flight lives in a FlightRun with a tracking task, an optional sending task and
 * one cancellation source that stops both, and LetGoAsync is the one place that clears all of them
 * together. Coordination with the desktop app goes through a machine-wide named mutex opened
 * before a start, the active-flight marker file, and the resume mark written at hand-over. Server
 * orders and tablet Complete presses reach the same flight state through the hub, and a send is
 * waited on for at most twenty seconds before the caller gets an answer.
 */
using System.IO.Compression;
using System.Net;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Core.Inflight;
using BelveRo.App.Ramp;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Ramp;
using BelveRo.Contracts;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

using MicrosoftLoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;
using MicrosoftLogger = Microsoft.Extensions.Logging.ILogger;

namespace BelveRo.Agent;

/// <summary>
/// What the agent does when no Charter Inc is open: it stays linked to the account, watches
/// MSFS 2024 over SimConnect and registers with the server. When no flight is tracked it looks
/// once a second: if no Charter Inc window is open and a dispatched leg waits, it starts the
/// flight at the engine start, the parking brake's release or the first movement and tracks it.
/// A flight left open on the PC is taken up. A landed flight is parked until Complete is
/// pressed on the tablet or the hold ends, then sent. When Charter Inc signs in, a flight of the
/// agent's is handed over to it through the resume mark.
/// </summary>
internal sealed partial class AgentLoop : IAgentFlight, IAsyncDisposable
{
    /// <summary>
    /// Serves both as the status line and as the sign that the off warning was already logged: Off
    /// compares Status.Line with it before logging.
    /// </summary>
    private const string OffLine = "The server has the agent off for now. Trying again later.";
    /// <summary>
    /// Ground speed in knots from which a sample counts as the first movement: 1.9 kt starts
    /// nothing, 2.0 kt does.
    /// </summary>
    private const double MovingKt = 2;
    private const string HeldLine = "Parked. Press Complete on the tablet to send the flight.";

    private readonly MicrosoftLogger _logger;
    private readonly GameSettings _settings;
    private readonly AgentServer _server;
    private readonly MicrosoftLoggerFactory _loggerFactory;
    /// <summary>
    /// Starts at zero, so RunAsync's wait blocks until Linked releases it; after waking, the loop
    /// reads the device again rather than trusting the wake.
    /// </summary>
    private readonly SemaphoreSlim _linked = new(0);
    /// <summary>
    /// Built once per process and kept across relinks; its state changes nudge the hub and pass
    /// connection and closed-by-sim to the stand.
    /// </summary>
    private SimConnectManager? _sim;
    /// <summary>
    /// The four services are rebuilt on every link, so they always go through the current device's
    /// remote services.
    /// </summary>
    private ITripService? _trips;
    private IFlightLogStore? _flightLogs;
    private IPilotService? _pilot;
    private IAirportStore? _airports;
    /// <summary>
    /// Rebuilt on every link with the fresh services.
    /// </summary>
    private FuelGate? _fuelGate;
    /// <summary>
    /// Rebuilt on every link; AgentOrders reaches it through a lambda, so it always sees the newest
    /// one.
    /// </summary>
    private AgentStarts? _starts;
    /// <summary>
    /// Built once, on the first link, and kept afterwards.
    /// </summary>
    private AgentOrders? _orders;
    /// <summary>
    /// Built once; the tablet is wired to it in StartServices in both directions.
    /// </summary>
    private AgentSimHub? _simHub;
    /// <summary>The tablet's link. Built when linked.</summary>
    private AgentTablet? _tablet;
    /// <summary>
    /// Built once; Use rebinds it to the current link's services each time StartServices runs.
    /// </summary>
    private AgentStand? _stand;
    /// <summary>
    /// Whether the agent carries the tablet: the switch is on, a device is linked and Charter Inc's
    /// window isn't open.
    /// </summary>
    private volatile bool _carriesTablet;
    /// <summary>
    /// Fast mode's parking hold: a landed flight waits here until Complete is pressed on the
    /// tablet or the hold ends.
    /// </summary>
    private bool _held;
    /// <summary>
    /// Handed by ref to AgentOrders.TakeCabin; reset to MinValue for each new flight under
    /// _cabinGate, which also serialises OnCabin.
    /// </summary>
    private DateTime _cabinAtUtc;
    private readonly Lock _cabinGate = new();
    /// <summary>
    /// The flight going on, null when none. Set only in Begin and cleared only in LetGoAsync, which
    /// also clears _tracking, _sending and _runStop.
    /// </summary>
    private FlightRun? _run;
    /// <summary>
    /// The tracker's task: true when the flight finished, false when it stopped unfinished.
    /// </summary>
    private Task<bool>? _tracking;
    /// <summary>
    /// Set by BeginSend; null while the flight is tracked or parked.
    /// </summary>
    private Task<SendOutcome>? _sending;
    /// <summary>
    /// One source for both tracking and sending, so StopRunAsync cancels whichever is running.
    /// </summary>
    private CancellationTokenSource? _runStop;
    /// <summary>
    /// This PC's hold on the flight, machine-wide per the account dir.
    /// </summary>
    private Mutex? _flightLock;
    // 1 while a look runs, 0 otherwise
    private int _looking;
    /// <summary>
    /// The device id the services were last built for; a different id at the next link makes
    /// RunAsync call RelinkedAsync first.
    /// </summary>
    private Guid? _served;
    /// <summary>When the tablet switch was last read from the player settings.</summary>
    private DateTime _switchReadUtc = DateTime.MinValue;
    /// <summary>Charter Inc's window: seen open on the previous look.</summary>
    private bool _desktopWasOpen;
    /// <summary>The tablet switch as last read from the player settings.</summary>
    private bool _switchOn = true;
    /// <summary>
    /// Latches true at the first connection, so a closed-by-sim flag only counts once the agent has
    /// seen the simulator connected.
    /// </summary>
    private bool _simSeen;
    /// <summary>
    /// Cleared whenever the simulator is disconnected or has no sample; updated with its start time
    /// by WatchSimSession.
    /// </summary>
    private int? _seenSession;
    private DateTime _seenSessionSinceUtc;
    /// <summary>
    /// Set at the first look that finds the desktop closed and cleared while it is open; taking up
    /// a left flight waits DesktopGoneFor from it.
    /// </summary>
    private DateTime? _desktopGoneSinceUtc;
    /// <summary>
    /// Write time of the resume mark this agent last wrote, passed to AgentRules.UpdateUnderWay.
    /// </summary>
    private DateTime _ownMarkUtc;
    /// <summary>
    /// The previous look's sample; start triggers compare against it, and it is cleared whenever
    /// watching is interrupted, so a start always needs two consecutive samples.
    /// </summary>
    private SimSample? _previous;
    /// <summary>
    /// Starts at DateTime's default (MinValue), so the first watch asks the server at once.
    /// </summary>
    private DateTime _nextCheckUtc;
    /// <summary>
    /// Pause before a left flight is taken up, set one minute out after a tracking failure or a
    /// send that asked to try again later.
    /// </summary>
    private DateTime _takeUpAfterUtc;
    /// <summary>
    /// The dispatched leg from the last check; a Problem on it blocks every start trigger until the
    /// next check replaces it.
    /// </summary>
    private AgentStartPlan? _plan;
    /// <summary>
    /// Title and line of the last notice, joined, so Say drops an exact repeat.
    /// </summary>
    private string? _lastNotice;
    /// <summary>
    /// Written from the session's SamplesDropped event and swapped out with Interlocked.Exchange,
    /// so the drop is reported by one notice only.
    /// </summary>
    private string? _droppedWhy;

    /// <summary>
    /// Only sets up logging, settings and the Starting status; nothing connects until RunAsync
    /// runs.
    /// </summary>
    public AgentLoop(AgentServer server, MicrosoftLoggerFactory logs)
    {
        _server = server;
        _loggerFactory = logs;
        _logger = _loggerFactory.CreateLogger("Agent");
        _settings = new GameSettings(_loggerFactory.CreateLogger<GameSettings>());
        Status = new AgentStatus(AgentState.Starting, "Starting");
    }

    /// <summary>
    /// Replaced only through Set, which raises StatusChanged on a change.
    /// </summary>
    public AgentStatus Status { get; private set; }

    /// <summary>
    /// Raised when the agent's status changes, on the agent's thread. The window subscribes.
    /// </summary>
    public event Action<AgentStatus>? StatusChanged;

    /// <summary>
    /// A flight's coarse events in plain English: title, line. Raised on the agent's thread.
    /// </summary>
    public event Action<string, string>? Notice;

    /// <summary>
    /// MSFS 2024 was closed from inside, the moment that is seen.
    /// </summary>
    public event Action? SimClosed;

    /// <summary>
    /// The aircraft's last recorded state while a tracked flight is suspended.
    /// </summary>
    public SimSample? RestorePoint => _run?.Tracker is { IsSuspended: true } tracker ? tracker.LastKnownState : null;

    /// <summary>
    /// A flight of the agent's is going on: tracked, parked or being sent.
    /// </summary>
    public bool Flying => _run is not null;

    /// <summary>
    /// The server's session UUID of the agent's flight, once a flight is going on.
    /// </summary>
    public Guid? SessionId => Volatile.Read(ref _run)?.Flight.SessionId;

    /// <summary>
    /// True while a flight is being tracked.
    /// </summary>
    public bool Tracking => _run is not null && _tracking is { IsCompleted: false };

    /// <summary>
    /// True while a tracked flight is suspended for restore.
    /// </summary>
    public bool Interrupted => _run?.Tracker is { IsSuspended: true } tracker && _tracking is { IsCompleted: false };

    /// <summary>
    /// The server's answer for the flight most recently sent.
    /// </summary>
    public (Guid session, bool finished, string? why)? LastSent { get; private set; }

    /// <summary>
    /// True while the agent is looking or has a flight of its own going on.
    /// </summary>
    public bool Busy
    {
        get
        {
            // A full fence before the two reads, since Busy is asked from outside the agent's loop
            // while the loop writes both fields.
            Interlocked.MemoryBarrier();
            return Volatile.Read(ref _looking) == 1 || _run is not null;
        }
    }

    /// <summary>
    /// The window linked or relaunched: wake the loop instead of waiting on the timer.
    /// </summary>
    public void Linked() => _linked.Release();

    /// <summary>
    /// The agent's loop: wait for a link, read the server's settings, then look once a second
    /// while linked or while a flight is going on.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Each pass of the outer loop serves one link; the inner loop falls back here once the
        // device is gone and no flight is going on.
        while (!ct.IsCancellationRequested)
        {
            LinkedDevice? device = _server.Device;
            if (device is null)
            {
                // With a hub already built, it is registered for no device before waiting, so it
                // no longer stands for the old link.
                if (_simHub is not null) await WantHubAsync(null, DesktopOpen());
                Set(AgentState.NotLinked, "Not linked. Link this PC from the menu.");
                // Blocks until Linked is called or the loop is cancelled.
                await _linked.WaitAsync(ct);
                continue;
            }

            // Points the account paths at this device's account before any marker, mutex name or
            // recording path is read.
            AppPaths.UseAccount(device.Email);
            // A different device than the one served last: RelinkedAsync runs before the services
            // are rebuilt for the new one.
            if (_served is Guid served && served != device.DeviceId) await _server.RelinkedAsync();
            _served = device.DeviceId;

            Set(AgentState.Starting, "Reading the game's settings");
            // False means Unlinked already ran, so the next pass goes back to the device check.
            if (!await LoadSettingsAsync(ct)) continue;
            StartServices();

            // The inner loop keeps ticking after an unlink while a flight is going on, so that
            // flight can still end, be sent or be handed over.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while ((_server.Device is not null || _run is not null) && await timer.WaitForNextTickAsync(ct))
            {
                // Per-tick errors: the loop's own cancellation ends RunAsync, 401 forgets the
                // link, DEVICES_OFF pauses 30 s, anything else 5 s; the link is kept in the last
                // two cases.
                try { await TickAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (CharterApiException e) when (e.Status == HttpStatusCode.Unauthorized)
                {
                    // Revoked on the server: forget the link (a flight going on keeps it).
                    Unlinked();
                }
                catch (CharterApiException e) when (e.Code == "DEVICES_OFF")
                {
                    // Thirty seconds here, against OffWait's five minutes when the same answer
                    // comes while reading the settings.
                    Off();
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                }
                catch (Exception e)
                {
                    // The server isn't answering. Keep the link and try again.
                    _logger.LogWarning(e, "The agent's look failed; it looks again shortly");
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
                finally
                {
                    // Any look that ended without a flight closes the hold's mutex handle,
                    // covering a start that opened it and then threw.
                    if (_run is null) LetFlightGo();
                }
            }
        }
    }

    /// <summary>
    /// Reads the server's settings, retrying until the server answers (the agent may start before
    /// it). Returns false when the link is gone (no point trying again).
    /// </summary>
    private async Task<bool> LoadSettingsAsync(CancellationToken ct)
    {
        // Loops until the settings load, the link is refused, or ct is cancelled.
        while (true)
        {
            try
            {
                _settings.Apply(await _server.Api.SettingsAsync(ct), _settings.Loaded);
                return true;
            }
            catch (CharterApiException e) when (e.Status == HttpStatusCode.Unauthorized)
            {
                Unlinked();
                return false;
            }
            catch (CharterApiException e) when (e.Code == "DEVICES_OFF")
            {
                Off();
                // Five minutes between tries while devices are off; the status keeps OffLine so
                // the warning isn't logged again.
                await Task.Delay(OffWait, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter takes every failure except the loop's own cancellation, which
                // propagates and ends RunAsync.
                _logger.LogWarning(e, "The server's settings couldn't be read; asked again in 30 s");
                Set(AgentState.Starting, "Can't reach the server. Trying again.");
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }
    }

    /// <summary>
    /// Builds the services over the link, and once each the SimConnect connection, the orders,
    /// the stand and the hub with its tablet.
    /// </summary>
    private void StartServices()
    {
        // The remote services are created on every link; the connection, orders, stand and hub
        // below only when still null.
        RemoteServices remote = _server.Services;
        ITripService trips = remote.Create<ITripService>(null);
        IFlightLogStore flights = remote.Create<IFlightLogStore>(null);
        IPilotService pilotService = remote.Create<IPilotService>(null);
        IAirportStore airports = remote.Create<IAirportStore>(null);
        _trips = trips;
        _flightLogs = flights;
        _pilot = pilotService;
        _airports = airports;

        if (_sim is null)
        {
            // Created with the tracking options of the settings read at the first link only.
            _sim = new SimConnectManager(_loggerFactory.CreateLogger<SimConnectManager>(), AppClock.Time, _settings.Get<TrackingOptions>())
            {
                ConnectionName = "Charter Inc agent",
            };
            _sim.Start();
            SimConnectManager sim = _sim;
            // The local sim is captured so the handler reads the same manager it was attached to.
            _sim.StateChanged += (_, _) => { _simHub?.Nudge(); _stand?.Connection(sim.State == SimConnectionState.Connected, sim.ClosedBySim); };
        }

        // Fuel gate and start finder are rebuilt each link against the new services; the start
        // finder is given the validation's AirportRadiusNm.
        _fuelGate = new FuelGate(remote.Create<IFuelService>(null), _sim, airports, _settings.Get<EconomyOptions>(), _loggerFactory.CreateLogger<FuelGate>());
        _starts = new AgentStarts(trips, flights, pilotService, airports, _settings.Get<EconomyOptions>().Validation.AirportRadiusNm, false);
        // The lambda reads _starts at call time, so relinks that rebuild it reach the orders
        // without rebuilding them.
        _orders ??= new AgentOrders(new SimForOrders(_sim!, _logger), this, () => _starts!, AppClock.Time);
        if (_stand is null)
        {
            FacilityOptions facility = _settings.Get<FacilityOptions>();
            AgentStandGate gate = new(_settings, facility);
            RampObjects objects = new();
            // Lengths are read once, when the stand is built, and handed to it as lengths.For.
            AircraftLengths lengths = Lengths();
            AgentStand stand = _stand = new AgentStand(
                gate,
                facility,
                () => new RampLinkProcess(_loggerFactory.CreateLogger<RampLinkProcess>()),
                link => new StandMarshaller(link, gate, facility, _loggerFactory.CreateLogger<StandMarshaller>(), objects, _settings.Get<RampTrafficOptions>()),
                lengths.For,
                _loggerFactory);
            // The stand's notices are logged and raised directly, not through Say, so they skip
            // its repeat check.
            stand.Said += (title, line) => { _logger.LogInformation("{Title}: {Line}", title, line); Notice?.Invoke(title, line); };
            // Seeds the stand with the connection state, since StateChanged only reports later
            // changes.
            stand.Connection(_sim!.State == SimConnectionState.Connected, false);
        }
        // Runs on every link, so the stand works against the current device's trip, airport and
        // operator services.
        _stand!.Use(trips, remote.Create<IAirportService>(null), remote.Create<IOperatorService>(null));
        if (_simHub is null)
        {
            SimConnectManager sim = _sim!;
            // The tablet's link process is made on demand and keeps its last message in the log
            // directory.
            AgentTablet tablet = _tablet = new AgentTablet(
                () => new BelveRo.App.Efb.TabletLinkProcess(_loggerFactory.CreateLogger<BelveRo.App.Efb.TabletLinkProcess>())
                {
                    TrailFile = Path.Combine(AppPaths.LogDirectory, "tablet-last-message.txt"),
                },
                AppClock.Time,
                () => sim.PagesListen,
                _loggerFactory.CreateLogger("Tablet"));
            // Presence and CarriesTablet are delegates, so the hub reads them fresh each time it
            // reports.
            _simHub = new AgentSimHub(_server, _loggerFactory)
            {
                Presence = PresenceNow,
                CarriesTablet = () => _carriesTablet,
            };
            // Tablet traffic runs both ways through the hub: server frames go to
            // tablet.FromServer, the tablet's go up through TabletIn, and the first frame heard
            // nudges the hub.
            _simHub.Cabin += OnCabin;
            _simHub.TabletOut += tablet.FromServer;
            tablet.Up = _simHub.TabletIn;
            tablet.FirstHeard += _simHub.Nudge;
            // A registration or a hold report with Holds set makes the tablet greet the server
            // again.
            _simHub.Registered += registration =>
            {
                if (registration.Holds) tablet.HelloServerAgain();
            };
            _simHub.Holding += holding =>
            {
                if (holding.Holds) tablet.HelloServerAgain();
            };
        }
    }

    /// <summary>
    /// Reads the aircraft lengths from the embedded resource; a missing resource gives
    /// AircraftLengths.None, and so does bad JSON after a warning.
    /// </summary>
    private AircraftLengths Lengths()
    {
        try
        {
            using Stream? stream = typeof(AgentLoop).Assembly
                .GetManifestResourceStream("AircraftDrawings.json");
            if (stream is not null) return AircraftLengths.Parse(stream);
        }
        catch (System.Text.Json.JsonException exception)
        {
            _logger.LogWarning(exception, "The aircraft's lengths couldn't be read");
        }

        return AircraftLengths.None;
    }

    /// <summary>
    /// Registers the agent's hub for the device (or for none), follows the tablet switch, and
    /// re-registers when whether the agent carries the tablet changed.
    /// </summary>
    private async Task WantHubAsync(Guid? device, bool desktop)
    {
        // Carried only with the switch on, a device given and the desktop closed: with the desktop
        // open it is false whatever the switch says.
        bool carried = TabletSwitchOn(desktop) && device is not null && !desktop;
        bool carryChanged = carried != _carriesTablet;
        _carriesTablet = carried;
        AgentSimHub hub = _simHub!;
        await hub.WantAsync(device);
        // Re-registers only on a change while there is a device; with none there is nothing to
        // register.
        if (carryChanged && device is not null) hub.Reregister();
        // The tablet link is wanted only while carried and the hub's registration takes tablet
        // frames.
        _tablet!.Want(carried && hub.TabletFrames);
        // Ticked on every call, carried or not, with whether the simulator is connected.
        _tablet.Tick(_sim?.State == SimConnectionState.Connected);
    }

    /// <summary>
    /// Charter Inc's tablet switch from the player settings: re-read at most every
    /// <see cref="SwitchEvery"/>, and at once when Charter Inc's window has just closed.
    /// </summary>
    private bool TabletSwitchOn(bool desktop)
    {
        // The player settings are read only while the desktop is closed; while it is open the last
        // value is returned unchanged.
        DateTime now = AppClock.UtcNow;
        bool desktopLeft = _desktopWasOpen && !desktop;
        _desktopWasOpen = desktop;
        // Read at second 0, the next read comes at second 30, or at once on the look where the
        // desktop was open last time and is closed now.
        if (!desktop && (desktopLeft || now - _switchReadUtc >= SwitchEvery)) (_switchOn, _switchReadUtc) = (!PlayerSettings.Load().EfbLinkOff, now);
        return _switchOn;
    }

    public bool TabletOn => _tablet?.On ?? false;

    /// <summary>
    /// The window pressed refresh: the tablet link connects again.
    /// </summary>
    public void ReconnectTablet() => _tablet?.Reconnect();

    /// <summary>
    /// Only the line changes, so a state such as Flying or Parked is kept while devices are off.
    /// </summary>
    private void Off()
    {
        // Once at the warning, never once a second.
        if (Status.Line != OffLine) _logger.LogWarning("The server has linked devices off (DEVICES_OFF): the link is kept, asked again later");
        Set(Status.State, OffLine);
    }

    /// <summary>
    /// The server no longer carries this PC's link: the device's files are forgotten, unless a
    /// flight is going on, which keeps them.
    /// </summary>
    private void Unlinked()
    {
        // A flight going on keeps the link and the files; the PC must be linked again to send it.
        if (_run is not null)
        {
            Say("This PC was unlinked", "The flight is kept here. Link this PC again to send it.");
            return;
        }
        _logger.LogWarning("The server no longer takes this PC's link: it asks for a new one");
        LinkedDevice? linked = _server.Device;
        // Forgets the device's stored files; setting Device to null then ends the inner loop once
        // no flight is going on.
        if (linked is not null) LinkedDevice.Forget(linked.DeviceId);
        _server.Device = null;
        // A plan belongs to the old link, so it is dropped with it.
        _plan = null;
    }

    /// <summary>
    /// One look: keep tracking or take a dispatched leg up, then carry out the server's orders.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        // Marks the look for Busy; the finally always clears it, even when the look throws.
        Interlocked.Exchange(ref _looking, 1);
        try
        {
            // Unlinked and idle: the hub is only kept registered for no device.
            if (_server.Device is null && _run is null)
            {
                await WantHubAsync(null, DesktopOpen());
                return;
            }

            // Orders run after the look, so they see the flight state this look settled.
            await LookAsync(ct);
            await OrdersAsync(ct);
        }
        finally
        {
            Volatile.Write(ref _looking, 0);
        }
    }

    private async Task LookAsync(CancellationToken ct)
    {
        // Each look runs through: closed simulator, hub registration, the running flight, the open
        // desktop, a missing sample, a left flight, and last the start watch.
        SimConnectManager sim = _sim!;
        if (sim.State == SimConnectionState.Connected) _simSeen = true;

        // MSFS 2024 was closed from inside: a flight going on is sent at once and the loop's
        // flight stops.
        if (_simSeen && sim.ClosedBySim)
        {
            // Sends first, then stops the run, so the send gets its chance before StopRunAsync
            // cancels it.
            await SendAsSimClosesAsync();
            await StopRunAsync();
            SimClosed?.Invoke();
            return;
        }

        WatchSimSession(sim);
        bool desktop = DesktopOpen();
        // Open alone isn't enough for a hand-over: the desktop must also be ready for this data
        // and account directory.
        bool ready = desktop && AgentNames.DesktopReadyFor(AppPaths.DataDirectory, AppPaths.AccountDirectory);
        LinkedDevice? linked = _server.Device;
        // The hub stands for the device except while unlinked, or while the desktop is open and
        // the agent has no flight; then it is registered for none.
        await WantHubAsync(linked is null || (desktop && _run is null) ? null : linked.DeviceId, desktop);

        if (_run is not null)
        {
            // Order matters: a finished send, then a finished tracker, then a hand-over, so a
            // flight already ended is settled before it would be handed over.
            if (_sending is { IsCompleted: true }) await EndSendAsync();
            else if (_tracking is { IsCompleted: true }) await EndRunAsync();
            else if (ready) await HandOverAsync();
            else if (_sending is not null) Set(AgentState.Sending, "Sending the flight to the server");
            else if (_held) KeepOrSend(_run);
            else { SayDropped(); FlyingStatus(_run.Tracker, desktop); }
            return;
        }

        // Without a device no new flight is looked for, though a running one above still carries
        // on.
        if (_server.Device is null) return;

        if (desktop)
        {
            // The open desktop tracks, so the plan and previous sample are dropped and the stand
            // is put at rest; a later start needs fresh samples.
            _desktopGoneSinceUtc = null;
            _plan = null;
            _previous = null;
            _stand?.Rest();
            Set(AgentState.DesktopOpen, ready ? "Charter Inc is open, so it tracks." : "Charter Inc is open. Waiting for this account's sign-in.");
            return;
        }

        // Set only on the first closed look after the desktop was seen open, so the gone time
        // counts from then.
        _desktopGoneSinceUtc ??= AppClock.UtcNow;
        // Not connected, not running or no sample: the previous sample is dropped so a trigger
        // can't compare across the gap.
        if (sim.State != SimConnectionState.Connected || !sim.SimRunning || sim.LatestSample is not { } now)
        {
            _previous = null;
            Set(AgentState.WaitingForSim, "Waiting for a flight in MSFS 2024.");
            return;
        }

        // A flight left open on this PC is taken up, once Charter Inc has been gone a while, no
        // update is under way and a failed send's pause is over.
        if (ActiveFlightFile.Load() is { } attached)
        {
            // Never null here, since the line above set it when it was null.
            TimeSpan? gone = AppClock.UtcNow - _desktopGoneSinceUtc;
            // Closed at second 0, the flight is taken up from second 10, and only when no update
            // is under way and the take-up pause is over.
            if (gone < DesktopGoneFor || UpdateUnderWay() || AppClock.UtcNow < _takeUpAfterUtc)
            {
                Set(AgentState.Waiting, "A flight is open. Taking it up shortly.");
                return;
            }
            await TakeUpAsync(attached, ct);
            return;
        }

        // With no left flight, the watch for a dispatched leg's start runs.
        await WatchForStartAsync(now, ct);
    }

    /// <summary>
    /// Records the simulator's session id and the wall time of the sample that first showed it; a
    /// disconnect forgets the session.
    /// </summary>
    private void WatchSimSession(SimConnectManager sim)
    {
        if (sim.State != SimConnectionState.Connected || sim.LatestSample is not { } latest)
        {
            _seenSession = null;
            return;
        }
        if (_seenSession != latest.SimSession)
        {
            (_seenSession, _seenSessionSinceUtc) = (latest.SimSession, latest.WallUtc);
        }
    }

    /// <summary>
    /// True only when Charter Inc's own window is open for this data directory.
    /// </summary>
    private static bool DesktopOpen() => AgentNames.DesktopRunning(AppPaths.DataDirectory);

    /// <summary>
    /// Decided by AgentRules from the resume mark file, now, the time of the mark this agent last
    /// wrote, and the ten-minute UpdateWindow.
    /// </summary>
    private bool UpdateUnderWay() => AgentRules.UpdateUnderWay(AppPaths.ResumeMarkFile, AppClock.UtcNow, _ownMarkUtc, UpdateWindow);

    /// <summary>
    /// A missing or locked mark is let be: IO and access errors are swallowed.
    /// </summary>
    private static void ForgetResumeMark()
    {
        try { File.Delete(AppPaths.ResumeMarkFile); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Asks the server for a dispatched leg at most every <see cref="CheckEvery"/>, and starts it
    /// on the ground at the engine start, the parking brake's release or the first movement.
    /// </summary>
    private async Task WatchForStartAsync(SimSample now, CancellationToken ct)
    {
        // This look's sample is the next look's before.
        SimSample? previous = _previous;
        // The swap happens before any early return, so the next look always compares with this
        // sample.
        _previous = now;

        // Asks the server at most every thirty seconds; between checks the last plan stands.
        if (AppClock.UtcNow >= _nextCheckUtc)
        {
            _nextCheckUtc = AppClock.UtcNow + CheckEvery;
            // A null plan means no dispatched leg; a plan with a Problem is shown but never
            // started.
            _plan = await _starts!.DispatchedAsync(now, AppClock.UtcNow, ct);
            if (_plan is null) Set(AgentState.Waiting, "No dispatched leg. Dispatch one to fly it.");
            else if (_plan.Problem is { } problem) Set(AgentState.Waiting, _plan.Title + ": " + problem);
            else Set(AgentState.Ready, "Ready: " + _plan.Title + ". It starts with the engines.");
        }

        AgentStartPlan? plan = _plan;
        // A start needs a clean plan, a previous sample, and an unpaused aircraft on the ground.
        if (plan is null || plan.Problem is not null || previous is null || now.Paused || !now.OnGround) return;

        // First match wins: engine off to on, then brake set to released, then 2 kt or more; an
        // engine start that also releases the brake is logged as the engine start.
        string? trigger =
            !previous.EngineRunning && now.EngineRunning ? "the engine start" :
            previous.ParkingBrakeSet && !now.ParkingBrakeSet ? "the parking brake's release" :
            now.GroundSpeedKt >= MovingKt ? "the first movement" :
            null;
        if (trigger is null) return;

        _logger.LogInformation("Starting {Leg} at {Trigger}", plan.Title, trigger);
        // The outcome is only used when the start comes from an order through IAgentFlight; here
        // StartAsync reports it itself.
        await StartAsync(plan, ct);
    }

    /// <summary>
    /// Opens the flight, starts tracking at once, and sends it from there. The hold is
    /// taken before anything else runs, so a Charter Inc starting in the middle of this
    /// waits for the flight instead of registering a fresh one over the hand-over.
    /// </summary>
    private async Task<(bool Started, string Message)> StartAsync(AgentStartPlan plan, CancellationToken ct)
    {
        // The hold is opened before the desktop check, so either the desktop sees the hold or the
        // agent sees the desktop.
        HoldFlight();
        // Opened meanwhile: the hold is closed again and the start is left to the desktop.
        if (DesktopOpen())
        {
            // Charter Inc opened in the meantime: it starts its own flight.
            LetFlightGo();
            _logger.LogInformation("Charter Inc opened as {Leg} was about to start: it's Charter Inc's to start", plan.Title);
            Say("Charter Inc is open", "Start the flight there.");
            return (false, "Charter Inc is open on this PC: start the flight there.");
        }

        string fuel;
        // Only trip legs pass the fuel gate; freelance and other flights get a line without any
        // check.
        if (plan.Purpose is FlightPurpose.Company)
        {
            FuelGateResult gate;
            // Any failure other than the loop's own cancellation becomes a refusal carrying its
            // message.
            try { gate = await _fuelGate!.PrepareAsync(ct); }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A failed check refuses the start.
                _logger.LogError(exception, "The fuel check failed");
                gate = new FuelGateResult(false, "The fuel check failed: " + exception.Message);
            }

            if (!gate.CanStart)
            {
                LetFlightGo();
                return Refused(plan, gate.Message);
            }

            fuel = gate.Message;
        }
        else
        {
            fuel = plan.Purpose is FlightPurpose.Freelance
                ? "Freelance for " + plan.OperatorName + ": the operator fuels it."
                : "No trip and no company fuel.";
        }

        // Named from the UTC start time to the second, in yyyyMMdd-HHmmss form with a trailing Z.
        string file = $"flight-{AppClock.UtcNow:yyyyMMdd-HHmmss}Z.jsonl";
        // The session id isn't known yet; it is filled in once the server opens the flight.
        ActiveFlight flight = new(file, plan.AircraftId, AppClock.UtcNow, plan.Purpose, false, null, plan.LegId);
        // A streaming session: samples go to the server as the flight is flown.
        FlightSessionClient session = NewSession(stream: true);
        try
        {
            await session.StartAsync(flight.AircraftId, flight.Purpose, flight.RecordingFile, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A flight the server didn't open leaves nothing behind: the session is disposed and
            // the hold closed.
            await session.DisposeAsync();
            LetFlightGo();
            _logger.LogWarning(exception, "The server didn't open the flight");
            // FLIGHT_IN_PROGRESS and the server's blockers get their own lines; blockers are
            // joined with single spaces, and anything else gets a retry line.
            string reason = exception switch
            {
                CharterApiException { Code: "FLIGHT_IN_PROGRESS" } => "Another flight is open on the server. Open Charter Inc to sort it out.",
                // What blocks the start, in the server's own words.
                CharterApiException { Blockers.Count: > 0 } caught => string.Join(" ", caught.Blockers),
                _ => "The server didn't open the flight. It's asked again shortly.",
            };
            return Refused(plan, reason);
        }

        // The server's session id and whether it streams are copied onto the flight.
        flight = flight with { SessionId = session.Session.Id, Streamed = session.Streamed };
        // A fresh cabin per flight, reset before the run starts.
        CabinController cabin = new(_settings.Get<InflightOptions>());
        cabin.Reset();

        _logger.LogInformation("Tracking started for {Leg}; recording to {File}; {Fuel}; the cabin {Cabin}", plan.Title, flight.RecordingFile, fuel, session.CabinOnServer ? "on the server" : "here");
        // Begin sets _run, the tracking task and the status; the notice follows.
        Begin(new FlightRun(_sim!, NewTracker(), flight, session, cabin, _settings.Get<InflightOptions>(), _logger));
        Say("Flight started", plan.Title + ". " + fuel);
        return (true, "Tracking started: fly the flight. " + fuel);
    }

    Task<(bool ok, string message)> IAgentFlight.StartAsync(AgentStartPlan plan, CancellationToken ct)
    {
        // Started from an order: a flight already open on the PC refuses the start, and the line
        // says whether its recording is still there.
        if (ActiveFlightFile.Load() is not { } open) return StartAsync(plan, ct);
        string problem = System.IO.File.Exists(Path.Combine(AppPaths.RecordingsDirectory, open.RecordingFile))
            ? "A flight is open on this PC: the agent takes it up in a moment."
            : "A flight is open on this PC without its recording. Open Charter Inc to sort it out.";
        return Task.FromResult((false, problem));
    }

    private (bool Started, string Message) Refused(AgentStartPlan plan, string why)
    {
        // The problem on the plan blocks triggers until the next check, pushed thirty seconds out,
        // replaces it.
        _plan = plan with { Problem = why };
        _nextCheckUtc = AppClock.UtcNow + CheckEvery;
        Set(AgentState.Waiting, plan.Title + ": " + why);
        Say("The flight didn't start", why);
        return (false, why);
    }

    private async Task OrdersAsync(CancellationToken ct)
    {
        AgentSimHub hub = _simHub!;
        // Drains every order heard since the last look, one at a time.
        while (hub.Orders.TryRead(out HeardOrder heard))
        {
            SimOrder order = heard.Order;
            _logger.LogInformation("The server ordered {Kind} ({Order}), heard {Seconds:F1} s ago", order.Kind, order.Id, (AppClock.Time.GetUtcNow() - heard.HeardAt).TotalSeconds);
            // The order starts at once; WithinWaitAsync gives the answer the server gets, whether
            // or not the order has finished by then.
            Task<(bool Done, string Message)> carrying = _orders!.CarryOutAsync(heard, ct);
            await hub.AnswerAsync(order, await _orders!.WithinWaitAsync(heard, carrying, ct), ct);
            // An order still running after its answer is awaited here, so the next order waits for
            // it, and its final message is logged.
            if (!carrying.IsCompleted) _logger.LogInformation("The server's {Kind} order, after its answer: {Text}", order.Kind, (await carrying).Message);
        }
    }

    /// <summary>
    /// Complete pressed on the tablet: answer at once when the send already happened,
    /// otherwise release the hold so the send happens now and answer when it lands (at most
    /// twenty seconds).
    /// </summary>
    public async Task<(bool ok, string message)> CompleteAsync(CancellationToken ct)
    {
        // The flight this send is asked about, captured at once.
        Guid? asked = SessionId;
        // A finished tracker is settled first, which may park, send or let the flight go.
        if (_tracking is { IsCompleted: true }) await EndRunAsync();
        // Asked was read before the settling above, so an answer kept in LastSent is matched to
        // the same flight.
        if (_run is not { } run)
        {
            // Already sent: the same flight's answer is repeated.
            return LastSent is { session: var id } queued && id == asked
                ? (queued.finished, queued.why)
                : (false, "The flight stopped before it was parked. It's sent when it's taken up.");
        }
        // Only a parked flight is sent here; one still tracking has no send yet and gets the
        // no-parked-flight answer below.
        if (_held)
        {
            _held = false;
            _logger.LogInformation("Complete pressed: flight {File} is sent", run.Flight.RecordingFile);
            BeginSend(run);
        }

        Task<SendOutcome>? sending = _sending;
        if (sending is null) return (false, "There's no parked flight to complete.");
        // The linked source lets the twenty-second delay be cancelled once the send wins, or by
        // ct.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Past twenty seconds the send keeps going; the look's EndSendAsync picks it up later.
        if (await Task.WhenAny(sending, Task.Delay(CompleteWait, waiting.Token)) != sending)
            return (true, "The flight is on its way to the server. Its report follows.");
        await waiting.CancelAsync();
        SendOutcome outcome = await EndSendAsync();
        // A send that stopped or failed without an answer line gets the kept-here line.
        return (outcome.Sent, outcome.Answer ?? "The flight wasn't sent yet. It's kept here and sent at the next try.");
    }

    /// <summary>
    /// The server ordered the flight discarded: tracking stops, the discard is kept on the
    /// marker, and the flight is sent.
    /// </summary>
    /// <param name="reason">Why, in one line: logged beside what the agent did.</param>
    public async Task<(bool ok, string message)> DiscardAsync(string reason, CancellationToken ct)
    {
        // Called from an order while a flight is going on.
        FlightRun run = _run!;
        // Stops tracking and waits for it; any error is only logged, since the discard goes on.
        _runStop!.Cancel();
        try { await _tracking!; } catch (Exception exception) { _logger.LogWarning(exception, "The flight's tracking ended with an error as it was discarded"); }
        _tracking = null;
        _runStop.Dispose();
        // A fresh source, so the send started below isn't cancelled at once by the one just
        // cancelled.
        _runStop = new CancellationTokenSource();
        (ActiveFlight flight, string what) = AgentFlightEnd.Discard(run.Tracker, run.Flight, reason, AppClock.UtcNow);
        // The marker is rewritten only when Discard set Stopped on the flight; a failed write is
        // logged and the send still goes.
        if (flight.Stopped is not null)
        {
            try { ActiveFlightFile.Save(flight); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Flight {File}'s marker couldn't keep its discard: the server hears of it now all the same", run.Flight.RecordingFile);
            }
        }
        _logger.LogInformation("Flight {File} discarded as ordered ({Reason}): {What}", run.Flight.RecordingFile, reason, what);
        // The answer follows the same twenty-second wait as CompleteAsync.
        BeginSend(run);
        Task<SendOutcome> sending = _sending!;
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (await Task.WhenAny(sending, Task.Delay(CompleteWait, waiting.Token)) != sending)
            return (true, what + " It's on its way to the server.");
        await waiting.CancelAsync();
        SendOutcome outcome = await EndSendAsync();
        return outcome.Sent ? (true, what) : (false, "The server didn't take it yet. It's kept here and sent at the next try.");
    }

    /// <summary>What the PC's end of the link sees right now.</summary>
    private SimPresence PresenceNow()
    {
        // Read by the hub on demand; every field is null while the simulator isn't connected.
        SimConnectManager? sim = _sim;
        bool connected = sim?.State == SimConnectionState.Connected;
        SimSample? sample = connected ? sim!.LatestSample : null;
        // Ready only while connected and the pages aren't listening.
        bool ready = connected && !sim!.PagesListen;
        return new SimPresence(
            connected,
            ready,
            sample?.Latitude,
            sample?.Longitude,
            sample?.OnGround,
            sample?.GroundSpeedKt,
            sample?.AircraftTitle is { Length: > 0 } title ? title : null,
            sample?.AtcModel is { Length: > 0 } model ? model : null,
            sample?.FuelLb,
            TabletHeard: _tablet?.Heard ?? false,
            SessionId: SessionId);
    }

    /// <summary>The server's cabin for the flight, taken only while the flight's cabin is on the
    /// server.</summary>
    private void OnCabin(SimCabin heard)
    {
        // A cabin heard for a flight whose cabin stays here is ignored.
        FlightRun? current = Volatile.Read(ref _run);
        if (current?.Session is not { CabinOnServer: true }) return;
        // The gate serialises this with Begin's reset of _cabinAtUtc.
        using var gate = _cabinGate.EnterScope();
        AgentOrders.TakeCabin(current.Cabin, current.Flight.SessionId, heard, ref _cabinAtUtc);
    }

    private void Begin(FlightRun run)
    {
        // Starting a flight drops the plan, previous sample and hold, and resets the cabin time
        // for the new flight.
        _plan = null;
        _previous = null;
        _held = false;
        lock (_cabinGate) _cabinAtUtc = DateTime.MinValue;
        // The source is made before _run is set, so anything that sees _run also finds a source to
        // cancel.
        _runStop = new CancellationTokenSource();
        _run = run;
        AgentStand? stand = _stand;
        if (stand is not null)
        {
            // Only trip legs are watched with their leg id; other flights are watched without one.
            run.Sampled += stand.Sampled;
            stand.Watch(run.Flight.Purpose != FlightPurpose.Company ? (Guid?)null : run.Flight.LegId);
        }
        // Tracking runs in the background; LookAsync sees it end through _tracking's completion.
        _tracking = run.RunAsync(_runStop.Token);
        _simHub?.Nudge();
        FlyingStatus(run.Tracker, DesktopOpen());
    }

    private void FlyingStatus(FlightTracker tracker, bool desktop)
    {
        // Suspended wins over the desktop being open, which wins over the plain phase line.
        if (tracker.IsSuspended)
        {
            Set(AgentState.Suspended, "Flight interrupted. Restore the aircraft from the menu.");
        }
        else if (desktop)
        {
            Set(AgentState.Flying, "Tracking here until Charter Inc signs in.");
        }
        else
        {
            Set(AgentState.Flying, $"Tracking: {tracker.Phase}");
        }
    }

    /// <summary>
    /// The tracker ended: a failed or unfinished flight is let go and stays open on the PC, a
    /// finished one is sent now or parked.
    /// </summary>
    private async Task EndRunAsync()
    {
        // Runs only once _tracking has completed, so the await doesn't block.
        FlightRun run = _run!;
        bool ended;
        try
        {
            ended = await _tracking!;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Tracking failed; the flight stays open");
            ended = false;
            // A tracking failure ends like an unfinished flight, and its take-up waits a minute.
            _takeUpAfterUtc = AppClock.UtcNow + TimeSpan.FromMinutes(1); // no point retrying the take-up at once
        }
        _tracking = null;
        // Unfinished: the session closes and the hold is released, while the marker stays for a
        // later take-up.
        if (!ended)
        {
            await LetGoAsync(run);
        }
        else if (HoldEnds(run) is { } sendNow)
        {
            _logger.LogInformation("Flight {File} is parked and sent now: {Why}", run.Flight.RecordingFile, sendNow);
            BeginSend(run);
        }
        else
        {
            // Parked: each look then calls KeepOrSend until Complete is pressed or the hold ends.
            _held = true;
            _logger.LogInformation("Flight {File} is parked: it's sent when Complete is pressed on the tablet, or within {Minutes:0} minutes", run.Flight.RecordingFile, AgentHold.HoldFor.TotalMinutes);
            Set(AgentState.Parked, HeldLine);
            Say("Flight parked", "Press Complete on the tablet to send it.");
        }
    }

    /// <summary>
    /// Why the hold ends now, or null while it stays.
    /// </summary>
    private string? HoldEnds(FlightRun run)
    {
        // AgentHold weighs whether the tablet takes frames, whether it was heard lately, the
        // block-in time, now and whether the simulator closed itself.
        return AgentHold.Ends(_simHub?.TabletFrames ?? false, _tablet?.HeardLately(AppClock.UtcNow) ?? false, run.Tracker.Result.BlockInUtc, AppClock.UtcNow, _sim?.ClosedBySim ?? false);
    }

    /// <summary>
    /// The hold on a parked flight, re-evaluated: sent once the hold ends.
    /// </summary>
    private void KeepOrSend(FlightRun run)
    {
        // Called on every look while parked; the status line is set again, Set skipping it when
        // unchanged.
        if (HoldEnds(run) is not { } sendNow) { Set(AgentState.Parked, HeldLine); return; }
        _held = false;
        _logger.LogInformation("Flight {File} waited for the tablet's Complete and is sent now: {Why}", run.Flight.RecordingFile, sendNow);
        BeginSend(run);
    }

    /// <summary>
    /// MSFS 2024 closed mid-flight: a finished or parked flight is sent right away, waiting at
    /// most <see cref="CompleteWait"/> for the answer.
    /// </summary>
    private async Task SendAsSimClosesAsync()
    {
        // Nothing going on: nothing to send.
        FlightRun? run = _run;
        if (run is null) return;
        if (_tracking is { IsCompleted: true }) await EndRunAsync();
        // Settling the tracker may have let the flight go already.
        if (_run is null) return;
        if (_held)
        {
            _held = false;
            _logger.LogInformation("MSFS 2024 closed with flight {File} parked: it's sent now", run.Flight.RecordingFile);
            BeginSend(run);
        }

        Task<SendOutcome>? sending = _sending;
        if (sending is null) return;
        // No token on the delay: it waits the full twenty seconds at most, then StopRunAsync
        // cancels a send still running.
        if (await Task.WhenAny(sending, Task.Delay(CompleteWait)) == sending)
        {
            await EndSendAsync();
        }
        else
        {
            // The cancelled send keeps the marker, so the flight is sent at the next take-up.
            _logger.LogWarning("Flight {File} wasn't sent within {Seconds:0} s of MSFS 2024 closing: it's kept, sent at the next take-up", run.Flight.RecordingFile, CompleteWait.TotalSeconds);
        }
    }

    private void BeginSend(FlightRun run)
    {
        Set(AgentState.Sending, "Sending the flight to the server");
        // The send uses the run's token, so StopRunAsync and a hand-over can stop it.
        _sending = SendAsync(run, _runStop!.Token);
    }

    /// <summary>
    /// Ends the flight on the server, uploads the recording when the server wants it, and
    /// clears the marker once the server has answered.
    /// </summary>
    private async Task<SendOutcome> SendAsync(FlightRun run, CancellationToken ct)
    {
        // The marker is cleared only after the server answers, never on failure or cancellation.
        ActiveFlight flight = run.Flight;
        try
        {
            FlightSessionResponse session = await AgentFlightEnd.SendAsync(run.Session, run.Tracker, ct);
            // Checked after ending the flight on the server: a flight that never left the stand
            // clears the marker without any upload.
            if (AgentFlightEnd.NeverLeftTheStand(run.Tracker))
            {
                ActiveFlightFile.ClearIf(flight.RecordingFile);
                _logger.LogInformation("Flight {File} discarded on the server: it never left the stand", flight.RecordingFile);
                return new SendOutcome(Sent: true, TryAgainLater: false, "Flight discarded", "It never left the stand, so nothing was recorded.");
            }

            // The recording goes up only when the server asks; a failed upload is logged and the
            // flight still counts as sent.
            if (session.RecordingWanted)
            {
                try
                {
                    await run.Session.UploadRecordingAsync(Gzipped(flight.RecordingFile), ct);
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _logger.LogWarning(exception, "Sending the recording of flight {Session} failed", session.Id);
                }
            }

            // ClearIf clears the marker only while it still names this recording.
            ActiveFlightFile.ClearIf(flight.RecordingFile);
            _logger.LogInformation("Flight {Session} ({File}) is {Status} on the server{Note}", session.Id, flight.RecordingFile, session.Status, session.Note is { Length: > 0 } note ? ": " + note : "");
            return new SendOutcome(Sent: true, TryAgainLater: false, "Flight sent", Outcome(session));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled: no title, so no notice and no answer, and the marker stays.
            _logger.LogInformation("Sending flight {File} stopped: it stays open for whoever takes it up", flight.RecordingFile);
            return new SendOutcome(Sent: false, TryAgainLater: false);
        }
        catch (Exception exception)
        {
            // Offline or the server's away: the flight stays open, sent at the next take-up.
            _logger.LogError(exception, "Sending the flight failed; it stays open, sent at the next try");
            // Any other failure asks for a one-minute pause before the take-up tries again.
            return new SendOutcome(Sent: false, TryAgainLater: true, "The flight wasn't sent yet", "It's kept here and sent at the next try.");
        }
    }

    /// <summary>
    /// Forgets a finished run once its send has an answer, and keeps the answer for
    /// <see cref="LastSent"/>.
    /// </summary>
    private async Task<SendOutcome> EndSendAsync()
    {
        // Read before the await, since LetGoAsync below clears _run.
        FlightRun? run = _run;
        SendOutcome outcome = await _sending!;
        _sending = null;
        if (outcome.TryAgainLater)
        {
            // Delays the take-up of the still-open flight by a minute.
            _takeUpAfterUtc = AppClock.UtcNow + TimeSpan.FromMinutes(1);
        }

        if (outcome.Title is { } title)
        {
            // A drop note is added to this notice and taken out of _droppedWhy, so it isn't said
            // again.
            string problem = Interlocked.Exchange(ref _droppedWhy, null) is null ? "" : " The server dropped some samples.";
            Say(title, outcome.Line + problem);
        }

        // Kept only with an answer and a session id, so CompleteAsync can repeat it for the same
        // flight.
        if (outcome.Answer is { } answer && run?.Flight.SessionId is { } utcIdentity)
        {
            LastSent = (utcIdentity, outcome.Sent, answer);
        }

        // Every ended send lets the run go, sent or not.
        await LetGoAsync(run!);
        return outcome;
    }

    /// <summary>
    /// keepFlight keeps the hold open and any drop note, so a hand-over can report both itself.
    /// </summary>
    private async Task LetGoAsync(FlightRun run, bool keepFlight = false)
    {
        try
        {
            await run.Session.DisposeAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The flight's session didn't close cleanly");
        }

        if (!keepFlight) SayDropped();
        // The stand hears whether the tracker finished.
        _stand?.Ended(run.Tracker.IsComplete);
        _runStop?.Dispose();
        _run = null;
        _tracking = null;
        _sending = null;
        _runStop = null;
        _held = false;
        _simHub?.Nudge();
        // The hold closes last, after the run's state is cleared.
        if (!keepFlight) LetFlightGo();
    }

    /// <summary>
    /// The named mutex is created without taking ownership; keeping the handle keeps the name in
    /// being until LetFlightGo disposes it.
    /// </summary>
    private void HoldFlight() => _flightLock ??= new Mutex(false, AgentNames.AgentFlight(AppPaths.DataDirectory, AppPaths.AccountDirectory));

    private void LetFlightGo()
    {
        _flightLock?.Dispose();
        _flightLock = null;
    }

    /// <summary>Stops the loop's flight: cancels its run and waits out what was in flight. Keeps
    /// the flight's hold for a hand-over.</summary>
    public async Task StopRunAsync(bool keepFlight = false)
    {
        // Nothing going on: nothing to stop, and the hold is left as it is.
        if (_run is not { } run) return;
        // One token stops both tracking and a send under way.
        _runStop?.Cancel();
        try
        {
            // Both are awaited, so nothing still writes when the run is let go.
            if (_tracking is { } tracking) await tracking;
            if (_sending is { } sending) await sending;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The flight's tracking ended with an error as it stopped");
        }

        await LetGoAsync(run, keepFlight);
    }

    /// <summary>
    /// Charter Inc signed in while the agent had a flight: the agent stops without sending, saves
    /// the hand-over beside the recording and writes the resume mark, so Charter Inc's Resume
    /// takes the flight up.
    /// </summary>
    private async Task HandOverAsync()
    {
        // Tracked is read before StopRunAsync, which clears _sending.
        FlightRun run = _run!;
        bool tracked = _sending is null;
        try
        {
            // The hold is kept through the stop and closed in the finally, after the hand-over is
            // written.
            await StopRunAsync(keepFlight: true);
            (ActiveFlight? recorded, bool unreadable) = await MarkerAsync();
            // Another flight's marker: not this flight's to hand over.
            if (!unreadable && recorded?.RecordingFile != run.Flight.RecordingFile) return;
            // Without a recording there's no last sample, and no hand-over file is saved, though
            // the resume mark is still written.
            SimSample? last = LastRecorded(run.Flight.RecordingFile);
            bool written = await TriedAsync(() =>
            {
                // The flag is true when the flight was being sent, was suspended or had finished,
                // rather than being tracked.
                if (last is not null) AgentHandOver.Save(run.Flight.RecordingFile, last.WallUtc, !tracked || run.Tracker.IsSuspended || run.Tracker.IsComplete);
                // Written after the hand-over file, so a reader of the mark finds the hand-over
                // already saved.
                _ownMarkUtc = WriteResumeMark(run.Flight.RecordingFile);
            });
            // The drop note rides on the hand-over notice, so the SayDropped in the finally has
            // nothing left to say.
            string problem = Interlocked.Exchange(ref _droppedWhy, null) is null ? "" : " The server dropped some samples.";
            if (!written)
            {
                _logger.LogWarning("Flight {File}'s hand-over couldn't be written: Charter Inc's Resume takes it up", run.Flight.RecordingFile);
                Say("Flight left to Charter Inc", "Resume it on the Trip page." + problem);
                return;
            }

            _logger.LogInformation("Charter Inc is ready: flight {File} handed to it", run.Flight.RecordingFile);
            Say("Flight handed to Charter Inc", (tracked && !run.Tracker.IsComplete ? "It tracks from here." : "It sends it from here.") + problem);
        }
        finally
        {
            SayDropped();
            LetFlightGo();
        }
    }

    /// <summary>Reads the flight's marker, again after 200 ms while the read asks for another try,
    /// at most five times.</summary>
    private static async Task<(ActiveFlight? Flight, bool Unreadable)> MarkerAsync()
    {
        // Five reads at most with 200 ms between, about 0.8 s of waiting; an unreadable marker
        // after the fifth is returned as it stands.
        int attempt = 1;
        while (true)
        {
            ActiveFlight? flight = ActiveFlightFile.Read(out bool unreadable);
            if (!unreadable || attempt == 5) return (flight, unreadable);
            await Task.Delay(200);
            attempt++;
        }
    }

    /// <summary>
    /// Writes the resume mark naming the recording, with its own write time kept beside it.
    /// </summary>
    /// <returns>The mark's write time, as the file system stamped it.</returns>
    private DateTime WriteResumeMark(string recordingFile)
    {
        // Written under a .tmp name first, so the mark's own name only ever names a file written
        // in full.
        string file = AppPaths.ResumeMarkFile;
        string written = file + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(written, recordingFile);
        // The time is read from the written temp file, and that is the time kept beside the mark
        // and returned.
        DateTime utc = File.GetLastWriteTimeUtc(written);
        try { AgentRules.SaveOwnMark(file, utc); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "The resume mark's time couldn't be kept beside it");
        }

        // Onto the resume mark's own name in one move.
        File.Move(written, file, overwrite: true);
        return utc;
    }

    private async Task<bool> TriedAsync(Action write)
    {
        // Five tries at most, 200 ms apart, retrying only IO and access errors; any other error
        // propagates.
        int attempt = 1;
        while (true)
        {
            try
            {
                write();
                return true;
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                if (attempt == 5)
                {
                    _logger.LogWarning(caught, "A write failed {Attempts} times", attempt);
                    return false;
                }
                await Task.Delay(200);
            }
            attempt++;
        }
    }

    /// <summary>
    /// The recording's last readable sample, or null without a recording.
    /// </summary>
    private static SimSample? LastRecorded(string recordingFile)
    {
        // No recording file: null, so no hand-over is saved.
        string path = Path.Combine(AppPaths.RecordingsDirectory, recordingFile);
        if (!File.Exists(path)) return null;
        // Opened with ReadWrite sharing, so it can be read while another process still has the
        // file open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        SimSample? last = null;
        // An unreadable line ends the read; the last sample read before it is kept.
        try { foreach (SimSample sample in SampleJson.Read(reader)) last = sample; }
        catch (FormatException) { }
        return last;
    }

    /// <summary>
    /// Restores MSFS 2024's aircraft to the restore point, while there is one and MSFS 2024 is
    /// connected.
    /// </summary>
    public void Restore()
    {
        // Only a suspended tracker gives a restore point, and a simulator must have been built.
        if (RestorePoint is not { } point || _sim is not { } sim) return;
        sim.Restore(point);
        _logger.LogInformation("Restore asked: {Lat:F4}, {Lon:F4}, {Alt:F0} ft", point.Latitude, point.Longitude, point.AltitudeFt);
    }

    private FlightSessionClient NewSession(bool stream)
    {
        // Each flight gets its own session client, built against the server's API and tracker and
        // the economy's flight checks.
        FlightSessionClient client = new(_server.Api, _server.Tracker(), _settings.Get<EconomyOptions>().FlightChecks)
        {
            Stream = stream,
            // Whether the cabin runs on the server follows the hub's current registration, and is
            // false without one.
            ServerCabin = _simHub?.Registration?.CabinOnServer ?? false,
        };
        client.Refused += why =>
        {
            if (why is not null) _logger.LogWarning("The server refused the flight's samples: {Why}", why);
        };
        // Only the latest reason is kept, written for SayDropped or the end of the send to report.
        client.SamplesDropped += why => Volatile.Write(ref _droppedWhy, why);
        return client;
    }

    /// <summary>
    /// Each tracker gets Copy() of the tracking and validation options.
    /// </summary>
    private FlightTracker NewTracker() => new(_settings.Get<TrackingOptions>().Copy(), _settings.Get<EconomyOptions>().Validation.Copy());

    /// <summary>
    /// Maps the server's status to the notice line; an unknown status is shown as it came.
    /// </summary>
    private static string Outcome(FlightSessionResponse session) => session.Status switch
    {
        "Settled" => "Settled. Its report is on Home in Charter Inc.",
        "Held" => "Kept for review. It's applied once reviewed.",
        "Abandoned" => "Discarded: it counts as never having departed.",
        "Rejected" => "Reviewed and voided.",
        _ => "The server has it (" + session.Status + ").",
    };

    private static byte[] Gzipped(string recordingFile)
    {
        // The gzip stream is disposed before ToArray, so its final block is written; leaveOpen
        // keeps the memory stream readable afterwards.
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var input = new FileStream(Path.Combine(AppPaths.RecordingsDirectory, recordingFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            input.CopyTo(gzip);
        return output.ToArray();
    }

    private void Set(AgentState state, string line)
    {
        // A status equal in state and line raises nothing, so the once-a-second looks don't flood
        // StatusChanged.
        if (Status.State == state && Status.Line == line) return;
        Status = new AgentStatus(state, line);
        StatusChanged?.Invoke(Status);
    }

    /// <summary>
    /// The server dropping some of what the agent sends is said once.
    /// </summary>
    private void SayDropped()
    {
        // Taken out with Interlocked.Exchange, so a drop is reported once; a reason with no text
        // gets the stock line.
        string? why = Interlocked.Exchange(ref _droppedWhy, null);
        if (why is not null) Say("Some samples were dropped", why.Length > 0 ? why : "The server couldn't take them. It flags the flight.");
    }

    /// <summary>
    /// A notice, logged and raised, unless it repeats the last one.
    /// </summary>
    private void Say(string title, string line)
    {
        // Only an exact repeat of the previous notice is dropped; the same notice after a
        // different one is said again.
        string notice = title + line;
        if (notice == _lastNotice) return;
        _lastNotice = notice;
        _logger.LogInformation("{Title}: {Line}", title, line);
        Notice?.Invoke(title, line);
    }

    public async ValueTask DisposeAsync()
    {
        // The run is stopped first, while the session and hub still exist to close it.
        await StopRunAsync();
        LetFlightGo();
        if (_stand is not null) await _stand.DisposeAsync();
        // The tablet's Dispose runs on the thread pool and is awaited there.
        if (_tablet is not null) await Task.Run(_tablet.Dispose);
        if (_simHub is not null) await _simHub.DisposeAsync();
        _sim?.Dispose();
        _linked.Dispose();
    }

    /// <summary>
    /// Between the server checks for a dispatched leg.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long the desktop must be closed before a left flight is taken up.
    /// </summary>
    private static readonly TimeSpan DesktopGoneFor = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The window given to AgentRules.UpdateUnderWay.
    /// </summary>
    private static readonly TimeSpan UpdateWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Between settings reads while the server has devices off.
    /// </summary>
    private static readonly TimeSpan OffWait = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Between reads of the tablet switch from the player settings.
    /// </summary>
    private static readonly TimeSpan SwitchEvery = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long Complete, a discard or a closing simulator waits for a send's answer.
    /// </summary>
    private static readonly TimeSpan CompleteWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// What a send came to; a null Title means no notice and no answer.
    /// </summary>
    private sealed record SendOutcome(bool Sent, bool TryAgainLater, string? Title = null, string? Line = null)
    {
        /// <summary>
        /// Sent with Title "Flight sent" and Line "Settled. …" gives "Flight completed. Settled.
        /// …"; any other title is kept as it is, and no title gives null.
        /// </summary>
        public string? Answer => Title is { } title
            ? (Sent && title == "Flight sent" ? "Flight completed" : title) + ". " + Line
            : null;
    }
}
