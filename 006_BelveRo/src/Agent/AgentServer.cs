/*
 * Connects the agent to its server. The server address comes from settings.json in the data
 * directory, falling back to the built-in default. One HTTP client sends the device-link calls and
 * backs the lazily built REST API and read services, all carrying the linked device's token. The
 * tracker connection is raised on first request under a lock and shared by every flight.
 * RelinkedAsync and DisposeAsync both hand it off under that lock and dispose it outside, and a
 * relink also clears the services' cached reads.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Contracts;
using BelveRo.Online;

namespace BelveRo.Agent;

/// <summary>
/// The server this agent flies with: the web app's base address, the HTTP client for it, and the tracker
/// connection — one SignalR connection shared by every flight on this machine.
/// </summary>
/// <remarks>
/// Which server is read from settings.json in the data directory. With no entry there, the agent talks to
/// SolreVo's own server. Point settings.json's "ServerUrl" at another instance to pair with that one instead.
/// </remarks>
internal sealed class AgentServer : IAsyncDisposable
{
    /// <summary>Where the agent flies when this machine has no settings.json entry: SolreVo's own server.</summary>
    public const string DefaultServer = "https://api.solrevo.app/";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for every request and
    /// response body sent through this class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Guards only _tracker, so Tracker, RelinkedAsync and DisposeAsync never see a half-swapped
    /// connection.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILogger _logger;
    /// <summary>
    /// Cancelled only in DisposeAsync; it is the token every tracker start receives.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private TrackerConnection? _tracker;
    private CharterApi? _api;
    private RemoteServices? _services;

    public AgentServer(ILoggerFactory logs)
    {
        // The address is fixed for this instance's life, so a changed settings.json takes effect
        // only when a new AgentServer is built.
        _logger = logs.CreateLogger("Server");
        Url = ServerUrl();

        // Pooled connections are recycled every ten minutes, so a long-running agent picks up DNS
        // changes. Keep-alive pings are sent even with no request in flight, so a dropped
        // connection shows up during quiet periods.
        Http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(15),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always
        })
        {
            // The base address always ends in a slash, so relative paths such as
            // api/v1/devices/link resolve under any path the configured address carries.
            BaseAddress = Url,
            Timeout = TimeSpan.FromMinutes(15)
        };

        // Every plain HTTP request carries the same User-Agent that the SignalR connections set
        // through their header callbacks.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    public Uri Url { get; }

    public HttpClient Http { get; }

    /// <summary>The linked device, with its bearer secret.</summary>
    public LinkedDevice? Device { get; set; }

    /// <summary>How the agent announces itself to the server: its name and version.</summary>
    public static string UserAgent => "SolreVo/" + AppPaths.Version + " (agent)";

    /// <summary>The server's versioned REST surface, bearing the agent's device token.</summary>
    public CharterApi Api => _api ??= new(Http, _ => Task.FromResult(Device?.Token), null);

    /// <summary>The agent's slices of the server, read over <see cref="Api"/>.</summary>
    public RemoteServices Services => _services ??= new RemoteServices
    {
        Api = Api
    };

    /// <summary>
    /// The tracker connection toward the server: one SignalR connection per app instance, started on first use.
    /// </summary>
    public TrackerConnection Tracker()
    {
        // Two callers arriving together still get one connection, because the null check and the
        // creation happen under the same lock.
        lock (_gate)
        {
            if (_tracker is null)
            {
                // The token is read through a delegate on each use, so a device linked or relinked
                // later is picked up without building a new connection.
                _tracker = TrackerConnection.Create(
                    Url,
                    () => Task.FromResult(Device?.Token),
                    true,
                    o => o.Headers["User-Agent"] = UserAgent);
                // The start is not awaited. The caller gets the connection at once and it comes up
                // in the background, until DisposeAsync cancels _stopping.
                _tracker.StartAsync(_stopping.Token);
            }
            return _tracker;
        }
    }

    /// <summary>
    /// The link came back: drops the tracker connection so the next caller raises a fresh one, and forgets the
    /// read memos.
    /// </summary>
    public async Task RelinkedAsync()
    {
        // The swap happens under the lock and the dispose happens after it, because an await
        // cannot sit inside a lock block.
        TrackerConnection? stale;
        lock (_gate)
        {
            stale = _tracker;
            _tracker = null;
        }
        if (stale is not null) await stale.DisposeAsync();

        // _tracker is raised again when Tracker() is next asked for it.
        _services?.ForgetReads();
    }

    /// <summary>
    /// Asks the server for a device link: fetches a new code to show the pilot. POST /api/v1/devices/link.
    /// </summary>
    public async Task<DeviceLinkResponse> AskForLinkAsync(CancellationToken ct)
    {
        // The request sends the machine name and the client kind "agent". A null body would only
        // come from a successful response whose JSON is the literal null.
        using var response = await Http.PostAsJsonAsync("api/v1/devices/link", new DeviceLinkRequest(Environment.MachineName, "agent"), Json, ct);
        await Ensure(response, ct);
        return (await response.Content.ReadFromJsonAsync<DeviceLinkResponse>(Json, ct))!;
    }

    /// <summary>
    /// POST /api/v1/devices/link/claim: 202 (null here) while the pilot hasn't claimed the code yet, the device and
    /// its token when it has; any other failure is thrown.
    /// </summary>
    public async Task<DeviceClaimResponse?> ClaimAsync(string secret, CancellationToken ct)
    {
        using var response = await Http.PostAsJsonAsync("api/v1/devices/link/claim", new DeviceClaimRequest(secret), Json, ct);
        // The 202 check comes before Ensure because 202 also counts as success, and here it means
        // the pilot hasn't claimed the code yet rather than that a body is present.
        if (response.StatusCode == HttpStatusCode.Accepted)
            return null;

        await Ensure(response, ct);
        return (await response.Content.ReadFromJsonAsync<DeviceClaimResponse>(Json, ct))!;
    }

    /// <summary>DELETE /api/v1/devices/{id}: stops the server-side pairing.</summary>
    public async Task UnlinkAsync(LinkedDevice device, CancellationToken ct)
    {
        // The device's own token is used, not Device's, so a device that is no longer current can
        // still be unlinked.
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/devices/{device.DeviceId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", device.Token);
        using var response = await Http.SendAsync(request, ct);
        // A 204 and a 401 both end quietly. Any other failing status throws through Ensure, and
        // other successes pass.
        if (response.StatusCode is not (HttpStatusCode.NoContent or HttpStatusCode.Unauthorized))
            await Ensure(response, ct);
    }

    /// <summary>
    /// Turns any non-success response into a CharterApiException. The code, title and detail are
    /// read from a JSON problem body when there is one.
    /// </summary>
    private static async Task Ensure(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // These stay null when the body isn't JSON or lacks a field, so the exception falls back
        // to the status alone.
        string? code = null, title = null, detail = null;
        try
        {
            // Reading into a JsonElement accepts any JSON shape. If the root is not an object,
            // TryGetProperty throws InvalidOperationException, which the filter below catches.
            var problem = await response.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
            code = problem.TryGetProperty("code", out var c) ? c.GetString() : null;
            title = problem.TryGetProperty("title", out var t) ? t.GetString() : null;
            detail = problem.TryGetProperty("detail", out var d) ? d.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            // A body the API did not send: the status below says what there is to say.
        }
        // Without a title, a 503 for example gives "The server answered 503.", with the code and
        // detail left null.
        throw new CharterApiException(response.StatusCode, code, title ?? $"The server answered {(int)response.StatusCode}.", detail, null, null);
    }

    /// <summary>Where the server is: the settings file's "ServerUrl" entry, or SolreVo's own.</summary>
    private Uri ServerUrl()
    {
        // A missing file, an unreadable file, malformed JSON and a rejected entry all end at the
        // default server. None of them stops the agent from starting.
        var file = Path.Combine(AppPaths.DataDirectory, "settings.json");
        try
        {
            if (File.Exists(file))
            {
                var settings = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                if (settings.ValueKind == JsonValueKind.Object &&
                    settings.TryGetProperty("ServerUrl", out var server) &&
                    server.GetString() is { Length: > 0 } configured)
                {
                    // Surrounding spaces and any trailing slashes are cut and exactly one slash is
                    // added. Plain http is accepted only for a loopback host or a name ending in
                    // .localhost, and any other scheme or host falls to the warning.
                    if (Uri.TryCreate(configured.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var url) &&
                        (url.Scheme == "https" ||
                         (url.Scheme == "http" && (url.IsLoopback || url.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))))
                        return url;

                    _logger.LogWarning("settings.json's ServerUrl ({Url}) isn't taken: SolreVo's own server instead", configured);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "settings.json couldn't be read: SolreVo's own server");
        }

        return new Uri(DefaultServer);
    }

    /// <summary>
    /// _stopping is cancelled first so a tracker start still in progress stops. The tracker is
    /// taken under the lock and disposed before the HTTP client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        TrackerConnection? tracker;
        lock (_gate)
        {
            tracker = _tracker;
            _tracker = null;
        }
        if (tracker is not null) await tracker.DisposeAsync();
        Http.Dispose();
        _stopping.Dispose();
    }
}
