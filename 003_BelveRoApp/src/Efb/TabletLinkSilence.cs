/*
 * Decides, from millisecond clocks the caller passes in, whether the tablet has gone quiet: Heard
 * stores the last-heard time atomically, and Look reports silence only once it has lasted
 * ConfirmAfter ms beyond the span.
 */
namespace BelveRo.App.Efb;

/// <summary>
/// Whether the tablet has gone quiet: nothing heard for the given span, and still nothing heard
/// <see cref="ConfirmAfter"/> ms after that silence was first seen for the same last-heard time.
/// </summary>
internal sealed class TabletLinkSilence
{
    public const long ConfirmAfter = 1500;

    readonly TimeSpan _silentFor;
    long _heard;
    long? _silentSince;
    long _silentFrom;

    public TabletLinkSilence(TimeSpan silentFor, long start)
    {
        _silentFor = silentFor;
        _heard = start;
    }

    public void Heard(long now) => Interlocked.Exchange(ref _heard, now);

    public bool Look(long now, out long quiet)
    {
        var heard = Interlocked.Read(in _heard);
        quiet = now - heard;
        if (quiet < (long)_silentFor.TotalMilliseconds)
        {
            _silentSince = null;
            return false;
        }
        // A new silence, or one that started from a different last-heard time, is timed afresh.
        if (_silentSince is null || heard != _silentFrom)
        {
            _silentSince = now;
            _silentFrom = heard;
        }
        // With a 10 s span and last heard at 0, Look at 10000 starts timing and answers false, and
        // Look at 11500 answers true.
        return now - _silentSince.Value >= ConfirmAfter;
    }
}
