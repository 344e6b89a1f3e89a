/*
 * Tests the online client layer against an in-memory HttpMessageHandler that records every request
 * with its body, so each test scripts the server's answers and then checks paths, headers and
 * request counts. RemoteServices proxies over IOnlineProbe are expected to post Server-tagged
 * members, keep Local, Skip and NotOnline members off the wire, and answer repeated reads from a
 * cache when the connection fails. The CharterApi tests cover problem answers turned into
 * exceptions, one token renewal on a 401, in-progress retries with the same idempotency key, and
 * connection retries for reads only. ReadCache, RecentReads and SessionTokens are tested on their
 * own, with a settable clock in place of waiting.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.Tests.Online;

/// <summary>A contract the proxies route by its tags.</summary>
public interface IOnlineProbe
{
    /// <summary>
    /// ReadOnly is what the first routing test expects to keep the idempotency header off this
    /// call.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<int> CountAsync(string name);

    /// <summary>
    /// Without ReadOnly a Server member counts as a write: the tests expect it to carry an
    /// idempotency key and raise Wrote once.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task RenameAsync(string name);

    [Online(OnlineRun.Local)]
    int Twice(int value);

    /// <summary>
    /// With an API set, the tests expect this member to return an empty list instead of the wrapped
    /// implementation's answer; without an API it runs locally.
    /// </summary>
    [Online(OnlineRun.Skip)]
    Task<IReadOnlyList<string>> NamesAsync();

    /// <summary>
    /// With an API set, calling this member is expected to throw NotSupportedException carrying
    /// this text as its message.
    /// </summary>
    [Online(OnlineRun.NotOnline, "Only on this PC.")]
    Task ResetAsync();
}

public sealed class OnlineTests
{
    /// <summary>
    /// Its answers (-1, a single "local" name) differ from any scripted server answer, so a result
    /// shows whether the call ran locally or reached the server.
    /// </summary>
    sealed class Probe : IOnlineProbe
    {
        public Task<int> CountAsync(string name) => Task.FromResult(-1);
        public Task RenameAsync(string name) => Task.CompletedTask;
        public int Twice(int value) => value * 2;
        public Task<IReadOnlyList<string>> NamesAsync() => Task.FromResult<IReadOnlyList<string>>(["local"]);
        public Task ResetAsync() => Task.CompletedTask;
    }

    /// <summary>The server: answers each request through <c>answer</c> and keeps what was asked.</summary>
    sealed class Server(Func<HttpRequestMessage, string, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The list is only added to under its own lock, since SendAsync can run for several
        /// requests at once.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Asked { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read here so both the scripted answer and the later assertions see its
            // text; a request without content is recorded as "".
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (Asked) Asked.Add((request, body));
            // WaitAsync lets the client's cancellation end a scripted answer that ignores the
            // token, such as the 5-second delay in the write-timeout test.
            return await answer(request, body).WaitAsync(ct);
        }
    }

    /// <summary>
    /// GetUtcNow returns whatever Now holds, so a test moves time by setting Now, for example two
    /// minutes past a 60-second token.
    /// </summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The token callback always returns the same token, so only the tests that pass renew can see
    /// a changed token.
    /// </summary>
    static CharterApi Api(Server server, Func<CancellationToken, Task<bool>>? renew = null)
        => new(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") }, _ => Task.FromResult("t1"), renew);

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document, so it stays usable
    /// after the document is dropped.
    /// </summary>
    static JsonElement Element(string json) => JsonDocument.Parse(json).RootElement.Clone();

    // ── RemoteServices: routing by tag ───────────────────────────────────────

    [Fact]
    public async Task A_server_read_is_posted_by_parameter_name_without_a_key()
    {
        var server = new Server((_, _) => Task.FromResult(Json("""{"value":7}""")));
        var services = new RemoteServices { Api = Api(server) };

        // The proxy is created without an implementation, so this call can only be answered by the
        // server.
        var count = await services.Create<IOnlineProbe>().CountAsync("north");

        // The {"value":7} envelope is expected to be unwrapped to the method's int result.
        Assert.Equal(7, count);
        var (request, body) = Assert.Single(server.Asked);
        // The expected path is built from the interface name and the method name under the
        // account's calls route.
        Assert.Equal("/api/v1/companies/mine/calls/IOnlineProbe/CountAsync", request.RequestUri!.AbsolutePath);
        // Arguments are expected as a JSON object keyed by parameter name, here "name".
        Assert.Equal("north", JsonDocument.Parse(body).RootElement.GetProperty("name").GetString());
        Assert.False(request.Headers.Contains(CharterApi.IdempotencyHeader));
    }

    [Fact]
    public async Task A_server_write_carries_a_key_and_says_it_wrote()
    {
        // A value-less Task member still gets an envelope, with a null value.
        var server = new Server((_, _) => Task.FromResult(Json("""{"value":null}""")));
        var services = new RemoteServices { Api = Api(server) };
        var wrote = 0;
        services.Wrote += () => wrote++;

        await services.Create<IOnlineProbe>().RenameAsync("south");

        Assert.True(Assert.Single(server.Asked).Request.Headers.Contains(CharterApi.IdempotencyHeader));
        Assert.Equal(1, wrote);
    }

    [Fact]
    public async Task Local_skip_and_untagged_members_ask_no_server()
    {
        var server = new Server((_, _) => Task.FromResult(Json("{}")));
        // The Probe is passed so that any member not routed to the server has an implementation to
        // run.
        var proxy = new RemoteServices { Api = Api(server) }.Create<IOnlineProbe>(new Probe());

        // 3 doubled to 6 shows the Local member ran on the Probe.
        Assert.Equal(6, proxy.Twice(3));
        Assert.Empty(await proxy.NamesAsync());
        // The NotOnline member throws even though the Probe implements it.
        var refused = await Assert.ThrowsAsync<NotSupportedException>(proxy.ResetAsync);
        Assert.Equal("Only on this PC.", refused.Message);
        Assert.Empty(server.Asked);
    }

    [Fact]
    public async Task Without_an_api_every_member_runs_locally()
    {
        // No Api is set, so the Server-tagged CountAsync returns the Probe's -1 and the Skip
        // member its "local" list.
        var proxy = new RemoteServices().Create<IOnlineProbe>(new Probe());

        Assert.Equal(-1, await proxy.CountAsync("north"));
        Assert.Equal("local", Assert.Single(await proxy.NamesAsync()));
    }

    [Fact]
    public async Task A_read_is_answered_from_this_PCs_copy_while_the_server_is_away()
    {
        var away = false;
        // While away is set, every request fails as a refused connection.
        var server = new Server((_, _) => away
            ? throw new HttpRequestException(HttpRequestError.ConnectionError, "refused")
            : Task.FromResult(Json("""{"value":7}""")));
        var services = new RemoteServices { Api = Api(server) };
        var proxy = services.Create<IOnlineProbe>();
        // This first, successful read is what puts 7 for "north" in the proxy's cache.
        await proxy.CountAsync("north");

        away = true;

        // The same read with the same argument is answered from the cache, and the failure marks
        // the API as unreachable.
        Assert.Equal(7, await proxy.CountAsync("north"));
        Assert.False(services.Api!.Reachable);
        // A read with arguments never answered before has no cached copy, and a write is never
        // answered from the cache; both are expected to throw ServerUnreachableException.
        await Assert.ThrowsAsync<ServerUnreachableException>(() => proxy.CountAsync("south"));
        await Assert.ThrowsAsync<ServerUnreachableException>(() => proxy.RenameAsync("south"));
    }

    [Fact]
    public async Task A_write_that_outlasts_its_limit_is_an_unknown_outcome()
    {
        var server = new Server(async (request, _) =>
        {
            // The readiness path answers at once, so the check after the timed-out write finds the
            // server up; the final assertion expects Reachable to stay true.
            if (request.RequestUri!.AbsolutePath == "/health/ready")
                return new HttpResponseMessage(HttpStatusCode.OK);
            await Task.Delay(TimeSpan.FromSeconds(5));
            return Json("""{"value":null}""");
        });
        var api = Api(server);
        // 100 ms is far below the 5-second delay, so every write times out.
        api.WriteTimeout = TimeSpan.FromMilliseconds(100);
        var proxy = new RemoteServices { Api = api }.Create<IOnlineProbe>();

        await Assert.ThrowsAsync<ChangeOutcomeUnknownException>(() => proxy.RenameAsync("south"));
        Assert.True(api.Reachable);
    }

    // ── CharterApi: problems, retries, idempotency ───────────────────────────

    [Fact]
    public async Task A_problem_answer_becomes_the_exception_it_names()
    {
        var server = new Server((_, _) =>
        {
            // A 429 problem answer with a 30-second Retry-After; the number in blockers is
            // expected to be dropped, leaving "a" and "b".
            var response = Json("""{"title":"Busy","detail":"Later","code":"SLOW","blockers":["a",1,"b"]}""", HttpStatusCode.TooManyRequests);
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(30));
            return Task.FromResult(response);
        });

        var e = await Assert.ThrowsAsync<CharterApiException>(() => Api(server).SettingsAsync());

        Assert.Equal(("SLOW", "Later", TimeSpan.FromSeconds(30)), (e.Code, e.Detail, e.RetryAfter));
        Assert.Equal(new[] { "a", "b" }, e.Blockers);
        // The test expects a 429 to count as transient.
        Assert.True(e.Transient);
    }

    [Fact]
    public async Task A_refused_call_throws_the_type_the_server_names()
    {
        // The "exception" field names the type to throw, and its detail becomes the message.
        var server = new Server((_, _) => Task.FromResult(Json("""{"title":"No","detail":"No such aircraft","code":"CALL_REFUSED","exception":"KeyNotFoundException"}""", HttpStatusCode.BadRequest)));

        var e = await Assert.ThrowsAsync<KeyNotFoundException>(() => Api(server).CallAsync("IFleet", "Find", new Dictionary<string, object?>()));

        Assert.Equal("No such aircraft", e.Message);
    }

    [Fact]
    public async Task A_refused_token_is_renewed_once_and_asked_again()
    {
        // Only requests bearing token "t2" succeed; the first request, sent with "t1", gets a 401.
        var server = new Server((request, _) => Task.FromResult(request.Headers.Authorization?.Parameter == "t2"
            ? Json("{}") : new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        var token = "t1";
        var renewals = 0;
        // The renew callback counts its calls and swaps the token the provider will return next.
        var api = new CharterApi(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") },
            _ => Task.FromResult(token), _ => { renewals++; token = "t2"; return Task.FromResult(true); });

        await api.SettingsAsync();

        // Two requests and one renewal: one refusal, one renewal, one retry.
        Assert.Equal((2, 1), (server.Asked.Count, renewals));
    }

    [Fact]
    public async Task A_token_still_refused_after_renewal_is_a_401()
    {
        var server = new Server((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized)));

        // Renewal reports success but the server keeps refusing, so the second 401 is expected to
        // surface as the exception instead of another renewal.
        var e = await Assert.ThrowsAsync<CharterApiException>(() => Api(server, _ => Task.FromResult(true)).SettingsAsync());

        Assert.Equal((HttpStatusCode.Unauthorized, 2), (e.Status, server.Asked.Count));
    }

    [Fact]
    public async Task A_change_still_in_progress_is_asked_again_with_the_same_key()
    {
        var asked = 0;
        // The first request is told ACTION_IN_PROGRESS with a 409; the second gets the value 3.
        var server = new Server((_, _) => Task.FromResult(++asked == 1
            ? Json("""{"code":"ACTION_IN_PROGRESS"}""", HttpStatusCode.Conflict)
            : Json("""{"value":3}""")));
        var api = Api(server);
        // A short wait before asking again keeps the test fast.
        api.InProgressWait = TimeSpan.FromMilliseconds(10);

        var value = await api.CallAsync("IFleet", "Buy", new Dictionary<string, object?>());

        Assert.Equal(3, value.GetInt32());
        // Each request must carry exactly one key, and both keys must be equal for the retry to be
        // read as the same change.
        var keys = server.Asked.Select(a => a.Request.Headers.GetValues(CharterApi.IdempotencyHeader).Single()).ToList();
        Assert.Equal(2, keys.Count);
        Assert.Equal(keys[0], keys[1]);
    }

    [Fact]
    public async Task A_dead_connection_is_asked_again_for_a_read_but_not_for_an_unkeyed_write()
    {
        var retried = 0;
        var dead = 1;
        // dead-- > 0 makes only the first request after each reset of dead fail, with the response
        // cut off.
        var server = new Server((_, _) => dead-- > 0
            ? throw new HttpRequestException(HttpRequestError.ResponseEnded, "ended")
            : Task.FromResult(Json("""{"value":1}""")));
        var api = Api(server);
        api.Retried += (_, _) => retried++;

        // The read fails once, is retried, and succeeds: two requests so far and one Retried
        // event.
        await api.ReadAsync("IFleet", "List", new Dictionary<string, object?>());
        Assert.Equal(1, retried);

        dead = 1;
        // After the reset, the company creation fails on its one request and is not retried, so
        // the total is three requests and Retried is still 1.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateCompanyAsync(new("Air", "KSEA")));
        Assert.Equal((3, 1), (server.Asked.Count, retried));
    }

    // ── The read cache and recent reads ──────────────────────────────────────

    [Fact]
    public void The_cache_keeps_the_later_read()
    {
        // No clock is given here; each Put passes its own time.
        var cache = new ReadCache(null);
        var noon = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        // The later-timed answer is stored first, and the earlier one put afterwards must not
        // replace it, so Shown returns 1.
        cache.Put("m", "a", Element("1"), noon.AddMinutes(5));
        cache.Put("m", "a", Element("2"), noon);

        Assert.Equal(1, cache.Shown("m", "a")!.Value.GetInt32());
    }

    [Fact]
    public void A_saved_cache_loads_for_its_company_only_and_drops_old_answers()
    {
        // Each run writes to its own temporary file, deleted at the end of the test.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gz");
        var clock = new Clock(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        var company = Guid.NewGuid();
        var cache = new ReadCache(clock);
        cache.Attach(path, company: company);
        cache.Put("m", "new", Element("1"));
        // The "old" answer is 15 days older than the clock's now, and the reload is expected to
        // drop it.
        cache.Put("m", "old", Element("2"), clock.Now.UtcDateTime.AddDays(-15));
        cache.Save();

        var again = new ReadCache(clock);
        again.Attach(path, company: company);
        var other = new ReadCache(clock);
        // The same file attached for another company is expected to load nothing.
        other.Attach(path, company: Guid.NewGuid());

        Assert.Equal(1, again.Shown("m", "new")!.Value.GetInt32());
        Assert.Null(again.Shown("m", "old"));
        Assert.Equal(0, other.Count);
        File.Delete(path);
    }

    [Fact]
    public async Task Equal_reads_in_flight_share_one_question_and_a_failed_one_is_forgotten()
    {
        var recent = new RecentReads();
        var started = 0;
        var answer = new TaskCompletionSource<JsonElement>();
        // Start counts how often a read really starts and hands out whatever answer task is
        // current.
        Task<JsonElement> Start() { started++; return answer.Task; }

        var first = recent.GetOrStart("m", "a", Start);
        // The second call arrives while the first is still pending, so it must get the same task
        // and not start again.
        var second = recent.GetOrStart("m", "a", Start);
        answer.SetException(new InvalidOperationException());
        await Assert.ThrowsAsync<InvalidOperationException>(() => second);
        // After the failure a fresh source is used, and the next GetOrStart must start anew,
        // bringing started to 2.
        answer = new();
        _ = recent.GetOrStart("m", "a", Start);

        Assert.Same(first, second);
        Assert.Equal(2, started);
    }

    // ── Sign-in ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Sign_in_asks_for_the_second_factor_then_keeps_the_tokens()
    {
        var clock = new Clock(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        // Only a body containing the code 123456 gets tokens; anything else gets a 401 whose
        // detail asks for the second factor.
        var server = new Server((_, body) => Task.FromResult(body.Contains("\"twoFactorCode\":\"123456\"")
            ? Json("""{"tokenType":"Bearer","accessToken":"a1","expiresIn":3600,"refreshToken":"r1"}""")
            : Json("""{"status":401,"detail":"RequiresTwoFactor"}""", HttpStatusCode.Unauthorized)));
        var tokens = new SessionTokens(new AccountClient(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") }, clock), null, clock);

        // Signing in without a code is expected to throw TwoFactorNeededException.
        await Assert.ThrowsAsync<TwoFactorNeededException>(() => tokens.SignInAsync("me@x.test", "pw", false, CancellationToken.None));
        // The code is given with a space, and the server's check only matches "123456", so the
        // space must be removed before sending.
        await tokens.SignInAsync("me@x.test", "pw", false, "123 456", CancellationToken.None);

        Assert.Equal("a1", await tokens.AccessTokenAsync());
        Assert.Equal("/api/v1/account/login", server.Asked[^1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task A_refused_refresh_token_ends_the_session()
    {
        var clock = new Clock(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        // Login gives a 60-second access token; every other path, the refresh among them, is
        // refused.
        var server = new Server((request, _) => Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/login")
            ? Json("""{"accessToken":"a1","expiresIn":60,"refreshToken":"r1"}""")
            : new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        var tokens = new SessionTokens(new AccountClient(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") }, clock), null, clock);
        var expired = 0;
        tokens.Expired += () => expired++;
        await tokens.SignInAsync("me@x.test", "pw", false, CancellationToken.None);

        // Two minutes is past the 60-second lifetime, so the next token request must try a
        // refresh.
        clock.Now = clock.Now.AddMinutes(2);

        // A refused refresh yields no token, signs the session out, and raises Expired once.
        Assert.Null(await tokens.AccessTokenAsync());
        Assert.Equal((false, 1), (tokens.SignedIn, expired));
    }

    /// <summary>
    /// Keeps the last refresh token saved, and runs OnClear when a null token is saved.
    /// </summary>
    sealed class Store : ITokenStore
    {
        public string? Token;
        public Action? OnClear;
        public (string Email, string RefreshToken)? Load() => null;
        public void Save(string email, string? refreshToken) { Token = refreshToken; if (refreshToken is null) OnClear?.Invoke(); }
    }

    [Fact]
    public async Task A_sign_out_during_a_renewal_leaves_no_token_in_the_store()
    {
        var clock = new Clock(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        // RunContinuationsAsynchronously keeps SetResult inside OnClear from running the renewal's
        // continuation inline on the sign-out's thread.
        var renewed = new TaskCompletionSource<HttpResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new Server((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/login")
            ? Task.FromResult(Json("""{"accessToken":"a1","expiresIn":3600,"refreshToken":"r1"}"""))
            : renewed.Task);
        var store = new Store();
        var tokens = new SessionTokens(new AccountClient(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") }, clock), store, clock);
        // Passing true here is what makes the session write to the store, which the final
        // assertion checks.
        await tokens.SignInAsync("me@x.test", "pw", true, CancellationToken.None);
        // The renewal is now waiting on renewed.Task, which only OnClear completes.
        var renewal = tokens.RenewAsync();
        // The renewal's answer arrives while the sign-out is clearing the store.
        store.OnClear = () =>
        {
            // The renewal's new tokens arrive in the middle of the store being cleared, and the
            // wait lets the renewal finish before sign-out goes on.
            renewed.SetResult(Json("""{"accessToken":"a2","expiresIn":3600,"refreshToken":"r2"}"""));
            tokens.RefreshedAsync().Wait(TimeSpan.FromSeconds(5));
        };

        tokens.SignOut();

        // The renewal must report failure and write nothing, so the store ends with no token and
        // the session signed out.
        Assert.False(await renewal);
        Assert.Equal((false, null), (tokens.SignedIn, store.Token));
    }
}
