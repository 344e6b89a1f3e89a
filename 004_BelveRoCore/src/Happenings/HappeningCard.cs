using BelveRo.Core.Domain;

namespace BelveRo.Core.Happenings;

/// <summary>
/// One happening, ready for the office to show. Nothing on it is invented at
/// answer time: the default, its text (including any monetary consequence),
/// and the time limit are all committed when the happening is issued.
/// </summary>
public sealed record HappeningCard(
    Guid Id,
    Guid TripId,
    HappeningKind Kind,
    string Title,
    string Text,
    IReadOnlyList<HappeningOption> Options,
    DateTime AnswerByUtc,
    HappeningChoice Default,
    string DefaultText);
