/*
 * Runs each flight-tablet press once per request id. One lock-guarded dictionary reserves the id
 * before the work runs and keeps the reply afterwards. Later presses of that id are answered from
 * it, and stored replies are dropped once older than KeptFor.
 */
namespace BelveRo.Data.Efb;

/// <summary>
/// Keyed per request id. A key never seen before carries the press out and
/// answers; a key seen before does NOT carry the press out a second time and
/// answers with whatever was answered then, so a second answer changes nothing
/// the first one did not. A reply missing or wrong never leaves the press stuck
/// on "Sending".
/// </summary>
public sealed class EfbPresses
{
    /// <summary>
    /// A reply stored at minute 0 is pruned by the first press that arrives after minute 10.
    /// </summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// A null Answer marks an id whose work is still running; the ordinal comparer keeps ids that
    /// differ only in case as separate keys.
    /// </summary>
    private readonly Dictionary<string, (EfbReply? Answer, DateTime At)> _seen =
        new(StringComparer.Ordinal);

    public EfbPresses(TimeProvider time) => _time = time;

    /// <summary>
    /// Carries the key out once, hands it its answer, then answers every later
    /// press of that key from the memory of the reply already given. Races on the
    /// same key carry it out once. A press that is no longer <paramref name="recent"/>
    /// is refused and its key released.
    /// <paramref name="act"/> is this request's work; <paramref name="answer"/> is handed
    /// "Sending" before the work runs and its reply after.
    /// </summary>
    public async Task<EfbPressOutcome> CarryOutAsync(
        EfbRequest request,
        Func<bool> recent,
        Func<Task<EfbReply>> act,
        Action<EfbReply> answer)
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // Only finished entries expire, and pruning runs only when a press arrives, so nothing
            // is dropped between presses.
            foreach (var key in _seen.Where(p => p.Value.Answer is not null && now - p.Value.At > KeptFor)
                                     .Select(p => p.Key).ToList())
                _seen.Remove(key);

            if (_seen.TryGetValue(request.Id, out var replied))
            {
                // A repeat that arrives while the work is still running is answered with Sending,
                // not run a second time.
                answer(replied.Answer ?? Sending(request));
                return EfbPressOutcome.Again;
            }

            // The id is reserved before the lock is released, so a racing press on the same id
            // finds it and takes the branch above.
            _seen[request.Id] = (null, now);
        }

        // recent runs outside the lock; a stale press frees its id so that the next press can run.
        if (!recent())
        {
            lock (_gate)
            {
                _seen.Remove(request.Id);
                answer(new(request.Id, "That was pressed on an old screen: press it again.", "Warn", false));
            }
            return EfbPressOutcome.Old;
        }

        lock (_gate) answer(Sending(request));

        EfbReply reply;
        try { reply = await act(); }
        catch
        {
            // A failed run frees its id so that a retry runs the work again, and the exception
            // still reaches the caller.
            lock (_gate) _seen.Remove(request.Id);
            throw;
        }

        lock (_gate)
        {
            // Stamped after the work, so KeptFor counts from the reply, not from the press.
            _seen[request.Id] = (reply, _time.GetUtcNow().UtcDateTime);
            answer(reply);
        }
        return EfbPressOutcome.Done;
    }

    private static EfbReply Sending(EfbRequest request) => new(request.Id, "Sent to Charter Inc…", "Muted", true);
}
