/*
 * Shares one task per member and argument pair. The first caller's read is piped into a completion
 * source whose task every later caller receives. When the read finishes, Done either stamps an
 * expiry on Clock or drops the entry; an entry with At of 0 is still running.
 */
using System.Text.Json;

namespace BelveRo.Online;

/// Shares reads in flight and keeps their answers a while: a second asker is handed the
/// same answer instead of asking for it again.
public sealed class RecentReads
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (Task<JsonElement> Call, long At)> _reads = new();

    /// The clock in milliseconds: the machine's own tick count unless replaced.
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// One answer per read at a time, and none kept past <paramref name="keep"/>.
    /// A failed read is forgotten at once, so the next ask is a new read.
    public Task<JsonElement> GetOrStart(string member, string arguments, Func<Task<JsonElement>> start,
        TimeSpan keep = default)
    {
        // The newline joins the two parts into one dictionary key.
        var key = member + "\n" + arguments;
        // Continuations run asynchronously, so awaiting callers never resume inside Pipe's
        // completion callback.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // With keep at 5 seconds and an answer at tick 1000, At becomes 6000: an ask at 5999
            // shares the answer, and one at 6000 starts a new read.
            if (_reads.TryGetValue(key, out var previous)
             && (previous.At == 0 || Clock() < previous.At))
                return previous.Call;
            // Held from the moment it is asked - first, so everyone reads the same - and
            // until kept a while after it is answered.
            _reads[key] = (answer.Task, 0);
        }

        // The read starts outside the lock; with keep left at zero, an answer is shared only while
        // the read is running.
        Pipe(answer, start, ok => Done(key, answer.Task, ok ? keep : TimeSpan.Zero));
        return answer.Task;
    }

    /// Completes the answer with the outcome of the read, after telling
    /// <paramref name="done"/> whether it succeeded.
    internal static void Pipe(TaskCompletionSource<JsonElement> answer, Func<Task<JsonElement>> start,
        Action<bool>? done = null)
    {
        Task<JsonElement> read;
        try { read = start(); }
        // A read that throws at once fails like one that fails later.
        catch (Exception ex) { read = Task.FromException<JsonElement>(ex); }
        read.ContinueWith(t =>
        {
            // done runs before the answer completes, so waiting callers resume only after the
            // entry has been stamped or removed.
            done?.Invoke(t.IsCompletedSuccessfully);
            // Cancellation stays cancellation, and a fault passes on all of its inner exceptions.
            if (t.IsCanceled) answer.TrySetCanceled(); else if (t.Exception is { } ex) answer.TrySetException(ex.InnerExceptions);
            else answer.TrySetResult(t.Result);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// Forgets whatever was kept.
    public void Forget() { lock (_gate) _reads.Clear(); }

    private void Done(string key, Task<JsonElement> call, TimeSpan keep)
    {
        lock (_gate)
        {
            // If Forget or a newer read has replaced this entry, the finished read leaves the new
            // one alone.
            if (!_reads.TryGetValue(key, out var held) || held.Call != call) return;
            if (keep > TimeSpan.Zero)
                _reads[key] = (call, Clock() + (long)keep.TotalMilliseconds);
            else
                _reads.Remove(key);
        }
    }
}
