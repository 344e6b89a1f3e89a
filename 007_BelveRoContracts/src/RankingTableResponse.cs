namespace BelveRo.Contracts;

/// <summary>A ranking table for one measure, period, and scope.</summary>
public sealed record RankingTableResponse(
    string Measure, string Period, string RegionId,
    string Title, string Explanation,
    IReadOnlyList<RankingRowResponse> Rows, int Entrants, DateTime ComputedUtc);
