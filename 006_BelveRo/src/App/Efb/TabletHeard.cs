/*
 * Keeps one flag for whether the tablet has spoken, set by Spoke and cleared only by Sim, plus the
 * start time Holding measures its 18 s grace from; every entry point shares one lock.
 */
namespace BelveRo.App.Efb;

/// <summary>
/// Whether the crew's tablet has spoken for this flight. Heard turns on at
/// the tablet's first word and off once the simulator has been disconnected
/// for more than fifteen seconds; Holding is the waiting rule alone
/// (charter.html's waitForTabletStart).</summary>
internal sealed class TabletHeard
{
    public static readonly TimeSpan TabletSilence = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan FirstWait = TabletSilence + TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private DateTime? _startedUtc, _downSinceUtc;
    private bool _heard;

    public bool Heard { get { lock (_gate) return _heard; } }

    public void Started(DateTime nowUtc)
    {
        lock (_gate) _startedUtc = nowUtc;
    }

    /// <summary>The tablet spoke; true the once Heard turns on.</summary>
    public bool Spoke()
    {
        lock (_gate) { var first = !_heard; _heard = true; return first; }
    }

    /// <summary>A connection state from the simulator.</summary>
    public void Sim(bool connected, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (connected) { _downSinceUtc = null; return; }
            // The first disconnected report starts the clock and later ones keep it. Heard falls
            // only on a report strictly more than 15 s later: down at 0 s, reports at 10 s and 15
            // s leave it, one at 16 s clears it.
            var since = _downSinceUtc.GetValueOrDefault(nowUtc);
            if (_downSinceUtc is null) _downSinceUtc = since;
            if (nowUtc - _downSinceUtc.Value > TabletSilence) _heard = false;
        }
    }

    /// <summary>The waiting rule alone, charter.html's waitForTabletStart.</summary>
    public bool Holding(DateTime nowUtc)
    {
        // Without a Started call this is never true.
        lock (_gate)
            return !_heard && _startedUtc is { } since && nowUtc - since < FirstWait;
    }
}
