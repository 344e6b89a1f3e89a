/*
 * Holds the data behind the timeline view: cards with times, optional links and flags, grouped
 * into rows that are lanes or day headers. A row's height and clash state are computed from its
 * header flag and its cards.
 */
namespace BelveRo.App.Pages;

/// A single coloured card on the timeline.
public sealed record TimelineBlock(
    TimelineBlockKind Kind,
    DateTime FromUtc,
    DateTime ToUtc,
    string Title,
    string Note = "",
    Guid? TripId = null,
    bool Clash = false,
    DateTime? WindowFromUtc = null,
    DateTime? WindowToUtc = null,
    DateTime? DueByUtc = null,
    DateTime? NotBeforeUtc = null,
    string? TimeKind = null,
    bool JoinsNext = false,
    string? ClashText = null,
    bool Agreed = false,
    string? Late = null,
    Guid? FlightLogId = null);

/// One row in the lanes — a lane or a header.
public sealed record TimelineLane(
    string Name,
    string Line1,
    string Line2,
    string Tone,
    IReadOnlyList<TimelineBlock> Blocks,
    bool IsHeader = false)
{
    /// Height of a lane row.
    public const double RowHeight = 76;

    /// Height of a header row.
    public const double HeaderHeight = 30;

    /// <summary>
    /// Null unless set in an object initializer, since the positional constructor does not take it.
    /// </summary>
    public Guid? LaneId { get; init; }

    /// <summary>
    /// Empty unless set in an initializer; record equality still compares it.
    /// </summary>
    public string LaneKind { get; init; } = "";

    /// True when any block on the lane is marked as a clash.
    public bool HasClash => Blocks.Any(static b => b.Clash);

    /// <summary>
    /// A header row is 30 units tall and any other row is 76.
    /// </summary>
    public double Height => IsHeader ? HeaderHeight : RowHeight;

    /// False for a header.
    public bool IsRow => !IsHeader;

    /// <summary>
    /// An empty Line2 means the row has no second line.
    /// </summary>
    public bool HasLine2 => Line2.Length > 0;
}
