/*
 * Decides, one pass at a time, whether to question a silent tablet page or reconnect it, and keeps
 * the tally that limits reconnects. The caller acts on Look's step: after Ask it writes the
 * question carrying Ping and reports Sent, or calls Hold if the page can't hear. The page's
 * 'ready' goes to Heard, page restarts go to Restarted, and a reconnect of the agent's own goes to
 * Reconnected. All state sits behind one lock, so passes and page events may come from different
 * threads.
 */
namespace BelveRo.App.Efb;

/// <summary>
/// How the agent gets a silent tablet back (docs/agent-link.md's last
/// defence): ask the connected page a fresh question, and if it stays
/// quiet, reconnect it.</summary>
internal sealed class TabletWayBack
{
    // A heartbeat's echo inside 15 s (charter.html's heartbeatTimeoutMs).
    public static readonly TimeSpan PingEvery = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan PongWait = TimeSpan.FromSeconds(15);

    // The count limit is charter.html's MAX_RELAY_RECONNECTIONS; the time
    // limit is ours. The page's own say-so earns the tally back, so this
    // never fires while the page is writing.
    public const int ReconnectsAtMost = 3;
    /// <summary>
    /// With StartsPerWindow, a fourth reconnect is refused while three of ours fall within the last
    /// 10 minutes; the unanswered question is dropped and asked afresh on a later pass.
    /// </summary>
    public static readonly TimeSpan StartsWindow = TimeSpan.FromMinutes(10);
    public const int StartsPerWindow = 3;

    // After the agent reconnects the page, the restart that follows is ours,
    // not a wedge; within this much of our own reconnect the tally is kept.
    public static readonly TimeSpan OwnRestartWithin = TimeSpan.FromMinutes(2);

    public enum Step { None, Ask, Reconnect }

    private readonly object _gate;
    private long _ping;                 // last question asked; echoes must match
    private bool _asking;               // asked this pass, not yet written
    private DateTime? _sentUtc;         // written, not yet answered
    private DateTime _saidUtc;          // the last word from the page; MinValue = not heard
    private int _reconnects;            // reconnects since it last spoke
    private DateTime? _ownRestartUtc;   // our last reconnect, if its restart is still to come
    private readonly Queue<DateTime> _ownStarts;   // our reconnects within StartsWindow

    public TabletWayBack(long firstPing)
    {
        _gate = new object();
        _ping = firstPing;
        _saidUtc = DateTime.MinValue;
        _ownStarts = new Queue<DateTime>();
    }

    public long Ping { get { lock (_gate) return _ping; } }
    public int Reconnects { get { lock (_gate) return _reconnects; } }

    /// <summary>What this pass should do: at most one step.</summary>
    public Step Look(bool watched, bool listening, DateTime now)
    {
        lock (_gate)
        {
            // With no watcher or listener, any question in flight is forgotten, so old silence
            // never counts toward a reconnect once the page is watched again.
            if (!watched || !listening)
            {
                _asking = false;
                _sentUtc = null;
                return Step.None;
            }

            // After three reconnects without a word, Look does nothing until Heard, Reconnected or
            // a restart that isn't ours clears the tally.
            if (_reconnects >= ReconnectsAtMost) return Step.None;

            if (_sentUtc is { } asked)
            {
                if (now - asked < PongWait) return Step.None;

                // Drops starts 10 minutes old or more. Example: ours at 0, 4 and 9 min; at 12 min
                // the first is dropped, two remain, so the reconnect goes ahead.
                while (_ownStarts.TryPeek(out var begun) && now - begun >= StartsWindow)
                    _ownStarts.Dequeue();
                if (_ownStarts.Count >= StartsPerWindow)
                { _sentUtc = null; return Step.None; }

                _ownStarts.Enqueue(now);
                ++_reconnects;
                // Marks the restart this reconnect will cause, so Restarted keeps the tally for
                // it.
                _ownRestartUtc = now;
                _sentUtc = null;
                return Step.Reconnect;
            }

            // A page never heard (_saidUtc at MinValue) is asked on the first pass; otherwise only
            // 2 minutes after its last word. _asking keeps one question pending until Sent or
            // Hold.
            if (_asking || now - _saidUtc < PingEvery) return Step.None;

            _asking = true;
            ++_ping;
            return Step.Ask;
        }
    }

    /// <summary>A page that can't hear is left alone, the count kept.</summary>
    public void Hold() { lock (_gate) { _asking = false; _sentUtc = null; } }

    /// <summary>The question was written; only the current one counts.</summary>
    public void Sent(long ping, DateTime now)
    {
        lock (_gate) if (_asking && ping == _ping) { _asking = false; _sentUtc = now; }
    }

    /// <summary>
    /// Any 'ready', and only that: the page spoke, so the clock starts again
    /// and the reconnect count is cleared.
    /// </summary>
    public void Heard(DateTime now)
    {
        lock (_gate)
        {
            _saidUtc = now;
            _reconnects = 0;
            _asking = false;
            _sentUtc = null;
        }
    }

    /// <summary>The page restarted; the new page won't have said yet.</summary>
    public void Restarted(DateTime now)
    {
        lock (_gate)
        {
            _saidUtc = DateTime.MinValue;
            _asking = false;
            _sentUtc = null;
            // Example: we reconnect at 0 s and the page restarts at 30 s, so the tally stays and
            // the mark is used up; a restart at 3 min clears the count.
            if (_ownRestartUtc is { } mine && now - mine < OwnRestartWithin)
            { _ownRestartUtc = null; return; }
            _reconnects = 0;
        }
    }

    /// <summary>A reconnect of the agent's own, which the page has never met.</summary>
    public void Reconnected()
    {
        lock (_gate)
        {
            _saidUtc = DateTime.MinValue;
            _asking = false;
            _sentUtc = null;
            _reconnects = 0;
        }
    }
}
