/*
 * Counts failures atomically, so several threads may share one instance. Failed returns true at
 * counts 1, 10, 20 and so on, until Recovered resets the count to zero.
 */
namespace BelveRo.Online;

/// A run of failures is reported only on its first failure and on every tenth.
internal sealed class Repeats
{
    private int _count;

    public bool Failed()
    {
        var c = Interlocked.Increment(ref _count);
        return c == 1 || c % 10 == 0;
    }

    /// Returns the number of failures the recovery closes, and starts the count again.
    public int Recovered() => Interlocked.Exchange(ref _count, 0);

    public int Count => Volatile.Read(ref _count);
}
