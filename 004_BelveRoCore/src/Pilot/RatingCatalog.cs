/*
 * Immutable result records: a rating offer with its fee, multi-engine flag, held flag and types; a
 * checkride pass or fail with a note; and a type's standing.
 */
namespace BelveRo.Core.Pilot;

/// <summary>
/// A rating on offer, its fee, and whether you already have it.
/// </summary>
public sealed record RatingOffer(
    string Code,
    string Name,
    decimal FeeUsd,
    bool NeedsMultiEngine,
    bool Held,
    IReadOnlyList<string> Types);

public sealed record CheckrideResult(bool Passed, string Note);

/// <summary>
/// Where a type stands in a career.
/// </summary>
public sealed record TypeStanding(string Rating, RatingStanding Standing, IReadOnlyList<string> First, bool RatingHeld = false);
