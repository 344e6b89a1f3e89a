/*
 * Declares the catch-up runner: one run, plus local state a caller can poll or subscribe to,
 * namely whether a run is in flight, when the last one finished, and per-stage progress.
 */
namespace BelveRo.Data;

/// <summary>
/// RunAsync is marked Skip, the only member here not marked Local.
/// </summary>
public interface ICatchUpService
{
    /// <summary>Runs the catch-up once.</summary>
    [Online(OnlineRun.Skip, null)]
    Task<CatchUpResult> RunAsync(CancellationToken ct = default);

    /// <summary>True while a run is in flight.</summary>
    [Online(OnlineRun.Local, null)]
    bool IsRunning { get; }

    /// <summary>When the last run finished; null if none has since this process started.</summary>
    [Online(OnlineRun.Local, null)]
    DateTime? LastRunUtc { get; }

    /// <summary>Per-stage ticks as the run proceeds.</summary>
    [Online(OnlineRun.Local, null)]
    event Action<string>? Progress;
}
