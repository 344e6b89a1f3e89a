using BelveRo.Core.Companies;

namespace BelveRo.Core.Rankings;

/// <summary>
/// One row of a ranking: its place, the company, the ranked value with its
/// display text, an optional detail line and the region it belongs to.
/// </summary>
public sealed record RankingRow(
    int Rank,
    Guid Id,
    string Name,
    string? Code,
    bool IsNpc,
    double Value,
    string ValueText,
    string? Detail,
    string RegionId,
    string RegionName,
    bool IsYou = false,
    bool Hidden = false,
    CompanyLook? Look = null);

/// <summary>
/// One measure ranked for one period and region, as computed at
/// <see cref="ComputedUtc"/>, with the player's own row in <see cref="You"/>.
/// </summary>
public sealed record RankingTable(
    RankingMeasure Measure,
    RankingPeriod Period,
    string RegionId,
    string Title,
    string? Explanation,
    IReadOnlyList<RankingRow> Rows,
    RankingRow? You,
    int Entrants,
    DateTime ComputedUtc);

/// <summary>
/// The companies either side of one of them: <see cref="Near"/> holds the rows
/// around <see cref="You"/>, <see cref="ToPass"/> the next one to overtake, and
/// <see cref="Peers"/> a second list with its own title and entrant count.
/// </summary>
public sealed record RankingAround(
    RankingMeasure Measure,
    RankingPeriod Period,
    string RegionId,
    string? Explanation,
    IReadOnlyList<RankingRow> Near,
    RankingRow? You,
    RankingRow? ToPass,
    int Entrants,
    bool Entered,
    string PeersTitle,
    IReadOnlyList<RankingRow> Peers,
    int PeersEntrants,
    DateTime ComputedUtc,
    string? NpcPeriod = null);
