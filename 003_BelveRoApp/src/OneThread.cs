/*
 * A synchronization context backed by one background thread that drains a blocking queue in
 * first-in, first-out order. Loop installs the context on that thread, so awaits inside posted
 * work resume on the same thread. Run wraps async work so the caller gets a task. Dispose stops
 * new work; work already queued still runs before the thread ends.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// ┏━┥ OneThread.cs ┝━ ☤
/// ▛▙     II      ▟▛
/// ▟▛∷∷∷∷∷∷∷∷∷∷∷▙▟▛
/// A thread that takes work pushed to it and does it there, one piece at a time
internal sealed class OneThread : SynchronizationContext, IDisposable
{
	readonly ILogger _logger;
	readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _work = [];

	public OneThread(string name, ILogger logger)
	{
		_logger = logger;
		// As a background thread it doesn't keep the process alive, so queued work may be cut off
		// at exit.
		new Thread(Loop) { Name = name, IsBackground = true }.Start();
	}

	/// <summary>Runs work there for its result; awaited on the caller's thread: the result is what the caller is for.</summary>
	public Task Run(Func<Task> work)
	{
		// Asynchronous continuations stop the caller's code from running inline on this thread,
		// where it would hold up the queue.
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var posted = TryPost(async _ =>
		{
			try { await work(); done.TrySetResult(); }
			catch (Exception ex) { done.TrySetException(ex); }
		}, null);
		// After Dispose, Add throws, so the task is cancelled rather than left never finishing.
		if (!posted) done.TrySetCanceled();
		return done.Task;
	}

	public override void Post(SendOrPostCallback d, object? state) => TryPost(d, state);

	public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException("The thread takes posted work only.");

	/// <summary>
	/// Copies share this one queue and thread.
	/// </summary>
	public override SynchronizationContext CreateCopy() => this;

	/// <summary>
	/// After this, Post drops its work silently and Run returns a cancelled task.
	/// </summary>
	public void Dispose() => _work.CompleteAdding();

	bool TryPost(SendOrPostCallback d, object? state)
	{
		try { _work.Add((d, state)); return true; }
		catch (InvalidOperationException) { return false; }
	}

	void Loop()
	{
		SetSynchronizationContext(this);
		foreach (var (callback, state) in _work.GetConsumingEnumerable())
		{
			// A failing item is logged and the loop goes on with the next one.
			try { callback(state); }
			catch (Exception ex) { _logger.LogError(ex, "Work on the {Thread} thread failed", Thread.CurrentThread.Name); }
		}
	}
}
