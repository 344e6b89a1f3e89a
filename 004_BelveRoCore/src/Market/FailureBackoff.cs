/*
 * Counts failed attempts against the day key from RefreshSchedule.DayStart and refuses further
 * attempts once two have failed under the same key; a new key resets the count, and a success
 * clears it.
 */
namespace BelveRo.Core.Market;

/// Retry discipline for feeds that fail: at most two failed attempts a UTC day, then no
/// more until the next UTC day. Feed folders are static, so a failed read retried on every
/// poll would just be the same failure, every poll.
public sealed class FailureBackoff
{
    public const int MostFailuresADay = 2;

    private DateTime _day;
    private int _failures;

    /// <summary>
    /// A count left at the limit from an earlier day does not block, because the key differs; the
    /// next Failed call then starts the count over.
    /// </summary>
    public bool Allows(DateTime nowUtc) => _failures < MostFailuresADay || _day != RefreshSchedule.DayStart(nowUtc);

    public void Failed(DateTime nowUtc)
    {
        var day = RefreshSchedule.DayStart(nowUtc);
        if (day != _day) { _day = day; _failures = 0; }
        _failures++;
    }

    public void Succeeded() => _failures = 0;
}
