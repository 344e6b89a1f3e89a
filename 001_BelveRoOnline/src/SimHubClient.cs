/*
 * Connects this PC to the server's sim hub, raises an event for each message the server pushes,
 * and sends the PC's registration, presence, tablet input, order results and presses back. Create
 * builds the connection and wires each server message to its event. It also clears the
 * registration on Reconnecting or Closed and registers again on Reconnected. StartAsync must run
 * once: it retries the first connect until it succeeds, starts the keep-alive, then registers.
 * Registration and Holds are shared state, set by RegisterAsync and the Holding handler and
 * cleared by Forget; PresenceAsync and TabletInAsync send nothing while Registration is null.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;

namespace BelveRo.Online;

/// <summary>
/// <b>What the tablet asks of the charter server</b>: this PC registers with the server's sim hub, the
/// server sends tablet output, orders, holding changes and cabin moves, and this PC sends back its
/// presence, tablet input, order results and presses.
/// <para>
/// The other shape of <see cref="TrackerConnection">recording one's own flight</see>: one hub
/// connection and a few named helpers.
/// </para>
/// </summary>
public sealed class SimHubClient : IAsyncDisposable
{
    /// <summary>What <see cref="FlightPressAsync"/> answers when the server's hub doesn't know the
    /// flight press yet.</summary>
    public const string NoFlightPress =
        "This server doesn't start or complete a flight from another PC yet.";

    /// <summary>
    /// Invoked on every registration, so each reconnect sends a freshly built SimRegister rather
    /// than the first one.
    /// </summary>
    private readonly Func<SimRegister> _register;
    /// <summary>
    /// Cancelled by DisposeAsync and linked into _running, so disposal also ends the connect loop
    /// and whatever uses the running token.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Linked source of the caller's token and _life; stays null until StartAsync runs.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Starts at 0 and is swapped to 1 atomically by StartAsync, so only the first call runs the
    /// connect cycle and any later call returns true without connecting.
    /// </summary>
    private int _started;

    private SimHubClient(HubConnection hub, Func<SimRegister> register)
    {
        Hub = hub;
        _register = register;
    }

    /// <summary>The hub connection itself — for anything the helpers below don't name.</summary>
    public HubConnection Hub { get; }

    private static Microsoft.Extensions.Logging.ILogger Log => OnlineLog.For<SimHubClient>();

    /// <summary>The registration the hub holds for this PC (<c>null</c> until registered); every
    /// SignalR reconnect registers again.</summary>
    public SimRegistration? Registration { get; private set; }

    /// <summary>True while the server holds the sim (the last registration's or holding message's word).</summary>
    public bool Holds { get; private set; }

    /// <summary>The server accepted this PC's registration (also after a reconnect).</summary>
    public event Action<SimRegistration>? Registered;

    /// <summary>The connection to the server dropped: the tablet and the cabin went back to this PC.</summary>
    public event Action? Dropped;

    /// <summary>Tablet output from the server (event name and its JSON).</summary>
    public event Action<string, string>? TabletOut;

    /// <summary>An order from the server.</summary>
    public event Action<SimOrder>? Order;

    /// <summary>The hub's word about holding or letting go.</summary>
    public event Action<SimHolding>? Holding;

    /// <summary>A cabin move from the server.</summary>
    public event Action<SimCabin>? Cabin;

    /// <summary>
    /// Over to the charter's hub (<paramref name="server"/> is the server's address, e.g.
    /// <c>http://127.0.0.1:1010/</c>; the hub's path <c>/hubs/sim</c> is appended to it, exactly like the tracker).
    /// </summary>
    public static SimHubClient Create(
        Uri server, Func<Task<string?>> accessToken, Func<SimRegister> register,
        Action<HttpConnectionOptions>? configure = null)
    {
        var root = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(root, "/hubs/sim".TrimStart('/')), o =>
            {
                // Set before configure runs, so a configure callback can replace the token
                // provider.
                o.AccessTokenProvider = accessToken;
                configure?.Invoke(o);
            })
            .WithAutomaticReconnect(new Reconnecting())
            .Build();

        var client = new SimHubClient(hub, register);
        hub.On<string, string>(nameof(ISimReceiver.TabletOut), (e, json) => client.TabletOut?.Invoke(e, json));
        hub.On<SimOrder>(nameof(ISimReceiver.Order), o => client.Order?.Invoke(o));
        // Holds is updated before the event fires, so a Holding handler that reads Holds sees the
        // new value.
        hub.On<SimHolding>(nameof(ISimReceiver.Holding),
            h => { client.Holds = h.Holds; client.Holding?.Invoke(h); });
        hub.On<SimCabin>(nameof(ISimReceiver.Cabin), c => client.Cabin?.Invoke(c));
        // Reconnecting or closed: the registration is gone, the tablet and the cabin are this PC's again.
        // Reconnected: register again (the server is told it's us once more).
        hub.Reconnecting += _ => { client.Forget(); return Task.CompletedTask; };
        hub.Closed += _ => { client.Forget(); return Task.CompletedTask; };
        // Fire-and-forget is acceptable here because, with the default token, RegisterAsync
        // catches and logs every exception itself.
        hub.Reconnected += id => { _ = client.RegisterAsync(); return Task.CompletedTask; };
        return client;
    }

    /// <summary>The registration is gone: the tablet and the cabin are back here until a register
    /// writes it in again.</summary>
    private void Forget()
    {
        Registration = null;
        Holds = false;
        Dropped?.Invoke();
    }

    /// <summary>
    /// First connect, retried until it stands (a warning on the first and every tenth failure), then
    /// the keep-alive and the registration. False when the server has no sim hub.
    /// </summary>
    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        // One cycle per client.
        if (Interlocked.Exchange(ref _started, 1) != 0) return true;
        // The loop below stops when either the caller cancels or the client is disposed.
        _running = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        var running = _running.Token;
        for (var attempt = 0; ; attempt++)
        {
            try { await Hub.StartAsync(running); break; }
            // A 404 means a server with no sim hub: the tablet and the cabin stay this PC's, no connecting loop.
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                Log.LogInformation("The server has no sim hub (an older server): the tablet and the cabin stay this PC's");
                return false;
            }
            catch (Exception e) when (!running.IsCancellationRequested)
            {
                // Logs on attempt 0 and whenever attempt is 9, 19, 29…, which are tries 1, 10, 20,
                // 30….
                if (attempt == 0 || attempt % 10 == 9)
                    Log.LogWarning(e, "The sim hub couldn't connect ({Tries} tries so far): it keeps trying", attempt + 1);
                await Task.Delay(Reconnecting.Delay(attempt), running);
            }
        }
        // The keep-alive is given a callback that re-registers; its task is discarded for the same
        // reason as on Reconnected.
        Reconnecting.KeepAlive(Hub, running, () => _ = RegisterAsync(), "sim");
        // A failed registration still lets StartAsync return true: the hub is connected, but
        // Registration stays null.
        await RegisterAsync(running);
        return true;
    }

    /// <summary>
    /// Register (first connect or a SignalR reconnect). Null when not connected or when the registration
    /// failed — the tablet and the cabin stay this PC's in that case.
    /// </summary>
    public async Task<SimRegistration?> RegisterAsync(CancellationToken ct = default)
    {
        // Returns null before any call goes out, so the Reconnected and keep-alive callbacks are
        // harmless while the connection is down.
        if (Hub.State != HubConnectionState.Connected) return null;
        try
        {
            var r = await Hub.InvokeAsync<SimRegistration>(nameof(ISimSender.Register), _register(), ct);
            // State is written before Registered fires, so handlers already see the new
            // Registration and Holds.
            Registration = r;
            Holds = r.Holds;
            Registered?.Invoke(r);
            return r;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Reached for any failure except a cancellation of ct itself; that one propagates to
            // the caller.
            Log.LogWarning(e, "The sim hub's registration failed: the tablet and the cabin stay this PC's until it's made");
            return null;
        }
    }

    /// <summary>This PC's presence (registered and connected only).</summary>
    public Task PresenceAsync(SimPresence presence, CancellationToken ct = default)
        => Registration is not null && Hub.State == HubConnectionState.Connected
            ? Hub.SendAsync(nameof(ISimSender.Presence), presence, ct) : Task.CompletedTask;

    /// <summary>The tablet component's event out (the registered sim only).</summary>
    public Task TabletInAsync(string eventName, string json, CancellationToken ct = default)
        => Registration is not null && Hub.State == HubConnectionState.Connected
            ? Hub.SendAsync(nameof(ISimSender.TabletIn), eventName, json, ct) : Task.CompletedTask;

    /// <summary>The result of an order the server sent (connected only).</summary>
    public Task OrderDoneAsync(SimOrderDone done, CancellationToken ct = default)
        => Hub.State == HubConnectionState.Connected
            ? Hub.SendAsync(nameof(ISimSender.OrderDone), done, ct) : Task.CompletedTask;

    /// <summary>A press the tablet worked through this PC: the server's answer.</summary>
    public Task<SimPressAnswer> PressAsync(string action, CancellationToken ct = default)
        => Hub.InvokeAsync<SimPressAnswer>(nameof(ISimSender.Press), action, ct);

    /// <summary>The crew's SimBrief pilot identifier.</summary>
    public Task SimBriefAsync(string? name, CancellationToken ct = default)
        => Hub.InvokeAsync(nameof(ISimSender.SimBrief), name, ct);

    /// <summary>The crew's press on this cockpit's own flight. When the server's hub doesn't know the
    /// method, the answer is a refusal carrying <see cref="NoFlightPress"/>.</summary>
    public async Task<SimPressAnswer?> FlightPressAsync(
        SimFlightPress press, CancellationToken ct = default)
    {
        // Only a HubException whose message contains one of the two texts is turned into an
        // answer; every other failure propagates.
        try
        {
            return await Hub.InvokeAsync<SimPressAnswer>(nameof(ISimSender.FlightPress), press, ct).ConfigureAwait(false);
        }
        catch (HubException e) when (e.Message.Contains("Method does not exist", StringComparison.Ordinal)
                                    || e.Message.Contains("Unknown hub method", StringComparison.Ordinal))
        {
            // The refusal comes back as an ordinary answer, so callers need no exception handling
            // for an older hub.
            return new SimPressAnswer(false, NoFlightPress);
        }
    }

    /// <inheritdoc cref="TrackerConnection.DisposeAsync"/>
    public async ValueTask DisposeAsync()
    {
        // Cancellation comes first so the connect loop and keep-alive stop before the hub is
        // disposed; the token sources are disposed last, after nothing uses them.
        await _life.CancelAsync().ConfigureAwait(false);
        await Hub.DisposeAsync().ConfigureAwait(false);
        // Null when StartAsync never ran.
        _running?.Dispose();
        _life.Dispose();
    }
}
