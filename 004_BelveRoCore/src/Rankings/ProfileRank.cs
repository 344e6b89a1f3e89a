namespace BelveRo.Core.Rankings;

/// <summary>
/// One rank line on a company profile — "#N of total", in a measure, for a window, in a scope
/// (the whole Reach, a country, or the airline's home region).
/// </summary>
/// <param name="ValueText">The headline figure, rendered (e.g. "8,420,355" or "$12.4M") — CompanyRanker's "Total".</param>
public sealed record ProfileRank(RankingMeasure Measure, RankingPeriod Period, string? RegionId, int Rank, int Of, string ValueText);
