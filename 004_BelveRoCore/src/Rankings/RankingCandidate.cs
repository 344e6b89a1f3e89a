namespace BelveRo.Core.Rankings;

/// <summary>
/// One ranked company, already measured: the value it is ranked by and the
/// detail shown beside it.
/// </summary>
public sealed record RankingCandidate(
    Guid Id, string Name, string? Code, bool IsNpc, double Value, string Detail,
    string? RegionId, bool Hidden = false);
