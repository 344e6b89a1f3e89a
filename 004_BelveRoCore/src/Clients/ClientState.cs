/*
 * Immutable records hold what a client remembers (asks, last time, remarks), trips on record and
 * scores; they share no state, and ClientMemory.None is the shared empty start.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

// === Client state (what a client persistently remembers, for the contract floor) ===

/// <summary>What a client remembers: the promises they asked for, the last
/// time noted, and any lasting remarks.</summary>
public sealed record ClientMemory(
    IReadOnlyList<MemoryAsk> Asks,
    string? LastTime,
    IReadOnlyList<string>? Lasting = null)
{
    /// <summary>A client who remembers nothing yet.</summary>
    public static readonly ClientMemory None = new(Array.Empty<MemoryAsk>(), null, null);

    /// <summary>
    /// A null Lasting list and an empty one both pass the "is not &gt; 0" test, so a memory with no
    /// asks, no last time and either kind of Lasting counts as empty.
    /// </summary>
    public bool IsEmpty => Asks.Count == 0 && LastTime is null && Lasting?.Count is not > 0;
}

/// <summary>A trip on a client's record: the past tails, the Captain (if any)
/// and the leg services used.</summary>
public sealed record MemoryTrip(
    IReadOnlyList<PastTail> Tails,
    Guid? CaptainId,
    IReadOnlyList<LegServiceKind> Services);

/// <summary>A client's score: a Loyalty value and the lines said.</summary>
public sealed record MemoryScore(double Loyalty, IReadOnlyList<string> Lines);
