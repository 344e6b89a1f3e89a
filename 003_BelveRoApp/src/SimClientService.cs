/*
 * Makes this process the shared server's sim client. Start wires the hub's events, the page's
 * press delegates and local change events, then RunAsync joins the hub and sends a presence on a
 * clamped period, or sooner when Nudge releases the semaphore. Registration and holding replies
 * decide, through Follow, whether the tablet's messages go up to the server. They also set
 * _twoPcs, which decides whether the server's cabin reports reach the pages and lets a live board
 * of this page's own flight be skipped. Work for the pages is posted to the dispatcher through
 * Later or OnUi. DisposeAsync unhooks the local events and cancels the shared token.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using BelveRo.App.Efb;
using BelveRo.App.Pages;
using BelveRo.App.Themes;
using BelveRo.Contracts;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

namespace BelveRo.App;

/// <summary>
/// This process as the server's sim client. It runs only when the shared
/// server serves. The tablet's link, the cabin's presses and the server's
/// flight orders ride through the sim hub. The server's cabin and live flight
/// come to this PC's pages.
/// </summary>
public sealed class SimClientService : IAsyncDisposable
{
    private SharedWorld _shared;
    private SimConnectManager _sim;
    private FlightPageViewModel _flight;
    private EfbBridge _bridge;
    private ILogger<SimClientService> _log;

    /// <summary>
    /// Cancelled only by DisposeAsync. The presence loop and every hub call take its token, so
    /// disposing ends the loop and cancels pending sends.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Starts empty with a maximum of one, so Nudge can bank at most one early wake-up: several
    /// changes between ticks make one extra presence, not one each.
    /// </summary>
    private readonly SemaphoreSlim _nudge = new(0, 1);
    private SimHubClient? _hub;
    /// <summary>
    /// 0 until Start first gets past its checks. Interlocked.Exchange sets it to 1, so a second
    /// Start returns before subscribing the handlers twice.
    /// </summary>
    private int _started;

    // Whether the server both sends the tablet's frames and runs the cabin.
    private volatile bool _twoPcs;

    // The flight this process's own page carries, as of the last presence.
    private volatile object? _ownSession;

    // The last cabin the server reported, for the pages to take up once the
    // cabin comes to this PC.
    private SimCabin? _lastCabin;
    /// <summary>
    /// Guards _lastCabin together with the switch of _twoPcs. Without it, a report could land after
    /// OnRegistered read _lastCabin but before _twoPcs became true, and that newest cabin would
    /// never reach the pages.
    /// </summary>
    private readonly Lock _cabinGate = new();

    /// <summary>
    /// Only stores the collaborators: nothing is subscribed or joined until Start.
    /// </summary>
    public SimClientService(SharedWorld shared, SimConnectManager sim, FlightPageViewModel flight, EfbBridge bridge, ILogger<SimClientService> logger)
    {
        _shared = shared;
        _sim = sim;
        _flight = flight;
        _bridge = bridge;
        _log = logger;
    }

    /// <summary>
    /// The window's dispatcher, when set; otherwise the application's is used.
    /// </summary>
    internal System.Windows.Threading.Dispatcher? Ui { get; set; }

    /// <summary>
    /// Ui wins when set. Otherwise the application's dispatcher is used, or null when no WPF
    /// application runs, in which case Later and OnUi run their work on the calling thread.
    /// </summary>
    private System.Windows.Threading.Dispatcher? UiNow =>
        Ui ?? System.Windows.Application.Current?.Dispatcher;

    /// <summary>
    /// Settings that go into the registration changed: register again.
    /// </summary>
    public static void SettingsChanged() => Changed?.Invoke();

    /// <summary>
    /// SimBrief's name, saved on the page: sent on to the server.
    /// </summary>
    public static void SimBriefSaved(string name) => SimBriefChanged?.Invoke(name);

    /// <summary>
    /// Static events: Start adds this instance's handlers and DisposeAsync removes them, since a
    /// static event would otherwise keep the service reachable.
    /// </summary>
    private static event Action? Changed;
    private static event Action<string>? SimBriefChanged;

    /// <summary>
    /// Joins the hub, if the server serves, and starts relaying. Does nothing
    /// when there's no shared server or when it has already started.
    /// </summary>
    public void Start()
    {
        // Shared is checked before the exchange, so returning because there is no shared server
        // leaves _started at 0.
        if (!_shared.Shared || Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        var hub = _hub = _shared.SimHub(Registration);
        hub.Registered += OnRegistered;
        hub.Holding += OnHolding;
        hub.Dropped += OnDropped;
        hub.TabletOut += _bridge.FromServer;
        // Two handlers on Cabin, run in this order: the page takes every report, then OnCabin
        // keeps the live ones and forwards them only while _twoPcs is set.
        hub.Cabin += _flight.TakeServerCabin;
        hub.Cabin += OnCabin;
        // Runs on the thread pool so the hub's callback returns at once; CarryOutAsync logs its
        // own failures.
        hub.Order += order => Task.Run(() => CarryOutAsync(order));
        // The page's presses now come here, and they are refused with a message until the hub has
        // a registration.
        _flight.ServerCabinPress = PressAsync;
        _flight.ServerFlightPress = FlightPressAsync;
        _shared.FlightLive += OnFlightLive;
        _bridge.LinkSwitched += Reregister;
        ThemeLook.Changed += Reregister;
        Changed += Reregister;
        SimBriefChanged += OnSimBriefSaved;
        _sim.StateChanged += OnSimChanged;

        // Not awaited: Start returns at once, and the loop runs until _stopping is cancelled or it
        // fails.
        Task.Run(() => RunAsync(hub, _stopping.Token));
    }

    /// <summary>
    /// What this machine registers with: its surface, this build, its link,
    /// its theme, its stands setting and its SimBrief name.
    /// </summary>
    private SimRegister Registration()
    {
        // Keeps the text before the first '+': a version "A+B" registers as "A", and one without
        // '+' is kept whole.
        var build = AppPaths.Version.Split('+')[0];
        const string surface = "desktop";
        bool link = _bridge.LinkOn;
        string theme = ThemeLook.Current;
        bool locations = PlayerSettings.Load().StandsOn;
        // A blank name trims to empty and registers as null, so the server gets no name rather
        // than an empty one.
        string? simbrief = AccountSettings.Load().SimBriefIdentity.Trim();
        return new SimRegister(surface, build, link, theme, locations,
            !string.IsNullOrEmpty(simbrief) ? simbrief : null);
    }

    private async Task RunAsync(SimHubClient hub, CancellationToken ct)
    {
        try
        {
            // A false start ends the loop quietly, and no presence is ever sent.
            if (!await hub.StartAsync(ct))
            {
                return;
            }

            while (!ct.IsCancellationRequested)
            {
                // The server's PresenceSeconds is clamped to 2 to 60 seconds, and 5 is used before
                // registering. A server asking for 1 gets 2; one asking for 300 gets 60.
                var period = TimeSpan.FromSeconds(Math.Clamp(hub.Registration?.PresenceSeconds ?? 5, 2, 60));
                // Returns early when Nudge releases. On timeout it returns false instead of
                // throwing, and the result is ignored, so both paths send.
                await _nudge.WaitAsync(period, ct);
                // Unregistered, there is nothing to report: the loop just waits again, every 5
                // seconds.
                if (hub.Registration is null)
                {
                    continue;
                }
                try
                {
                    await hub.PresenceAsync(await PresenceAsync(), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One missed presence: the next one goes in seconds.
                    _log.LogDebug(ex, "The sim's presence couldn't be sent: the next one goes in a few seconds");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The tablet and the cabin stay this PC's.
            _log.LogWarning(ex, "The sim hub's loop stopped: the tablet and the cabin stay this PC's");
            // Any other failure hands the tablet back to this PC: null means it is served here.
            _bridge.ServeFromServer(null);
        }
    }

    /// <summary>
    /// This PC's sim, as the server's sim client reports it: the page's flight
    /// when it has one, and whether this process's tablet link has been heard.
    /// </summary>
    private async Task<SimPresence> PresenceAsync()
    {
        // Read on the page's dispatcher: the property is set on it.
        var ui = UiNow;
        // With no dispatcher, the property is read on this pool thread.
        Guid? session = ui is not null ? await ui.InvokeAsync(() => _flight.SessionNow) : _flight.SessionNow;
        // Kept so OnFlightLive can skip the server's board for this very flight.
        _ownSession = session;

        var state = _sim.State;
        bool connected = state == SimConnectionState.Connected;
        // A sample is used only while connected. Otherwise every position and fuel field goes as
        // null, not as a stale value.
        var sample = connected ? _sim.LatestSample : null;
        bool speakers = connected && !_sim.PagesListen;
        // Empty titles and models go as null, and the link counts as heard only when it is on and
        // has been heard this session.
        return new SimPresence(
            connected, speakers,
            sample?.Latitude, sample?.Longitude, sample?.OnGround, sample?.GroundSpeedKt,
            string.IsNullOrEmpty(sample?.AircraftTitle) ? null : sample.AircraftTitle,
            string.IsNullOrEmpty(sample?.AtcModel) ? null : sample.AtcModel,
            sample?.FuelLb,
            _bridge.LinkOn && _bridge.HeardThisSession,
            session);
    }

    /// <summary>
    /// Something this PC knows: press the server's presence loop on instead
    /// of waiting for its next tick.
    /// </summary>
    private void Nudge()
    {
        try
        {
            // At most one release can be pending. A second throws SemaphoreFullException, caught
            // below, so repeated nudges collapse into one.
            _nudge.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already waiting to resend at the next tick anyway.
        }
    }

    /// <summary>
    /// A sim connection change is reported at once instead of at the next tick.
    /// </summary>
    private void OnSimChanged(object? sender, EventArgs e) => Nudge();

    internal void OnRegistered(SimRegistration registration)
    {
        _flight.ServerCabinOffered = registration.CabinOnServer;
        _log.LogInformation(
            "Registered on the server's sim hub: {Holds}; the tablet's messages from the server {Frames}, the cabin on the server {Cabin}",
            registration.Holds ? "holds the sim" : "the sim held by the " + (registration.HeldBy ?? "other") + " client",
            registration.TabletFrames, registration.CabinOnServer);
        Follow(registration.Holds);
        using (_cabinGate.EnterScope())
        {
            bool wasTwo = _twoPcs;
            // Two PCs needs both: frames from the server and the cabin on the server. Either one
            // alone keeps OnCabin from handing reports to the pages.
            _twoPcs = registration.TabletFrames && registration.CabinOnServer;
            // Held elsewhere only when this client doesn't hold the sim and the hub names a
            // holder. TellHeld reads the _twoPcs just set above, so this order matters.
            TellHeld(!registration.Holds && registration.HeldBy is not null, registration.HolderSim);

            // Taken over: the last cabin the server reported comes to the pages.
            if (!wasTwo && _twoPcs && _lastCabin is { } owed)
            {
                Later(() => _flight.TakeRemoteCabin(owed));
            }
        }

        // A new registration sends presence at once, so the server learns the page's flight
        // without waiting a tick.
        Nudge();
    }

    /// <summary>
    /// The hub's word on who holds the sim.
    /// </summary>
    internal void OnHolding(SimHolding holding)
    {
        Follow(holding.Holds);
        TellHeld(!holding.Holds && holding.HeldBy is not null, holding.HolderSim);
    }

    /// <summary>
    /// The cabin's hold state to the page.
    /// </summary>
    private void TellHeld(bool elsewhere, bool? holderSim = null)
    {
        // Copied before posting, so the page gets _twoPcs as of this call, not as of when the
        // dispatcher runs the work.
        bool live = _twoPcs;
        // A null holderSim counts as true: only an explicit false passes false.
        Later(() => _flight.SimHeld(live, elsewhere, holderSim != false));
    }

    /// <summary>
    /// The server cabin's reports: kept, and taken by this PC's pages while
    /// the server runs the cabin.
    /// </summary>
    internal void OnCabin(SimCabin cabin)
    {
        // Reports without Live are neither kept nor forwarded, so _lastCabin only ever holds a
        // live one.
        if (cabin.Live is null) { return; }
        using var _ = _cabinGate.EnterScope();
        _lastCabin = cabin;
        if (_twoPcs)
        {
            Later(() => _flight.TakeRemoteCabin(cabin));
        }
    }

    /// <summary>
    /// A live board from the server, unless it is this process's own flight.
    /// </summary>
    internal void OnFlightLive(FlightLiveState state)
    {
        // Skipped only when the server runs the cabin and the board's session equals the one last
        // reported. With _twoPcs false, every board goes to the page.
        if (_twoPcs && _ownSession is Guid own && own == state.SessionId) { return; }
        Later(() => _flight.TakeRemoteLive(state));
    }

    /// <summary>
    /// Runs the work on the page's dispatcher, or right here when there is none.
    /// </summary>
    private void Later(Action work)
    {
        // BeginInvoke posts and returns, so the work runs later and in post order. With no
        // dispatcher it runs at once on the caller's thread.
        if (UiNow is { } ui)
        {
            ui.BeginInvoke(work);
        }
        else
        {
            work();
        }
    }

    /// <summary>
    /// Sends the tablet's messages up to the server while this client holds
    /// the sim, the server sends the tablet's frames and the link is on;
    /// otherwise the tablet is served here.
    /// </summary>
    private void Follow(bool holds)
    {
        // All three must hold: this client holds the sim, the registration has TabletFrames, and
        // the link is on. A null Registration counts as no frames. Passing Up sends tablet
        // messages to the server.
        _bridge.ServeFromServer(holds && _hub?.Registration is { TabletFrames: true } && _bridge.LinkOn
            ? Up : null);
    }

    /// <summary>
    /// The server's word that the sim dropped: the tablet and the cabin are
    /// this PC's again.
    /// </summary>
    private void OnDropped()
    {
        // _twoPcs keeps its last value here, so TellHeld passes that value to the page.
        _flight.ServerCabinOffered = false;
        _bridge.ServeFromServer(null);
        TellHeld(false);
    }

    /// <summary>
    /// Registers again with the server.
    /// </summary>
    private void Reregister() => Task.Run(async () =>
    {
        // A null answer means no registration for now. It is logged at debug level and not retried
        // here.
        if (_hub is not null && await _hub.RegisterAsync(_stopping.Token) is null)
        {
            _log.LogDebug("The sim hub's registration waits for its connection");
        }
    });

    /// <summary>
    /// One tablet message, to the server; a failure is logged.
    /// </summary>
    private void Up(string eventName, string json)
    {
        // Read once, so the send uses this client even if the field changes later.
        var hub = _hub;
        if (hub is null) { return; }
        // Not awaited: the tablet's caller isn't held up, and separate sends may finish in any
        // order.
        _ = Task.Run(async () =>
        {
            try
            {
                await hub.TabletInAsync(eventName, json, _stopping.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "The tablet's {Event} couldn't reach the server", eventName);
            }
        });
    }

    /// <summary>
    /// The server's order, carried out here against this PC's pages, and the
    /// answer sent back.
    /// </summary>
    private async Task CarryOutAsync(SimOrder order)
    {
        _log.LogInformation("The server ordered {Kind} ({Order})", order.Kind, order.Id);
        (bool Ok, string? Text) answer;
        try
        {
            // Kinds are matched as exact strings. A "sign" order without a SignOn value falls to
            // the default and is answered as unknown.
            answer = order.Kind switch
            {
                "start" => await OnUi(() => _flight.StartFromServerAsync(order.LegId, order.Checkride, StartWait, order.Purpose)),
                "finish" => await OnUi(() => _flight.FinishFromServerAsync(order.SessionId)),
                "sign" when order.SignOn is bool on => await OnUi(() => Task.FromResult(_flight.SetCockpitSign(on))),
                "abandon" => (false, "Abandon the flight on Charter Inc's Trip page."),
                "restore" => (false, "Restore the aircraft from Charter Inc's Flight step."),
                _ => (false, "Charter Inc doesn't know that order: update it."),
            };
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The server's {Kind} order failed", order.Kind);
            // Any exception, cancellation included, becomes a failed answer that carries its
            // message.
            answer = (false, "It didn't work: " + ex.Message);
        }
        _log.LogInformation("The server's {Kind} order: {Text}", order.Kind, answer.Text);
        var hub = _hub;
        if (hub is null) { return; }
        try
        {
            await hub.OrderDoneAsync(new SimOrderDone(order.Id, answer.Ok, answer.Text), _stopping.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "The answer to the server's {Kind} order couldn't be sent", order.Kind);
        }
    }

    /// <summary>
    /// A cabin press, forwarded over the sim hub, and its answer.
    /// </summary>
    private async Task<(bool Ok, string? Text)> PressAsync(string action)
    {
        // Refused with text rather than an exception until the hub has a registration. Errors from
        // the hub call itself go to the caller.
        if (_hub is not { Registration: not null } hub)
        {
            return (false, "The server runs this cabin: Charter Inc is reconnecting to it.");
        }
        var answer = await hub.PressAsync(action, _stopping.Token);
        return (answer.Ok, answer.Text);
    }

    /// <summary>
    /// Same guard as PressAsync. The action and its optional choice travel together as one
    /// SimFlightPress.
    /// </summary>
    private async Task<(bool Ok, string? Text)> FlightPressAsync(string action, string? choice)
    {
        if (_hub is not { Registration: not null } hub)
        {
            return (false, "Charter Inc is reconnecting to the server: press it again in a moment.");
        }
        var answer = await hub.FlightPressAsync(new SimFlightPress(action, choice), _stopping.Token);
        return (answer.Ok, answer.Text);
    }

    /// <summary>
    /// This PC's SimBrief name, sent to the server.
    /// </summary>
    private void OnSimBriefSaved(string name) => Task.Run(async () =>
    {
        // Dropped without a registration, but the saved name still goes out when Registration is
        // next built.
        if (_hub is not { Registration: not null } hub)
        {
            return;
        }
        try
        {
            await hub.SimBriefAsync(name.Trim(), _stopping.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "The SimBrief name couldn't be saved on the server: plans fetched there use the one it has");
        }
    });

    /// <summary>
    /// InvokeAsync on a task-returning function gives a task of a task. Unwrap makes callers wait
    /// for the work to finish, not just for it to start on the dispatcher.
    /// </summary>
    private Task<T> OnUi<T>(Func<Task<T>> work)
    {
        var ui = UiNow;
        return ui is null ? work() : ui.InvokeAsync(work).Task.Unwrap();
    }

    public ValueTask DisposeAsync()
    {
        Changed -= Reregister;
        SimBriefChanged -= OnSimBriefSaved;
        _shared.FlightLive -= OnFlightLive;
        ThemeLook.Changed -= Reregister;
        _bridge.LinkSwitched -= Reregister;
        _sim.StateChanged -= OnSimChanged;
        // Cancelled last, after the unhooking: this ends the presence loop and every hub call that
        // took the token.
        _stopping.Cancel();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Twenty seconds, passed as the wait for a "start" order.
    /// </summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(20);
}
