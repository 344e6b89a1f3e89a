/*
 * Keeps one sim hub connection for the linked device. WantAsync opens it when a device is held,
 * closes it when the device changes, and replaces a run that ended once five minutes have passed
 * since it was made. Each connection forwards cabin, tablet, holding and registration events and
 * feeds the server's orders into the inbox. A background loop started by WantAsync sends the sim's
 * presence on every nudge or at the interval the server sets. Callers read _hub once into a local,
 * so sends that race a StopAsync act on the old connection or skip.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Contracts;
using BelveRo.Online;

namespace BelveRo.Agent;

/// <summary>
/// The agent's end of the sim hub: the one connection toward the server that carries the sim's presence, the
/// orders that move it and the answers that report how they went, and the tablet's messages both ways.
/// </summary>
/// <remarks>
/// One connection for the whole agent. Everything here is best-effort: without the connection, the agent flies
/// as it does without the hub.
/// </remarks>
internal sealed class AgentSimHub(AgentServer server, ILoggerFactory logs) : IAsyncDisposable
{
    /// <summary>
    /// A connection whose run has ended is replaced only after it has existed this long, which
    /// keeps a failing server from being retried in a tight loop.
    /// </summary>
    private static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Orders heard on the connection are queued here, and Orders exposes them to the agent.
    /// </summary>
    private readonly ILogger _logger = logs.CreateLogger("SimHub");
    private readonly AgentOrderInbox _inbox = new(AppClock.Time);

    /// <summary>Wakes the sim hub's own loop for an early presence.</summary>
    private readonly SemaphoreSlim _nudge = new(initialCount: 0, maxCount: 1);

    /// <summary>
    /// Null whenever no device is wanted. StopAsync clears it first, so calls arriving during
    /// shutdown see no hub.
    /// </summary>
    private SimHubClient? _hub;
    private Guid? _device;
    /// <summary>
    /// A Stopwatch timestamp taken when the connection was made, compared against AskAgainAfter in
    /// WantAsync.
    /// </summary>
    private long _madeAt;
    private CancellationTokenSource? _running;
    private Task? _work;
    /// <summary>
    /// Written by the registration callback and by StopAsync, and read from other threads through
    /// TabletFrames, hence volatile.
    /// </summary>
    private volatile bool _frames;

    /// <summary>The sim's own presence, from whatever the agent knows when it asks.</summary>
    public required Func<SimPresence> Presence { get; init; }

    /// <summary>Whether the agent carries the tablet, as told to the server on registration.</summary>
    public required Func<bool> CarriesTablet { get; init; }

    /// <summary>The server's answer to the registration.</summary>
    public SimRegistration? Registration => _hub?.Registration;

    /// <summary>Whether the tablet's messages should go over the sim hub, as the server's registration answer says.</summary>
    public bool TabletFrames => _frames;

    /// <summary>The cabin state the server sends.</summary>
    public event Action<SimCabin>? Cabin;

    /// <summary>A tablet message from the server: its event name and JSON.</summary>
    public event Action<string, string>? TabletOut;

    /// <summary>The answer to the registration.</summary>
    public event Action<SimRegistration>? Registered;

    /// <summary>Who holds the sim, as the server reports it.</summary>
    public event Action<SimHolding>? Holding;

    /// <summary>The server's orders, oldest first.</summary>
    public ChannelReader<HeardOrder> Orders => _inbox.Orders;

    /// <summary>
    /// Brings the sim hub to the device it should be: opens the connection (and registers) for a device the
    /// agent's linking now holds, and takes it down for one it lost. A run that ended is started over after a while.
    /// </summary>
    public async Task WantAsync(Guid? device)
    {
        // && binds tighter than ||, so the hub is stopped either when the device differs, or when
        // its run has completed and more than five minutes have passed. A run that failed two
        // minutes in stays down until five minutes after its creation.
        if (_hub is not null && (_device != device || _work is { IsCompleted: true } && System.Diagnostics.Stopwatch.GetElapsedTime(_madeAt) > AskAgainAfter))
            await StopAsync();

        // No device leaves everything down. A hub still present here belongs to the same device
        // and is kept.
        if (device is null || _hub is not null)
            return;

        // Registering is passed as a delegate, so each registration builds its message fresh from
        // the current settings.
        var hub = _hub = SimHubClient.Create(
            server.Url,
            () => Task.FromResult(server.Device?.Token),
            Registering,
            o => o.Headers["User-Agent"] = AgentServer.UserAgent);
        _device = device;
        _madeAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // The inbox and the event handlers are attached before RunAsync starts the connection, so
        // nothing from the first registration is missed.
        _inbox.Listen(hub);

        hub.Cabin += cabin => Cabin?.Invoke(cabin);
        hub.TabletOut += (eventName, json) => TabletOut?.Invoke(eventName, json);
        hub.Holding += holding => Holding?.Invoke(holding);
        hub.Registered += registration =>
        {
            _logger.LogInformation(
                "Registered on the server's sim hub: {Holds}; the tablet's messages from the server {Frames}, the cabin on the server {Cabin}",
                registration.Holds ? "holds the sim" : $"the sim held by the {registration.HeldBy ?? "other"} client",
                registration.TabletFrames,
                registration.CabinOnServer);

            // A registration answer from a connection already replaced still raises Registered,
            // but it cannot set the current connection's tablet flag.
            if (ReferenceEquals(_hub, hub))
                _frames = registration.TabletFrames;
            Registered?.Invoke(registration);
        };

        // Each connection gets its own token source, so StopAsync cancels only the loop of the hub
        // it tears down.
        _running = new CancellationTokenSource();
        var running = _running.Token;
        _work = Task.Run(() => RunAsync(hub, running));
    }

    private SimRegister Registering()
    {
        // Settings are loaded on every registration, which is what lets Reregister carry a changed
        // theme. Any theme other than Soft, in any letter case, becomes Midnight.
        var settings = PlayerSettings.Load();
        var theme = string.Equals(settings.Theme, "Soft", StringComparison.OrdinalIgnoreCase) ? "Soft" : "Midnight";
        // Everything after the first '+' of the version is dropped, so "1.2.3+abc" is sent as
        // "1.2.3".
        return new SimRegister(
            "agent",
            AppPaths.Version.Split('+')[0],
            CarriesTablet(),
            theme,
            settings.StandsOn);
    }

    /// <summary>
    /// Registers again, so the server learns of a changed setting such as the theme. Fires in the background.
    /// </summary>
    public void Reregister()
    {
        var hub = _hub;
        if (hub is null)
            return;

        _ = Task.Run(async () =>
        {
            // A null answer means the connection isn't up yet and is only logged.
            if (await hub.RegisterAsync() is null)
                _logger.LogDebug("The sim hub's registration waits for its connection");
        });
    }

    /// <summary>
    /// A tablet message for the server, sent in the background. One that can't get out is logged and dropped.
    /// </summary>
    public void TabletIn(string eventName, string json)
    {
        // When no hub exists the message is dropped without a log.
        var hub = _hub;
        if (hub is null)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await hub.TabletInAsync(eventName, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The tablet's {Event} couldn't reach the server", eventName);
            }
        });
    }

    /// <summary>
    /// When the connection never starts, the loop returns and leaves _work completed, which
    /// WantAsync treats as a run to retry once AskAgainAfter has passed.
    /// </summary>
    private async Task RunAsync(SimHubClient hub, CancellationToken ct)
    {
        try
        {
            // Presence is sent only after a registration answer has arrived. Until then the loop
            // just waits.
            if (!await hub.StartAsync(ct))
                return;

            while (!ct.IsCancellationRequested)
            {
                // The presence goes on every nudge and, otherwise, at the server's cadence. A presence that can't
                // get out is dropped, not queued: the next tick says it again.
                if (hub.Registration is not null)
                {
                    try
                    {
                        await hub.PresenceAsync(Presence(), ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The next tick says it again.
                        _logger.LogDebug(ex, "The sim's presence couldn't be sent: the next one goes in a few seconds");
                    }
                }

                // Either a nudge or the timeout starts the next turn. The server's interval is
                // clamped: 1 becomes 2 s, 90 becomes 60 s, and no registration yet gives 5 s.
                await _nudge.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(hub.Registration?.PresenceSeconds ?? 5, 2, 60)), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // One stopped run must not take anything but the sim view with it.
            _logger.LogWarning(ex, "The sim hub's loop stopped: the agent flies as before, unseen by the tablet and the web");
        }
    }

    /// <summary>A transition worth an early presence.</summary>
    public void Nudge()
    {
        // The semaphore's maximum of one means nudges that arrive before the loop wakes collapse
        // into a single early presence.
        try
        {
            _nudge.Release();
        }
        catch (SemaphoreFullException)
        {
            // There is already one early presence to make.
        }
        catch (ObjectDisposedException)
        {
            // The agent is shutting down.
        }
    }

    /// <summary>Reports how an order ended. Drops silently when the connection is gone; a failed send is logged.</summary>
    public async Task AnswerAsync(SimOrder order, (bool Done, string Text) done, CancellationToken ct)
    {
        // The outcome is logged even when there is no connection to report it on.
        _logger.LogInformation("The server's {Kind} order: {Text}", order.Kind, done.Text);
        var hub = _hub;
        if (hub is null)
            return;

        try
        {
            await hub.OrderDoneAsync(new SimOrderDone(order.Id, done.Done, done.Text), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "The answer to the server's {Kind} order couldn't be sent", order.Kind);
        }
    }

    /// <summary>Takes the connection down.</summary>
    private async Task StopAsync()
    {
        // The fields are cleared before any await, so WantAsync, Reregister and TabletIn stop
        // using this hub at once.
        var hub = _hub;
        if (hub is null)
            return;

        _hub = null;
        _device = null;
        _frames = false;
        // The loop is cancelled and awaited before the hub is disposed, so the hub is never
        // disposed while the loop is still sending presence on it.
        _running?.Cancel();
        try
        {
            if (_work is not null) await _work;
            await hub.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The sim hub didn't close cleanly");
        }

        _running?.Dispose();
        _running = null;
        _work = null;
        // The inbox is emptied only after the old connection is gone, so the next connection
        // begins with an empty inbox.
        _inbox.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
