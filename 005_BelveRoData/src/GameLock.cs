/*
 * Implements a process-wide async gate that one logical flow can re-enter. EnterAsync looks up
 * this flow's Holder in an AsyncLocal. An active holder gets a no-op handle. Otherwise a fresh
 * Holder is stored and the semaphore is awaited. Disposing the Releaser clears that holder's flag
 * and frees the semaphore once.
 */
namespace BelveRo.Data;

/// <summary>
/// One gate around everything that touches game state, per process. Commands joining an
/// already-held gate acquire nothing.
/// </summary>
public sealed class GameLock
{
    /// <summary>
    /// With one slot, exactly one holder runs at a time, and IsHeld reads a CurrentCount of 0 as
    /// taken.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly AsyncLocal<Holder?> _holder = new();

    /// <summary>
    /// True while something holds it.
    /// </summary>
    internal bool IsHeld => _semaphore.CurrentCount == 0;

    private sealed class Holder
    {
        /// <summary>
        /// The flag is marked volatile because it is set and cleared on whatever thread finishes
        /// the await or disposes, and read on others.
        /// </summary>
        public volatile bool Active;
    }

    private sealed class Joined : IDisposable
    {
        public static readonly Joined Instance = new();

        public void Dispose()
        {
        }
    }

    private sealed class Releaser(GameLock owner, Holder holder) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange makes release happen at most once, even when two threads dispose at the
            // same time.
            if (Interlocked.Exchange(ref _released, 1) == 1)
            {
                return; // a second dispose releases nothing
            }
            holder.Active = false; // dies with this task and its children, never with a sibling
            owner._semaphore.Release();
        }
    }

    /// <summary>
    /// Take the gate. Cancel to give up waiting; a cancelled wait holds nothing. A task that
    /// already holds it gets a no-op release, so "lock the whole operation" stays safe under
    /// nesting. But a holder that has already released must acquire again: checking bare
    /// membership would let a stale task reuse another caller's later hold and unlock while
    /// it still thought it held. The flag lives on the holder, not in membership, because
    /// ExecutionContext flows into child tasks on capture: a child captured while its parent
    /// held would otherwise read (and release) a holder that's dead by the time the child runs.
    /// </summary>
    public Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        var held = _holder.Value;
        // A holder whose wait was cancelled keeps Active false, so the next EnterAsync from this
        // flow makes a new holder and waits again.
        if (held is { Active: true })
        {
            return Task.FromResult<IDisposable>(Joined.Instance);
        }
        var next = new Holder();
        // EnterAsync is not async, so this assignment lands in the caller's own execution context
        // and is seen by its later EnterAsync calls. The same assignment inside AcquireAsync would
        // be dropped when that method returns.
        _holder.Value = next;
        return AcquireAsync(next, ct);
    }

    private async Task<IDisposable> AcquireAsync(Holder holder, CancellationToken ct)
    {
        // A cancelled wait throws before Active is set and takes no semaphore count.
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        holder.Active = true;
        return new Releaser(this, holder);
    }

}
