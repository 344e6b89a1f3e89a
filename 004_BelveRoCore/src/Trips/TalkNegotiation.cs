/*
 * Per-stop answers are immutable records; a quote pairs the list with its own overall verdict,
 * which is stored separately rather than computed from the answers.
 */

namespace BelveRo.Core.Trips;

public sealed record TalkAnswer(
    int Stop,
    MoveScope Scope,
    DateTime StartUtc,
    TimeSpan BeyondLeeway,
    bool Yes,
    double CreditPercent,
    double? FavourLoyalty,
    string Reason,
    DateTime CounterUtc,
    double WholeCreditPercent = 0);

public sealed record TalkQuote(
    IReadOnlyList<TalkAnswer> Answers,
    bool Yes,
    double CreditPercent,
    double? FavourLoyalty,
    string Reason)
{
    /// <summary>
    /// True only if an answer is granted and has nonzero BeyondLeeway; an empty list yields false,
    /// and refused answers never count.
    /// </summary>
    public bool Moves => Answers.Any(a => a.Yes && a.BeyondLeeway != TimeSpan.Zero);
}
