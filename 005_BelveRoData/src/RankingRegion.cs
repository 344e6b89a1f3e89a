namespace BelveRo.Data;

/// <summary>A region listed in the region ranking.</summary>
public sealed record RankingRegion(string Id, string Name);
