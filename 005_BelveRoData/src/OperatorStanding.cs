using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// A haulage operator's standing, keyed by a GUID: revenue, booked block hours, jobs, fleet size,
/// health and operating style.
/// </summary>
public sealed record OperatorStanding(
    Guid Id,
    string Name,
    string RegionId,
    decimal Revenue,
    double BlockHours,
    double Jobs,
    int Fleet,
    OperatorHealth? Health,
    OperatorStyle Style);
