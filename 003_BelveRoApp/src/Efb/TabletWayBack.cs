/*
 * Keeps the ask-and-reconnect state for the tablet behind one lock and leaves the acting to its
 * caller. The caller polls Look with the current time. Look answers Ask after PingEvery without a
 * word, and Reconnect once a sent ask has waited PongWait unanswered. The caller reports back
 * through Sent, which starts that wait, and through Heard, Restarted, Hold and Reconnected, which
 * clear whatever is pending.
 */
namespace BelveRo.App.Efb;

/// <summary>
/// Whether the tablet is still answering: it is asked after a stretch without a word, and
/// reconnected when the asking goes unanswered - at most three times in a row, and at most three
/// of its own restarts within the window.
/// </summary>
internal sealed class TabletWayBack(long firstPing)
{
    public const int ReconnectsAtMost = 3;
    public const int StartsPerWindow = 3;

    /// <summary>How long the tablet may go without a word before it is asked.</summary>
    public static readonly TimeSpan PingEvery = TimeSpan.FromMinutes(2);

    /// <summary>How long an asking waits for a line before the tablet is reconnected.</summary>
    public static readonly TimeSpan PongWait = TimeSpan.FromSeconds(15);

    /// <summary>The window the own restarts are counted over.</summary>
    public static readonly TimeSpan StartsWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A restart reported within this of the reconnect this made itself is taken as that
    /// reconnect's own, and does not clear the reconnect count.
    /// </summary>
    public static readonly TimeSpan OwnRestartWithin = TimeSpan.FromMinutes(2);

    readonly object _gate = new();
    /// <summary>
    /// The id of the latest ask; Look raises it before answering Ask, and Sent counts only for that
    /// id.
    /// </summary>
    long _ping = firstPing;
    bool _asking;
    DateTime? _sentUtc;
    /// <summary>
    /// MinValue, here and after a restart or reconnect, makes the next watched pass ask at once.
    /// </summary>
    DateTime _saidUtc = DateTime.MinValue;
    int _reconnects;
    DateTime? _ownRestartUtc;
    readonly Queue<DateTime> _ownStarts = new();

    public long Ping { get { lock (_gate) return _ping; } }

    /// <summary>Reconnects the tablet has said nothing back from since - for the log. At three it stands down.</summary>
    public int Reconnects { get { lock (_gate) return _reconnects; } }

    public enum Step { None, Ask, Reconnect }

    /// <summary>What, if anything, to do this pass. The caller performs it; answers are recorded back through Sent, Heard and Restarted.</summary>
    public Step Look(bool watched, bool listening, DateTime now)
    {
        lock (_gate)
        {
            if (!watched || !listening)
            {
                _asking = false;
                _sentUtc = null;
                return Step.None;
            }
            // After three unanswered reconnects it stands down until Heard, Reconnected or a
            // restart not its own clears the count.
            if (_reconnects >= 3) return Step.None;
            if (_sentUtc is { } sent)
            {
                if (now - sent < PongWait) return Step.None;
                while (_ownStarts.TryPeek(out var o) && now - o >= StartsWindow) _ownStarts.Dequeue();
                // When blocked, it drops the outstanding ask without counting a reconnect, so a
                // later pass may ask again.
                if (_ownStarts.Count >= 3) { _sentUtc = null; return Step.None; }
                _ownStarts.Enqueue(now);
                var n = _reconnects + 1;
                var restart = now;
                _sentUtc = null;
                _reconnects = n;
                _ownRestartUtc = restart;
                return Step.Reconnect;
            }
            // Only one ask is out at a time; after Ask the caller must call Sent with Ping, or
            // Look keeps answering None until something clears _asking.
            if (_asking || now - _saidUtc < PingEvery) return Step.None;
            _ping++;
            _asking = true;
            return Step.Ask;
        }
    }

    /// <summary>The pipe is not there to be asked over, so the next stretch is asked afresh.</summary>
    public void Hold() { lock (_gate) { _asking = false; _sentUtc = null; } }

    public void Sent(long ping, DateTime now)
    {
        // A Sent for an older id is ignored, and so is one that comes after the ask was cleared.
        lock (_gate) { if (_asking && ping == _ping) { _sentUtc = now; _asking = false; } }
    }

    public void Heard(DateTime now) { lock (_gate) { _saidUtc = now; _reconnects = 0; _asking = false; _sentUtc = null; } }

    /// <summary>
    /// The tablet restarted. A restart soon after a reconnect this made itself keeps the reconnect
    /// count; any other clears it.
    /// </summary>
    public void Restarted(DateTime now)
    {
        lock (_gate)
        {
            _saidUtc = DateTime.MinValue;
            _asking = false;
            _sentUtc = null;
            // Example: a reconnect at t and a restart at t+90 s keep the count but clear the
            // marker, so a second restart then clears the count.
            if (_ownRestartUtc is { } restart && now - restart < OwnRestartWithin)
            {
                _ownRestartUtc = null;
                return;
            }
            _reconnects = 0;
        }
    }

    /// <summary>A reconnect from elsewhere starts the question over.</summary>
    public void Reconnected()
        { lock (_gate) { _saidUtc = DateTime.MinValue; _asking = false; _sentUtc = null; _reconnects = 0; } }
}
