/*
 * Wraps the tracker hub connection that sends flight positions and sample batches and subscribes
 * the live map. Create builds it, with MessagePack unless told otherwise. StartAsync connects
 * through the Reconnecting helpers and starts the keep-alive only on its first call. DisposeAsync
 * cancels the lifetime token, stopping both.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using BelveRo.Contracts;

namespace BelveRo.Online;

/// <summary>
/// <b>The client half of the recorder's wire</b>: the tracker hub's connection and its invocations,
/// nothing about a flight itself.
/// <para>
/// Reconnection: SignalR's automatic one, its state observable (<see cref="Connected"/>).
/// </para>
/// </summary>
public sealed class TrackerConnection : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by DisposeAsync and linked into _running, so disposal ends the keep-alive and any
    /// pending connect.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _running;
    /// <summary>
    /// 0 until the first StartAsync swaps it to 1.
    /// </summary>
    private int _started;

    private TrackerConnection(HubConnection hub) => Hub = hub;

    /// <summary>The hub connection itself — for anything the helpers below don't name.</summary>
    public HubConnection Hub { get; }

    /// <summary>Reachable right now (connected vs not).</summary>
    public bool Connected => Hub.State == HubConnectionState.Connected;

    /// <summary>
    /// Toward the tracker hub of <paramref name="server"/> (e.g. <c>http://localhost:1010/</c>): the
    /// MessagePack protocol on by default (<paramref name="messagePack"/>; turn it off only to talk to a
    /// JSON-only peer).
    /// </summary>
    public static TrackerConnection Create(
        Uri server, Func<Task<string?>>? accessToken, bool messagePack = true,
        Action<HttpConnectionOptions>? configure = null)
    {
        // Adds a trailing slash so "hubs/tracker" resolves under the server's path, exactly as the
        // sim hub's address does.
        var root = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
        IHubConnectionBuilder builder = new HubConnectionBuilder()
            .WithUrl(new Uri(root, "/hubs/tracker".TrimStart('/')), o =>
            {
                // With no token provider the connection goes out without one, unless configure
                // sets it.
                if (accessToken is not null) o.AccessTokenProvider = accessToken;
                configure?.Invoke(o);
            })
            .WithAutomaticReconnect(new Reconnecting());
        // The server must offer the same protocol; without this call the client uses SignalR's
        // default JSON protocol.
        if (messagePack) builder = builder.AddMessagePackProtocol();
        return new TrackerConnection(builder.Build());
    }

    /// <summary>
    /// First connect, meant to run in the background: cancellable, with the keep-alive started once
    /// per connection.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Only the first call creates the running token and the keep-alive; every call still goes
        // on to the connect below.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _running = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
            // No callback is passed, since the tracker has no registration to redo after
            // reconnecting.
            Reconnecting.KeepAlive(Hub, _running.Token, null, "tracker");
        }
        // The caller's token is used only while _running is still null, as for a caller that races
        // the first one.
        return Reconnecting.StartAsync(Hub, _running?.Token ?? ct, "tracker");
    }

    /// <summary>Positions out; the server's acknowledgment.</summary>
    public Task<ReportAck> ReportAsync(Guid sessionId, PositionReport[] positions, CancellationToken ct = default)
        => Hub.InvokeAsync<ReportAck>(nameof(ITrackerReceiver.Report), sessionId, positions, ct);

    /// <summary>A batch out; the server's acknowledgment.</summary>
    public Task<SampleAck> SamplesAsync(Guid sessionId, SampleBatch batch, CancellationToken ct = default)
        => Hub.InvokeAsync<SampleAck>(nameof(ITrackerReceiver.Samples), sessionId, batch, ct);

    /// <summary>The tracker map's first paint (the explicit ask; live updates arrive on the group).</summary>
    public Task<LiveFlightsSnapshot> WatchLiveAsync(CancellationToken ct = default)
        => Hub.InvokeAsync<LiveFlightsSnapshot>(nameof(ITrackerReceiver.WatchLive), ct);

    /// <summary>Leaving the watched page (no pushes follow).</summary>
    public Task UnwatchLiveAsync(CancellationToken ct = default)
        => Hub.InvokeAsync(nameof(ITrackerReceiver.UnwatchLive), ct);

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // The same order as the sim client: cancel, dispose the hub, then release the token
        // sources.
        await _life.CancelAsync().ConfigureAwait(false);
        await Hub.DisposeAsync().ConfigureAwait(false);
        _running?.Dispose();
        _life.Dispose();
    }
}
