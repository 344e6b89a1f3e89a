using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// One (region, kind, optional company) reaction pair fired in a single month.
/// </summary>
public sealed record ReactionMonthRun(
    string RegionId,
    OperatorReactionKind? Kind,
    System.Guid? CompanyId);
