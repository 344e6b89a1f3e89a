/*
 * Wraps an HttpClient aimed at the game server and turns each game operation into one HTTP
 * request. Public methods build a path and, when there is a body, a content factory, then go
 * through SendAsync to read a typed JSON answer, or straight through RawAsync. ProblemAsync reads
 * a server problem answer into a CharterApiException, and a few methods turn specific problem
 * codes into null or into the .NET exception type the server names. Reachability is shared state
 * behind one lock. SeeFailureAsync may probe the readiness endpoint before marking the server
 * unreachable, SetReachable lets the caller set it directly and hold it down, and every change
 * raises ReachableChanged.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Core;
using BelveRo.Data;

namespace BelveRo.Online;

public sealed partial class CharterApi
{
    public CharterApi(HttpClient http, Func<CancellationToken, Task<string>> accessToken, Func<CancellationToken, Task<bool>>? renew = null)
    {
        Http = http;
        AccessToken = accessToken;
        _renew = renew;
    }

    public HttpClient Http { get; }

    public Func<CancellationToken, Task<string>> AccessToken { get; }

    private readonly Func<CancellationToken, Task<bool>>? _renew;
    private const string Mine = "api/v1/companies/mine";
    private const string Flights = "api/v1/companies/mine/flights";

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading. Every
    /// typed body here uses them, while remote calls serialize their arguments with
    /// Data.RemoteCalls.Json instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Starts true and changes only through See, which updates it under _reachableGate together
    /// with _held.
    /// </summary>
    public bool Reachable { get; private set; } = true;

    public event Action<bool>? ReachableChanged;

    private readonly object _reachableGate = new();

    /// <summary>How the server is named to the player: its host, with the port when it is not the default one.</summary>
    public string ServerName
    {
        get
        {
            var address = Http.BaseAddress;
            if (address is null)
                return "the server";

            return address.IsDefaultPort ? address.Host : $"{address.Host}:{address.Port}";
        }
    }

    /// <summary>Asks the server's readiness endpoint, giving it ten seconds; false when it does not answer with success.</summary>
    public async Task<bool> ProbeAsync(CancellationToken ct = default)
    {
        // The linked source lets either the caller's token or the ten-second timer cancel the
        // request.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(10));

        try
        {
            using var response = await Http.GetAsync("health/ready", wait.Token);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller did not ask for this cancellation, so it came from the timer and an
            // overdue answer counts as not ready. The caller's own cancellation is not caught and
            // propagates.
            return false;
        }
        catch (Exception e) when (Failure.Of(e, ct) is FailureKind.Unreachable or FailureKind.TimedOut)
        {
            // Failures that Failure.Of classes as unreachable or timed out also give false; any
            // other exception propagates to the caller.
            return false;
        }
    }

    public void SetReachable(bool reachable, bool hold = false)
    {
        // The hold only sticks when marking unreachable. Marking reachable, or unreachable without
        // hold, clears it.
        lock (_reachableGate)
            _held = !reachable && hold;

        // said: true lets this call pass the hold check in See. After SetReachable(false, hold:
        // true), SetReachable(true) flips the state back, while a See(true) without said is
        // ignored.
        See(reachable, said: true);
    }

    /// <summary>
    /// While true, See ignores reports of reachable that do not come through SetReachable; it is
    /// guarded by _reachableGate.
    /// </summary>
    private bool _held;

    public async Task<CompanyResponse?> CompanyAsync(CancellationToken ct = default)
    {
        try
        {
            // Only the NO_COMPANY problem code becomes null; every other problem propagates.
            return await SendAsync<CompanyResponse>(HttpMethod.Get, Mine, null, ct);
        }
        catch (CharterApiException e) when (e.Code == "NO_COMPANY")
        {
            return null;
        }
    }

    public Task<CompanyResponse> CreateCompanyAsync(CreateCompanyRequest request, CancellationToken ct = default)
        => SendAsync<CompanyResponse>(HttpMethod.Post, "api/v1/companies", () => JsonContent.Create(request, options: Json), ct);

    public async Task CloseCompanyAsync(CancellationToken ct = default)
    {
        // Only the success matters here, so the response is disposed unread.
        using var ignored = await RawAsync(HttpMethod.Post, "api/v1/companies/mine/close", null, ct);
    }

    public Task<JsonElement> SettingsAsync(CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, "api/v1/settings", null, ct);

    /// <summary>
    /// Calls a member of a remote service and returns the <c>value</c> property of the JSON the server answers with.
    /// </summary>
    public Task<JsonElement> CallAsync(string service, string member, IReadOnlyDictionary<string, object?> arguments, CancellationToken ct = default, TimeSpan? limit = null)
        => CallAsync(service, member, arguments, read: false, ct, limit);

    /// <summary>
    /// The same call sent as a read: idempotent and without an idempotency key.
    /// </summary>
    public Task<JsonElement> ReadAsync(string service, string member, IReadOnlyDictionary<string, object?> arguments, CancellationToken ct = default, TimeSpan? limit = null)
        => CallAsync(service, member, arguments, read: true, ct, limit);

    private async Task<JsonElement> CallAsync(string service, string member, IReadOnlyDictionary<string, object?> arguments, bool read, CancellationToken ct, TimeSpan? limit = null)
    {
        // The arguments are serialized once, up front, so the content factory below can build a
        // new StringContent from the same text each time it is called.
        var json = JsonSerializer.Serialize(arguments, Data.RemoteCalls.Json);
        // Writes get a fresh key for each call, 32 hex digits with no hyphens in format N, while
        // reads send none.
        var key = read ? null : Guid.NewGuid().ToString("N");

        try
        {
            // read goes in as the idempotent flag, and limit overrides the timeout only when it is
            // given.
            using var response = await RawAsync(HttpMethod.Post, $"{Mine}/calls/{service}/{member}", () => new StringContent(json, System.Text.Encoding.UTF8, "application/json"), ct, read, limit, key).ConfigureAwait(false);
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: ct).ConfigureAwait(false);
            // Clone is needed because the document, and every element taken from it, is disposed
            // when this block ends. An answer without a value property throws KeyNotFoundException
            // from GetProperty.
            return document.RootElement.GetProperty("value").Clone();
        }
        catch (CharterApiException e) when (e.Code == "CALL_REFUSED")
        {
            // The server names the exception's class, so callers still catch the type they expect instead of a generic InvalidOperationException.
            var message = e.Detail ?? e.Title;
            // The message is Detail when present, else Title. All three argument names map to
            // plain ArgumentException, so catch (ArgumentNullException) will not match but catch
            // (ArgumentException) will, and unknown names become InvalidOperationException.
            throw e.Exception switch
            {
                "ArgumentException" or "ArgumentOutOfRangeException" or "ArgumentNullException" => new ArgumentException(message),
                "NotSupportedException" => new NotSupportedException(message),
                "KeyNotFoundException" => new KeyNotFoundException(message),
                "FormatException" => new FormatException(message),
                _ => new InvalidOperationException(message),
            };
        }
    }

    // ── Flights ──────────────────────────────────────────────────────────────

    public Task<FlightSessionResponse> StartFlightAsync(StartFlightRequest request, CancellationToken ct = default)
        => SendAsync<FlightSessionResponse>(HttpMethod.Post, Flights, () => JsonContent.Create(request, options: Json), ct);

    /// <summary>The company's running flight, or null when there is none.</summary>
    public async Task<FlightSessionResponse?> CurrentFlightAsync(CancellationToken ct = default)
    {
        try
        {
            // Only the NO_FLIGHT problem code becomes null; any other problem propagates.
            return await SendAsync<FlightSessionResponse>(HttpMethod.Get, $"{Flights}/current", null, ct);
        }
        catch (CharterApiException e) when (e.Code == "NO_FLIGHT")
        {
            return null;
        }
    }

    public Task<FlightSessionResponse> FlightAsync(Guid id, CancellationToken ct = default)
        => SendAsync<FlightSessionResponse>(HttpMethod.Get, $"{Flights}/{id}", null, ct);

    /// <summary>
    /// Finishing passes FinishTimeout, two minutes unless changed, as the limit.
    /// </summary>
    public Task<FlightSessionResponse> FinishFlightAsync(Guid id, FinishFlightRequest request, CancellationToken ct = default)
        => SendAsync<FlightSessionResponse>(HttpMethod.Post, $"{Flights}/{id}/finish", () => JsonContent.Create(request, options: Json), ct, limit: FinishTimeout);

    public Task<FlightSessionResponse> DiscardFlightAsync(Guid id, CancellationToken ct = default)
        => SendAsync<FlightSessionResponse>(HttpMethod.Delete, $"{Flights}/{id}", null, ct);

    /// <summary>
    /// The limit grows with the image: a 500,000-byte logo gets 60 + 10 = 70 seconds.
    /// </summary>
    public Task<LogoUploadResponse> UploadLogoAsync(byte[] image, CancellationToken ct = default)
        => SendAsync<LogoUploadResponse>(HttpMethod.Put, "api/v1/companies/mine/logo", () => new ByteArrayContent(image) { Headers = { ContentType = new("application/octet-stream") } }, ct, UploadTimeout(image.Length));

    public async Task RemoveLogoAsync(CancellationToken ct = default)
    {
        using var ignored = await RawAsync(HttpMethod.Delete, "api/v1/companies/mine/logo", null, ct);
    }

    public async Task<byte[]> ReadLogoAsync(string path, CancellationToken ct = default)
    {
        // path is used as given rather than built from the company path, and the request is marked
        // idempotent.
        using var response = await RawAsync(HttpMethod.Get, path, null, ct, idempotent: true);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // ── Devices ──────────────────────────────────────────────────────────────

    public Task<DeviceLinkResponse> AskForDeviceLinkAsync(DeviceLinkRequest request, CancellationToken ct = default)
        => SendAsync<DeviceLinkResponse>(HttpMethod.Post, "api/v1/devices/link", () => JsonContent.Create(request, options: Json), ct);

    /// <summary>
    /// Escaping keeps the code one path segment: a code such as "AB/CD" is sent as "AB%2FCD".
    /// </summary>
    public Task<DeviceLinkTerms> DeviceLinkTermsAsync(string code, CancellationToken ct = default)
        => SendAsync<DeviceLinkTerms>(HttpMethod.Get, "api/v1/devices/link/" + Uri.EscapeDataString(code), null, ct);

    public Task<DeviceLinkTerms> ApproveDeviceLinkAsync(string code, DeviceLinkTerms terms, CancellationToken ct = default)
        => SendAsync<DeviceLinkTerms>(
            HttpMethod.Post,
            "api/v1/devices/link/" + Uri.EscapeDataString(code) + "/approve",
            () => JsonContent.Create(new DeviceApproveRequest(terms.Terms), options: Json),
            ct);

    /// <summary>Null while the server answers 202 (keep asking).</summary>
    public async Task<DeviceClaimResponse?> ClaimDeviceLinkAsync(string secret, CancellationToken ct = default)
    {
        using var response = await RawAsync(HttpMethod.Post, "api/v1/devices/link/claim", () => JsonContent.Create(new DeviceClaimRequest(secret), options: Json), ct);

        // 202 means the link is not claimed yet, so the caller asks again later. Any other success
        // is read as the claim.
        if (response.StatusCode == HttpStatusCode.Accepted)
            return null;

        // A body of JSON null becomes a CharterApiException carrying the response status, and
        // malformed JSON throws from the reader.
        return await response.Content.ReadFromJsonAsync<DeviceClaimResponse>(Json, ct)
            ?? throw new CharterApiException(response.StatusCode, null, "The server sent no answer.", null, [], null);
    }

    public Task<DevicesResponse> DevicesAsync(CancellationToken ct = default)
        => SendAsync<DevicesResponse>(HttpMethod.Get, "api/v1/devices", null, ct);

    public async Task UnlinkDeviceAsync(Guid id, CancellationToken ct = default)
    {
        using var ignored = await RawAsync(HttpMethod.Delete, $"{Devices}/{id}", null, ct);
    }

    /// <summary>Uploads the flight's gzipped recording.</summary>
    public async Task UploadRecordingAsync(Guid id, byte[] gzipped, CancellationToken ct = default)
    {
        // The limit follows the recording's size through UploadTimeout, and the response is
        // disposed unread.
        using var ignored = await RawAsync(HttpMethod.Put, $"{Flights}/{id}/recording", () => new ByteArrayContent(gzipped) { Headers = { ContentType = new("application/gzip") } }, ct, limit: UploadTimeout(gzipped.Length));
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, Func<HttpContent>? content, CancellationToken ct, TimeSpan? limit = null)
    {
        using var response = await RawAsync(method, path, content, ct, limit: limit);

        // A JSON null answer becomes a CharterApiException with the status and no code, so callers
        // always receive a value or an exception.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new CharterApiException(response.StatusCode, null, "The server sent no answer.", null, [], null);
    }

    // ── Transport ────────────────────────────────────────────────────────────

    /// <summary>
    /// Sends one request with the session's bearer token and returns its successful response,
    /// buffered. The limit is <paramref name="limit"/>, else ReadTimeout for GETs and idempotent
    /// requests and WriteTimeout for the rest; running past it throws TimeoutException. A 401 renews
    /// the token once and goes again. A connection that died under an idempotent request, or under
    /// one carrying an idempotency key, goes again once (raising Retried). A keyed request the
    /// server says is still in progress is asked again after InProgressWait while the limit
    /// allows. Any other refusal throws ProblemAsync's CharterApiException, and every answer or
    /// failure updates Reachable.
    /// </summary>
    private async Task<HttpResponseMessage> RawAsync(HttpMethod method, string path, Func<HttpContent>? content, CancellationToken ct,
        bool idempotent = false, TimeSpan? limit = null, string? key = null)
    {
        var timeout = limit ?? (idempotent || method == HttpMethod.Get ? ReadTimeout : WriteTimeout);
        var started = Stopwatch.GetTimestamp();
        bool renewed = false, retried = false;
        while (true)
        {
            var token = await AccessToken(ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(method, path) { Content = content?.Invoke() };
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (key is not null)
                request.Headers.Add(IdempotencyHeader, key);

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var left = timeout - Stopwatch.GetElapsedTime(started);
            wait.CancelAfter(left > TimeSpan.Zero ? left : TimeSpan.Zero);
            var sent = Stopwatch.GetTimestamp();
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                // The limit ran out, not the caller's patience: said as a timeout, whatever token
                // the caller holds.
                var late = new TimeoutException($"{method} {path} got no answer within {timeout.TotalSeconds:0} s.", e);
                await SeeFailureAsync(late, ct).ConfigureAwait(false);
                throw late;
            }
            catch (HttpRequestException e) when (!ct.IsCancellationRequested && !retried && (idempotent || key is not null) && ConnectionDied(e))
            {
                // A kept-alive connection the server had already closed: asking again can't do
                // the work twice.
                retried = true;
                Retried?.Invoke(path, e);
                continue;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                await SeeFailureAsync(e, ct).ConfigureAwait(false);
                throw;
            }

            LogIfSlow(method, path, response, Stopwatch.GetElapsedTime(sent));
            if (response.IsSuccessStatusCode)
            {
                See(true);
                return response;
            }

            using (response)
            {
                // A refused token is renewed once; the request then goes again with the new one.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !renewed)
                {
                    renewed = true;
                    if (RenewRefused is { } renewRefused ? await renewRefused(token, ct).ConfigureAwait(false)
                        : _renew is { } renew && await renew(ct).ConfigureAwait(false))
                        continue;
                }

                var problem = await ProblemAsync(response, ct).ConfigureAwait(false);
                if (Failure.Of(problem, ct) == FailureKind.Unreachable)
                    See(false);
                else
                    See(true);

                // The same key's first request is still running on the server: its answer is
                // asked for again shortly, as long as the limit leaves room.
                if (key is not null && problem.Code == ErrorCodes.ActionInProgress
                    && Stopwatch.GetElapsedTime(started) + InProgressWait < timeout)
                {
                    await Task.Delay(InProgressWait, ct).ConfigureAwait(false);
                    continue;
                }
                throw problem;
            }
        }
    }

    public event Action<string, HttpRequestException>? Retried;

    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan WriteTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public TimeSpan FinishTimeout { get; set; } = TimeSpan.FromMinutes(2);

    public TimeSpan AdminTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Sixty seconds, plus one second for every 50,000 bytes sent.</summary>
    public static TimeSpan UploadTimeout(long bytes) => TimeSpan.FromSeconds(60 + bytes / 50_000.0);

    public TimeSpan InProgressWait { get; set; } = TimeSpan.FromSeconds(1.5);

    public Func<string, CancellationToken, Task<bool>>? RenewRefused { get; init; }

    /// <summary>
    /// LogIfSlow logs only calls that take strictly longer than this; a call of exactly two seconds
    /// is not logged.
    /// </summary>
    public static readonly TimeSpan SlowCall = TimeSpan.FromSeconds(2);

    private static void LogIfSlow(HttpMethod method, string path, HttpResponseMessage response, TimeSpan took)
    {
        if (took <= SlowCall)
            return;

        // Several Server-Timing headers are joined with commas, and "not said" stands in when the
        // server sent none.
        var timing = response.Headers.TryGetValues("Server-Timing", out var values) ? string.Join(", ", values) : "not said";

        // ContentLength is null when the response gives no length, and it is then logged empty.
        OnlineLog.For<CharterApi>().LogInformation("{Method} {Path} took {Milliseconds:N0} ms: {Status}, HTTP/{Version}, {Bytes} bytes, the server's own time {ServerTiming}", method, path, took.TotalMilliseconds, (int)response.StatusCode, response.Version, response.Content.Headers.ContentLength, timing);
    }

    private async Task SeeFailureAsync(Exception ex, CancellationToken ct)
    {
        // Kinds other than the two below leave Reachable unchanged.
        switch (Failure.Of(ex, ct))
        {
            case FailureKind.Unreachable:
                // This goes through See without said; See checks the hold only for reachable
                // reports, so this always lowers the state and leaves _held alone.
                See(false);
                break;

            // A timeout alone does not prove the server is gone, so the probe runs first, and the
            // server is marked unreachable only when the probe also fails.
            case FailureKind.TimedOut when !await ProbeAsync(ct):
                See(false);
                break;
        }
    }

    /// <summary>Whether <paramref name="ex"/> names a connection that broke off: a broken protocol, a response that ended early,
    /// or an unspecified failure caused by an I/O error.</summary>
    internal static bool ConnectionDied(HttpRequestException ex) =>
        ex.HttpRequestError is HttpRequestError.HttpProtocolError or HttpRequestError.ResponseEnded
        || ex.HttpRequestError == HttpRequestError.Unknown && ex.InnerException is IOException;

    public const string IdempotencyHeader = "Idempotency-Key";

    private const string Devices = "api/v1/devices";

    private void See(bool reachable, bool said = false)
    {
        lock (_reachableGate)
        {
            // Nothing happens when the state would not change, or when a report of reachable
            // arrives while held and not through SetReachable.
            if (Reachable == reachable || (reachable && _held && !said))
                return;

            Reachable = reachable;
        }

        // The event is raised after the lock is released, so handlers run without holding
        // _reachableGate.
        ReachableChanged?.Invoke(reachable);
    }

    private static async Task<CharterApiException> ProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        const string blockersField = "blockers";

        // The status line is the fallback title: the reason phrase, or the status name when there
        // is none, such as "NotFound".
        var title = response.ReasonPhrase ?? response.StatusCode.ToString();
        var blockers = new List<string>();
        string? exception = null, detail = null, code = null;

        try
        {
            // An empty or non-JSON body throws JsonException here and is caught below, leaving
            // only the status-line values.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var root = document.RootElement;
                // Only string values are taken, so a numeric "code" reads as null.
                static string? Of(string name, ref JsonElement r) => r.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

                title = Of("title", ref root) ?? title;
                detail = Of("detail", ref root);
                exception = Of("exception", ref root);
                code = Of("code", ref root);
                // Entries in blockers that are not strings are skipped, and a missing or non-array
                // field leaves the list empty.
                if (root.TryGetProperty(blockersField, out var list) && list.ValueKind == JsonValueKind.Array)
                    blockers.AddRange(list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            }
        }
        // Anything but an object says nothing about what the server meant; the status line is all there is to say.
        catch (JsonException)
        {
        }

        // Retry-After as a delay is used directly. As a date, it is measured from the response's
        // Date header, so a retry date 30 seconds after Date gives 30 s. If either part is
        // missing, RetryAfter is null.
        return new(response.StatusCode, code, title, detail, blockers, exception)
        {
            RetryAfter = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } at && response.Headers.Date is { } said ? at - said : default(TimeSpan?)),
        };
    }
}
