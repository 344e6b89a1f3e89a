/*
 * Bundles the planner's lanes with the UTC time they were read.
 */
namespace BelveRo.Data;

/// <summary>
/// Nothing checks the Kind of NowUtc, so callers must pass a UTC value.
/// </summary>
public sealed record PlannerView(
    IReadOnlyList<PlanLane> Lanes,
    DateTime NowUtc);
