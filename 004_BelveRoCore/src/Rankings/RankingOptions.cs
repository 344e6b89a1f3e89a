/*
 * Holds the ranking settings: the entry thresholds of trips and landings, the fleet-size bands,
 * how many places and neighbours the views show, how long a computed ladder is kept, and the
 * bounce threshold. Its one piece of logic, PublicCode, hands out a code only when the rankings
 * are on and the company is neither hidden nor a sandbox. Before checking the length, it trims and
 * upper-cases the airline code, so " ab1 " becomes "AB1", while a nine-character or blank code
 * yields null.
 */
namespace BelveRo.Core.Rankings;

/// <summary>The ladder off the game's own books: what counts and what shows.</summary>
public sealed class RankingOptions
{
    /// <summary>
    /// A constant, so the section name can be read without creating an instance.
    /// </summary>
    public const string SectionName = "Rankings";

    /// <summary>Whether the rankings are on; off, no public code is handed out either.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The company's public ladder code, or null while it is closed: the rankings
    /// off, the company hidden, or a sandbox. Otherwise the airline code trimmed
    /// and upper-cased, when it is one to eight characters long.
    /// </summary>
    public string? PublicCode(string? airlineCode, bool hidden, bool sandbox)
        => Enabled && !hidden && !sandbox && airlineCode?.Trim().ToUpperInvariant() is { Length: > 0 and <= 8 } code
            ? code : null;

    /// <summary>The minimum number of closed trips for a ladder place.</summary>
    public int MinTrips { get; set; }

    /// <summary>The minimum number of landings.</summary>
    public int MinLandings { get; set; }

    /// <summary>Whether the game's own airlines count and show alongside the players'.</summary>
    public bool IncludeNpcs { get; set; }

    /// <summary>The fleet-size bands, ascending.</summary>
    public List<int> SizeBands { get; set; } = [];

    /// <summary>How many places the ladders show.</summary>
    public int Top { get; set; }

    /// <summary>The operator's rank neighbourhoods: this many rows above it...</summary>
    public int AroundAbove { get; set; } = 3;

    /// <summary>...and this many below.</summary>
    public int AroundBelow { get; set; } = 3;

    /// <summary>How many same-band peers the operator-facing view appends.</summary>
    public int PeersAround { get; set; } = 5;

    /// <summary>How long one computed ladder stands before the next read recomputes it.</summary>
    public double CacheMinutes { get; set; }

    /// <summary>A touchdown at or past this downward speed counts as a bounce.</summary>
    public double BounceFpm { get; set; }
}
