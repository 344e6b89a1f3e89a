/*
 * Supplies a fixed sequence of samples as an async stream, so tests can replay a recorded flight
 * without a simulator.
 */
using System.Runtime.CompilerServices;

namespace BelveRo.Core.Tracking;

/// <summary>
/// Replays a fixed collection of samples. Fast-sampling requests are
/// only counted (FastSamplingRequests).
/// </summary>
public sealed class ReplaySampleSource(IEnumerable<SimSample> samples) : ISimSampleSource
{
    /// <summary>
    /// Only true requests are counted; false is ignored.
    /// </summary>
    public void SetFastSampling(bool fast) { if (fast) FastSamplingRequests++; }

    public int FastSamplingRequests { get; private set; }

    public async IAsyncEnumerable<SimSample> ReadAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var s in samples)
        {
            // The token is checked before every sample, so a cancellation stops the replay with
            // OperationCanceledException before the next sample is yielded.
            ct.ThrowIfCancellationRequested();
            yield return s;
        }
        await Task.CompletedTask;
    }
}
