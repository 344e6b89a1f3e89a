/*
 * Supplies the waits between tries to reach a career's SignalR hub and uses them on three paths:
 * the client's own automatic reconnection asks NextRetryDelay, StartAsync loops over a first
 * start, and the Closed handler that KeepAlive attaches starts a connection again once it has
 * closed outright. All three share the one Delays schedule and never give up on their own. They
 * stop only when the cancellation token is cancelled. Failures are logged only when Repeats says
 * so, and a success after failed tries is logged once.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using BelveRo.Data;

namespace BelveRo.Online;

/// <summary>
/// Reconnection for the connections this PC opens to a shared career's server.
///
/// Reconnecting costs the SignalR client nothing while it is healthy (one
/// zero-cost attempt for a closure that was already being handled), spends the
/// first tries almost immediately, spaces the later ones out, and keeps trying
/// at that pace without giving up (~30 seconds: a server is restarted by
/// deploying a fixed exe, and this client is never restarted). <see cref="KeepAlive"/>
/// adds the case no retry policy covers: a close that lost the race with
/// reconnection, which abandons the connection with nobody left trying.
/// </summary>
internal sealed class Reconnecting : IRetryPolicy
{
    /// <summary>The first tries happen this quickly; a later reconnection is never further off than <see cref="Delays"/> says.</summary>
    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
    ];

    /// <summary>
    /// Calls OnlineLog.For on every use; nothing is stored in this class.
    /// </summary>
    private static ILogger Log => OnlineLog.For<Reconnecting>();

    /// <summary>The wait before the connection's <paramref name="attempt"/>-th try to come back (0 is the first).</summary>
    public static TimeSpan Delay(int attempt) => Delays[Math.Min(attempt, Delays.Length - 1)];

    /// <summary>
    /// Never returns null, so the SignalR client's own reconnection never stops by itself.
    /// PreviousRetryCount is a long and is clamped to int.MaxValue before the cast, so a very long
    /// outage can't turn into a negative index. For example, a count of 1 waits 2 seconds, and a
    /// count of 5 clamps to the last entry and waits 30 seconds.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
        => Delay((int)Math.Min(retryContext.PreviousRetryCount, int.MaxValue));

    /// <summary>
    /// Opens the connection, retrying until it answers or is cancelled.
    /// <paramref name="name"/> names the hub in the log.
    /// </summary>
    public static async Task StartAsync(HubConnection hub, CancellationToken ct, string name = "")
    {
        // Tracks this start's run of failures: Failed() says whether the latest one deserves a
        // warning, and Recovered() gives the number reported in the success line.
        var failures = new Repeats();
        // There is no exit condition: the loop ends only by a successful start or by cancellation,
        // which the catch filter lets escape as an exception.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await hub.StartAsync(ct);
                // Failures behind us mean the world was away for a while: worth a line in the log.
                var suppressed = failures.Recovered();
                if (suppressed > 0)
                    Log.LogInformation("The {Hub} hub connected after {Failed} failed tries", name, suppressed);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The first attempts are near-certain on a new connection (the world may be coming up after us); a
                // repeat that keeps failing is a dead server, which was the silent streak this logging exists for.
                if (failures.Failed())
                    Log.LogWarning(ex, "The {Hub} hub couldn't connect ({Failed} tries so far): it keeps trying", name, failures.Count);
                // Attempt 0 waits nothing, then 2, 5 and 10 seconds, and 30 seconds for every
                // later try. A cancellation during this wait throws out of the loop, because the
                // catch doesn't cover its own body.
                await Task.Delay(Delay(attempt), ct);
            }
        }
    }

    /// <summary>
    /// Listens for a connection that is gone for good and makes it again, for as
    /// long as <paramref name="ct"/> isn't cancelled. <paramref name="reconnected"/>
    /// runs once the connection is back.
    /// </summary>
    /// <param name="name">Which hub's connection this is, for the log.</param>
    public static void KeepAlive(HubConnection hub, CancellationToken ct, Action? reconnected = null, string name = "")
    {
        // Diagnostics only: the link coming back on its own is routine (laptop sleep, a hiccup) and hid for good without them.
        hub.Reconnecting += ex =>
        {
            // Fires when the client's own retry policy takes over; both of these handlers only log
            // and return a completed task.
            Log.LogInformation(ex, "The {Hub} hub's connection dropped: reconnecting", name);
            return Task.CompletedTask;
        };
        hub.Reconnected += _ =>
        {
            Log.LogInformation("The {Hub} hub is connected again", name);
            return Task.CompletedTask;
        };
        // Fires once the connection has closed and the client isn't reconnecting it; the handler
        // is async, so the restart below runs as its own awaited work.
        hub.Closed += async ex =>
        {
            // Once the token is cancelled, a close is left alone and nothing is started again.
            if (ct.IsCancellationRequested)
                return;
            Log.LogWarning(ex, "The {Hub} hub's connection closed without a reconnect: connecting again", name);
            // A call in between can still find the connection not closed yet
            // ("cannot send until started" / until reconnection ends): both mean
            // the world is away for now, which is when this retries, not fails.
            try
            {
                // Delay(2) is the third schedule entry, five seconds, before the first new start.
                await Task.Delay(Delay(2), ct);
                await StartAsync(hub, ct, name);
                // Runs only after StartAsync returned, that is once the connection answered; a
                // cancellation or an InvalidOperationException from either await skips it and ends
                // the handler quietly.
                reconnected?.Invoke();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (InvalidOperationException)
            {
            }
        };
    }
}
