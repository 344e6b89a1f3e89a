using BelveRo.Core.Clients;

namespace BelveRo.Data;

/// <summary>
/// One offered gamble on a table: the play and its title and line, what bars it
/// (<see langword="null" /> when none), and its card odds when known;
/// <paramref name="TenderId" /> carries the tender a row targets, <see langword="null" /> when none.
/// </summary>
public sealed record CardPlayRow(
    CardPlay Play,
    string Title,
    string Line,
    string? Blocked,
    CardOdds? Odds,
    Guid? TenderId = null);
