using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The fleet planner - the lanes each aircraft flies over a window, and the positioning moves planned between jobs.
/// REST is offline-first: nothing here is decided without the host.</summary>
public interface IPlannerService
{
    /// <summary>The planner's lanes between <paramref name="fromUtc"/> and <paramref name="toUtc"/>, the host's default window when left out.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<PlannerView> LanesAsync(DateTime? fromUtc = null, DateTime? toUtc = null,
        CancellationToken ct = default);

    /// <summary>Every positioning move the company has planned.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<PositioningPlan>> PositioningPlansAsync(CancellationToken ct = default);

    /// <summary>Plan an aircraft's move to <paramref name="toIcao"/> at <paramref name="plannedUtc"/>, flown by a ferry crew or not, optionally for a trip.</summary>
    [Online(OnlineRun.Server)]
    Task<PositioningResult> AddPositioningAsync(Guid aircraftId, string toIcao, DateTime plannedUtc,
        bool byFerryCrew, Guid? forTripId = null, CancellationToken ct = default);

    /// <summary>Move a planned positioning to another time.</summary>
    [Online(OnlineRun.Server)]
    Task<PositioningResult> MovePositioningAsync(Guid planId, DateTime plannedUtc,
        CancellationToken ct = default);

    /// <summary>Drop a planned positioning; false when there was nothing to drop.</summary>
    [Online(OnlineRun.Server)]
    Task<bool> CancelPositioningAsync(Guid planId, CancellationToken ct = default);

    /// <summary>Start a planned positioning now.</summary>
    [Online(OnlineRun.Server)]
    Task<PositioningResult> StartPositioningAsync(Guid planId, CancellationToken ct = default);
}
