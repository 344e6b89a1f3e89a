/*
 * Keeps, under one lock, when the tablet's link was started, whether it has spoken, and since when
 * the simulator has been down. Spoke marks it heard; Sim unmarks it once the simulator has been
 * away longer than TabletSilence; Holding is true only inside the FirstWait window after Started
 * while nothing has been heard.
 */
namespace BelveRo.App.Efb;

// Whether the tablet's link has spoken since it was started, and how long it is waited for before it counts as silent.
internal sealed class TabletHeard
{
    public static readonly TimeSpan TabletSilence = TimeSpan.FromSeconds(15);

    // How long the tablet's link is given, after it's started, to speak: while it hasn't, and this hasn't passed, it is held.
    public static readonly TimeSpan FirstWait = TabletSilence + TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private DateTime? _startedUtc, _downSinceUtc;
    private bool _heard;

    public bool Heard { get { lock (_gate) return _heard; } }

    public void Started(DateTime nowUtc) { lock (_gate) _startedUtc = nowUtc; }

    // True the first time, per link.
    public bool Spoke()
    {
        lock (_gate)
        {
            var first = !_heard;
            _heard = true;
            return first;
        }
    }

    // A simulator gone for longer than TabletSilence makes the link count as not heard.
    public void Sim(bool connected, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (connected) { _downSinceUtc = null; return; }
            // The first disconnected call stamps the down time and later ones keep it: calls at 0
            // s and 16 s clear heard, but a connected call between them resets the stamp.
            var downSince = _downSinceUtc ??= nowUtc;
            if (nowUtc - downSince > TabletSilence) _heard = false;
        }
    }

    public bool Holding(DateTime nowUtc)
    {
        // Started at 0 and unheard, it holds at 17 s and not at 18 s; before Started is called it
        // never holds, and Started does not clear heard.
        lock (_gate) return !_heard && _startedUtc is { } t && nowUtc - t < FirstWait;
    }
}
