namespace BelveRo.Contracts;

/// <summary>
/// A ranking board as the thin web app reads it. The server computes every board;
/// plain-fact records, one obvious shape each, and stakes never cross the wire.
/// </summary>
public sealed record WebRankingsResponse(
    string Measure,
    string Period,
    string? RegionId,
    string? RegionName,
    string Title,
    string Explanation,
    int Entrants,
    bool Public,
    IReadOnlyList<WebRankingLine> Rows,
    DateTime ComputedUtc);
