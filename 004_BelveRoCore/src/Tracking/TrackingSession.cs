/*
 * Drives a flight from the sample stream. Each sample is optionally stamped and passed to the
 * tracker and then to onSample. After each one the source's cadence is switched to match the
 * tracker's WantsFastSampling. The loop stops when IsComplete turns true or the stream ends.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// Wires the sampler and the tracker together: while the tracker wants it, the source is asked for a
/// faster cadence, and put back to the normal one when the session ends. A given <c>stamp</c> is applied
/// to each sample before the tracker reads it; without one the samples go through as the source gave them.
/// Cancellation aside, the session runs until the tracker says the flight is complete.
/// </summary>
public static class TrackingSession
{
    public static async Task RunAsync(ISimSampleSource source, FlightTracker tracker, Action<SimSample>? onSample,
        CancellationToken ct, Func<SimSample, SimSample>? stamp = null)
    {
        // Holds the cadence last asked of the source, so SetFastSampling is called only when the
        // tracker's wish changes.
        var fast = false;
        try
        {
            await foreach (var sample in source.ReadAsync(ct))
            {
                // The stamped sample is the one both the tracker and onSample see.
                var graded = stamp is null ? sample : stamp(sample);
                tracker.Process(graded);
                onSample?.Invoke(graded);

                if (tracker.WantsFastSampling != fast)
                {
                    fast = tracker.WantsFastSampling;
                    source.SetFastSampling(fast);
                }

                if (tracker.IsComplete)
                {
                    break;
                }
            }
        }
        finally
        {
            // Runs on completion, cancellation or an exception alike, and resets the source only
            // if fast sampling had been switched on.
            if (fast)
            {
                source.SetFastSampling(false);
            }
        }
    }
}
