/*
 * Holds one signed-in session's tokens and hands out its access token, renewing it through the
 * account client. Sign-in and resume install tokens through Keep, which also updates the store.
 * AccessTokenAsync and both RenewAsync overloads funnel into RefreshOnce. Under _gate, RefreshOnce
 * starts one background RefreshAsync per token object, hands an in-flight renewal to later
 * callers, and replays a recent transient failure until its wait ends. A refused refresh token
 * signs the session out and raises Expired. Callers learn a renewal's result by rereading _tokens
 * once the shared task completes.
 */
using System.Net;

namespace BelveRo.Online;

/// <summary>
/// Returns a signed-in session's access token, renewing it with the refresh token when
/// it lapses. One value is shared by every client on a host, so they renew together.
/// </summary>
public sealed class SessionTokens
{
    /// <summary>
    /// Renewal begins this long before expiry, so a token is renewed while it is still
    /// accepted.
    /// </summary>
    static readonly TimeSpan EarlyRefresh = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The least time a renewal that failed without judging the refresh token waits
    /// before the next one is attempted. A longer Retry-After from the service is
    /// honoured instead.
    /// </summary>
    public static readonly TimeSpan FailedRefreshWait = TimeSpan.FromSeconds(20);

    AccountClient _accounts;
    ITokenStore? _store;
    readonly TimeProvider _time;
    readonly object _gate;
    /// <summary>
    /// A renewal is tied to the exact AccountTokens object it started from, compared by reference,
    /// so replacing or clearing this field makes older renewals stand down.
    /// </summary>
    volatile AccountTokens? _tokens;
    /// <summary>
    /// Decides in Keep whether the refresh token is written to the store or cleared from it.
    /// </summary>
    bool _remember;

    /// <summary>
    /// The renewal in progress; an in-flight task is shared by every caller.
    /// </summary>
    Task? _refreshing;

    /// <summary>
    /// The last renewal's failure and its absolute UTC deadline, from which a further
    /// one may begin.
    /// </summary>
    (DateTime Until, Exception Outcome)? _failed;

    /// <param name="time">
    /// Whose clock the expiry and the failure's wait deadline are read on — the
    /// host's, so a test advances both with one fake. Null is the system clock.
    /// </param>
    public SessionTokens(AccountClient accounts, ITokenStore? store = null, TimeProvider? time = null)
    {
        _accounts = accounts;
        _store = store;
        _time = time ?? TimeProvider.System;
        _gate = new();
    }

    public string? Email { get; private set; }

    /// <summary>
    /// Whether a session is held. A cached refresh token alone is not a session: the
    /// access token is gone, so the app must sign the user in again.
    /// </summary>
    public bool SignedIn => _tokens is not null;

    public bool Remembered => _remember;

    /// <summary>
    /// The session ended on the account service's word — the refresh token it was
    /// renewing with was refused — and was signed out. A renewal that merely failed
    /// does not raise it.
    /// </summary>
    public event Action? Expired;

    /// <summary>Now, read off the injected clock.</summary>
    DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Signs in with email and password. <paramref name="remember"/> keeps the session
    /// across restarts; without it the refresh token lives in memory only, and quitting
    /// the app signs the user out.
    /// </summary>
    public Task SignInAsync(string email, string password, bool remember, CancellationToken ct = default) =>
        SignInAsync(email, password, remember, null, ct);

    /// <summary>
    /// Signs in, completing a second factor when <paramref name="code"/> is given.
    /// </summary>
    public async Task SignInAsync(
        string email, string password, bool remember, string? code, CancellationToken ct = default)
    {
        // The service call comes before any state changes, so a failed sign-in throws and leaves
        // the previous session, email and failure record untouched.
        var tokens = await _accounts.SignInAsync(email, password, code, ct);
        Email = email.Trim();
        _remember = remember;
        // Clearing the old failure lets the new session renew at once instead of serving out the
        // previous session's wait.
        lock (_gate)
        {
            _failed = null;
            // Keep runs last because it reads Email and _remember to decide what to save. Under
            // _gate, a renewal of the previous session cannot put its tokens over these.
            Keep(tokens);
        }
    }

    /// <summary>
    /// Restores a remembered session. Returns false when none is held or the stored
    /// refresh token is refused. Throws when one is held and cannot be restored for
    /// another reason; the store is left intact.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        // With no store, or nothing saved in it, there is nothing to resume.
        if (_store?.Load() is not { } saved)
        {
            return false;
        }

        var (email, refreshToken) = saved;

        try
        {
            // A failure other than 401 propagates from here with the store unchanged, so a later
            // ResumeAsync can try the same token again.
            var tokens = await _accounts.RefreshAsync(refreshToken, ct);
            Email = email;
            _remember = true;
            lock (_gate)
            {
                _failed = null;
                Keep(tokens);
            }

            return true;
        }
        catch (AccountException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            // Refused, not unreachable: this stored token will never work again.
            _store.Save(email, null);
            return false;
        }
    }

    /// <summary>
    /// A valid access token, renewing with the refresh token when near expiry. A
    /// renewal in flight is joined, not repeated. Null when none is held.
    /// </summary>
    public async Task<string?> AccessTokenAsync(CancellationToken ct = default)
    {
        var tokens = _tokens;
        if (tokens is null)
        {
            return null;
        }

        var now = Now;
        // For a token expiring at 12:00, a call at 11:57 returns it at once. At 11:59 it starts or
        // joins a renewal but still returns the old token. At 12:00 or later it waits for that
        // renewal.
        if (now < tokens.ExpiresUtc - EarlyRefresh)
        {
            return tokens.AccessToken;
        }

        var renewal = RefreshOnce(tokens);
        if (now < tokens.ExpiresUtc)
        {
            Observe(renewal); // Still valid: renewal failure is no one's error yet.
            return tokens.AccessToken;
        }

        // WaitAsync lets this caller's token cancel only its own wait while the shared renewal
        // carries on. A new or replayed transient failure throws here.
        await renewal.WaitAsync(ct).ConfigureAwait(false);
        return _tokens?.AccessToken; // Null when the refresh token was refused.
    }

    /// <summary>
    /// Renews in response to the service refusing <paramref name="refused"/> — the
    /// access token the caller last sent. A moved-on token has already been renewed,
    /// by this caller or another client.
    /// </summary>
    /// <returns>Whether another attempt can follow.</returns>
    public async Task<bool> RenewAsync(string? refused, CancellationToken ct = default)
    {
        var tokens = _tokens;
        if (tokens is null)
        {
            return false;
        }

        // A held token that differs from the refused one was already replaced, so the caller just
        // retries. A null refused skips this check and always renews.
        if (refused is not null && tokens.AccessToken != refused)
        {
            return true;
        }

        // RefreshOnce returns a completed task when _tokens changed after it was read above, so
        // the result is judged by rereading _tokens.
        await RefreshOnce(tokens).WaitAsync(ct).ConfigureAwait(false);
        return _tokens is not null;
    }

    /// <summary>
    /// Renews now, joining a renewal already in flight.
    /// </summary>
    /// <returns>Whether another attempt can follow.</returns>
    public async Task<bool> RenewAsync(CancellationToken ct = default)
    {
        var tokens = _tokens;
        if (tokens is null)
        {
            return false;
        }

        await RefreshOnce(tokens).WaitAsync(ct).ConfigureAwait(false);
        return _tokens is not null; // Null when the refresh token was refused.
    }

    /// <summary>
    /// Returns once a renewal in flight is done, whatever became of it, or at once
    /// with none in flight.
    /// </summary>
    public async Task RefreshedAsync()
    {
        Task? renewal;
        lock (_gate)
        {
            // Read under _gate so the task seen is the one RefreshOnce last stored.
            renewal = _refreshing;
        }

        if (renewal is null)
        {
            return;
        }

        try
        {
            // The renewal is another caller's to collect; this one is carried past it.
            await renewal.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ends the session: cached token, held access token and email all gone.
    /// </summary>
    public void SignOut()
    {
        lock (_gate)
        {
            // Nulling _tokens makes any RefreshAsync still in flight discard its result, because
            // its seen object no longer matches.
            _tokens = null;
            _failed = null;
        }

        // The store is cleared after _tokens, so a token a renewal saved just before goes too.
        // Email still names the entry to clear.
        var email = Email;
        if (email is not null)
        {
            _store?.Save(email, null);
        }

        Email = null;
    }

    /// <summary>
    /// The renewal for the token <paramref name="seen"/>, started or joined, all
    /// callers sharing it. A renewal that failed is paused before the next one, during
    /// which the same failure is returned rather than paying the round trip again.
    /// </summary>
    Task RefreshOnce(AccountTokens seen)
    {
        lock (_gate)
        {
            // A caller holding an older or cleared token gets a completed task and rereads _tokens
            // for the outcome.
            if (!ReferenceEquals(_tokens, seen))
            {
                return Task.CompletedTask;
            }

            var last = _refreshing;
            // Only an unfinished task is joined. A completed one falls through, so a new renewal
            // can begin once any wait is over.
            if (last is { IsCompleted: false })
            {
                return last;
            }

            // Within the wait, each caller gets a fresh SessionRenewalException wrapping the
            // stored failure, and no request is sent.
            if (_failed is { } failed && Now < failed.Until)
            {
                return Task.FromException(new SessionRenewalException(failed.Outcome));
            }

            // Task.Run starts the renewal outside this lock's scope. Assigning it inside the lock
            // means a concurrent caller already finds it in _refreshing.
            return _refreshing = Task.Run(() => RefreshAsync(seen));
        }
    }

    async Task RefreshAsync(AccountTokens seen)
    {
        // Exceptions that are neither a 401 nor transient propagate through the shared task
        // without recording a wait.
        try
        {
            // Fully detached: the renewal is shared, so one caller cancelling does not fail everyone.
            var fresh = await _accounts.RefreshAsync(seen.RefreshToken, CancellationToken.None)
                .ConfigureAwait(false);
            // Checked under _gate so a SignOut or sign-in that finished meanwhile is seen, and kept
            // under it so one cannot come between the check and Keep.
            lock (_gate)
            {
                _failed = null;
                if (!ReferenceEquals(_tokens, seen))
                {
                    return; // Signed out mid-refresh: the new tokens are not wanted.
                }

                // The new token object makes later RefreshOnce calls carrying the old one return
                // at once.
                Keep(fresh);
            }
        }
        catch (AccountException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            // Under _gate so a sign-in that lands after the check is not the session signed out.
            lock (_gate)
            {
                if (!ReferenceEquals(_tokens, seen))
                {
                    return; // Another attempt already judged these tokens refused.
                }

                // Refused, not unreachable: the session is over. Expired lets the app
                // prompt at once.
                SignOut();
            }

            // Raised after SignOut, so handlers already see SignedIn as false.
            Expired?.Invoke();
        }
        catch (Exception ex) when (Failure.Transient(ex))
        {
            // A failure that could not put the session over. Its Retry-After, when the
            // service sent a longer one, is the wait; otherwise FailedRefreshWait.
            var waitUntil = ex is AccountException { RetryAfter: { } retryAfter } && retryAfter > FailedRefreshWait
                ? retryAfter
                : FailedRefreshWait;
            // A Retry-After of 60 seconds puts the deadline 60 seconds from now. One of 5 seconds,
            // or none, gives FailedRefreshWait's 20 seconds.
            lock (_gate)
            {
                _failed = (Now + waitUntil, ex);
            }

            // Rethrowing faults the shared task, so every caller awaiting it sees the same
            // failure.
            throw; // The caller keeps its token to try again.
        }
    }

    /// <summary>
    /// Collects a task an informational caller is not waiting on, whatever became of it.
    /// </summary>
    static void Observe(Task task) => task.ContinueWith(
        static t => t.Exception,
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    /// <summary>
    /// Replaces the held tokens. When an email is known, it saves the refresh token if remembered
    /// and clears the stored one otherwise, so a session that is not remembered leaves no refresh
    /// token in the store.
    /// </summary>
    void Keep(AccountTokens tokens)
    {
        _tokens = tokens;
        if (Email is { } email)
        {
            _store?.Save(email, _remember ? tokens.RefreshToken : null);
        }
    }
}
