namespace BelveRo.Data;

/// <summary>A row of the Firms index — everything the index click changes, pre-aggregated.</summary>
public sealed record FirmSummary(
    Guid Id,
    string Name,
    string Industry,
    /// <summary>public | government | charity — the lens the index is filtered by.</summary>
    string Kind,
    string HqIcao,
    /// <summary>Travellers on the books.</summary>
    int Travellers,
    /// <summary>Of those, how many have flown at least once — the adoption measure.</summary>
    int TravellersFlown,
    /// <summary>Standing, 0..1.</summary>
    double Standing,
    bool Open,
    /// <summary>The next mark rung, spelled out — achievement kind + count left.</summary>
    string NextMark,
    bool Preferred,
    bool AtRisk,
    /// <summary>The plainest reason the firm sits where it does — at-risk or preferrer.</summary>
    string Risk,
    /// <summary>
    /// The firm's calling-card print at the directory scale, or null when no card prints.
    /// </summary>
    string? Print = null,
    /// <summary>
    /// How the client sits at its cadence, or null when no cadence is kept.
    /// </summary>
    string? Health = null,
    /// <summary>When Health turned, for the "since" line; null when Health is null.</summary>
    DateTime? HealthSinceUtc = null,
    /// <summary>The owning group's Id, or null when the firm is standalone.</summary>
    Guid? GroupId = null,
    /// <summary>The owning group's name, or null when standalone.</summary>
    string? GroupName = null,
    /// <summary>
    /// The firm's sales pipeline stage ('prospect'|'qualified'|'proposal'|
    /// 'negotiation'|'won'|'lost'), or null when no opportunity is kept against it.
    /// </summary>
    string? Talks = null,
    /// <summary>
    /// When the account closed, or null while it is open.
    /// </summary>
    DateTime? ClosedUtc = null,
    /// <summary>
    /// The firm is spread across several jurisdictions.
    /// </summary>
    bool Multinational = false,
    /// <summary>
    /// The firm is an office of another company.
    /// </summary>
    bool BranchOffice = false);
