/*
 * Connects to the company hub beneath a given server, relays its News and Flight messages and its
 * reconnections to this client's events, and starts it through the Reconnecting helpers. Create
 * wires every handler before returning the client, so nothing the hub sends after StartAsync is
 * missed. StartAsync may be called again, but only the first call sets up the keep-alive, bound to
 * a token that DisposeAsync cancels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using BelveRo.Contracts;

namespace BelveRo.Online;

/// <summary>
/// The company's own news, delivered privately over the company hub, together with the live state
/// of its flights.
/// </summary>
public sealed class CompanyNewsClient : IAsyncDisposable
{
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _running;
    private int _started;

    private CompanyNewsClient(HubConnection hub) => Hub = hub;

    public HubConnection Hub { get; }
    public bool Connected => Hub.State == HubConnectionState.Connected;

    /// <summary>The company's own news.</summary>
    public event Action<CompanyNewsMessage>? News;

    /// <summary>The live state of one of the company's flights.</summary>
    public event Action<FlightLiveState>? Flight;

    /// <summary>The subscription was re-established after a loss.</summary>
    public event Action? Reconnected;

    public static CompanyNewsClient Create(Uri server, Func<Task<string>> accessToken,
        Action<HttpConnectionOptions>? configure = null)
    {
        Uri evenServer = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");

        HubConnection connection = new HubConnectionBuilder()
            .WithUrl(new Uri(evenServer, "/hubs/company".TrimStart('/')), o =>
            {
                o.AccessTokenProvider = accessToken;
                // Runs after the token provider is set, so it may override it.
                configure?.Invoke(o);
            })
            .WithAutomaticReconnect(new Reconnecting())
            .Build();

        CompanyNewsClient client = new(connection);
        // The handlers read the client's events when a message arrives, so subscribers added after
        // Create still receive it.
        connection.On<CompanyNewsMessage>("News", news => client.News?.Invoke(news));
        connection.On<FlightLiveState>("Flight", state => client.Flight?.Invoke(state));
        connection.Reconnected += _ =>
        {
            client.Reconnected?.Invoke();
            return Task.CompletedTask;
        };
        return client;
    }

    /// <summary>Starts the subscription; the keep-alive is set up on the first call only.</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Only the caller that flips _started from 0 creates _running; later calls reuse its token
        // and ignore their own.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _running = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
            Reconnecting.KeepAlive(Hub, _running.Token, () => Reconnected?.Invoke(), "company");
        }
        return Reconnecting.StartAsync(Hub, _running?.Token ?? ct, "company");
    }

    public async ValueTask DisposeAsync()
    {
        await _life.CancelAsync().ConfigureAwait(false);
        await Hub.DisposeAsync().ConfigureAwait(false);
        _running?.Dispose();
        _life.Dispose();
    }
}
