/*
 * Counts the aircraft asks in one run and keeps the time of the latest one. Interlocked reads and
 * writes let callers on any thread see whole values. NewRun zeroes the count but keeps the last
 * time.
 */
using System.Threading;

namespace BelveRo.App.Ramp;

/// <summary>
/// How many aircraft the studio has asked MSFS 2024 to put on the ramp in this run of the
/// charter.
/// </summary>
public sealed class RampObjects
{
    private int _made;
    private long _lastTicks;

    /// <summary>How many aircraft the studio has asked for in this run.</summary>
    public int Made => Volatile.Read(ref _made);

    /// <summary>The moment of the last ask, empty until the studio has asked for one.</summary>
    public DateTime? LastUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastTicks);
            // Ticks stay 0 until the first ask, which maps to null.
            return ticks <= 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>Records another ask, and when it was made.</summary>
    public void Asked(DateTime atUtc)
    {
        Interlocked.Increment(ref _made);
        Interlocked.Exchange(ref _lastTicks, atUtc.Ticks);
    }

    /// <summary>
    /// Starts the run's count over.
    /// </summary>
    public void NewRun() => Interlocked.Exchange(ref _made, 0);
}
