/*
 * Holds the passenger-message card the client last reported with the facts
 * MidFlightActions.ClientMessage reads, both changed and read under one lock so a reader never
 * pairs a card from one report with facts from another. Seen follows the client's reports,
 * Answered records a reply, and Now reads status and card together.
 */
using BelveRo.Core.Happenings;
using BelveRo.Core.Inflight;

namespace BelveRo.Data.Efb;

/// <summary>
/// The message card the client last reported and what it came down to, kept under one lock so the mid-flight action reads the card and its facts together.
/// A concluded card is kept for <see cref="ConcludedFor"/> and then forgotten.
/// </summary>
public sealed class ClientMessageLog
{
    public static readonly TimeSpan ConcludedFor = TimeSpan.FromHours(2);

    private readonly object _gate = new();
    private ClientMessageFacts? _facts;
    private HappeningCard? _open;

    /// <summary>The card currently open, or null once it has concluded one way or the other.</summary>
    public HappeningCard? Open { get { lock (_gate) return _facts is { Open: true } ? _open : null; } }

    /// <summary>The card the client reports now, or null once it has gone; an open card that goes is kept as concluded.</summary>
    public void Seen(HappeningCard? card, DateTime nowUtc)
    {
        lock (_gate)
        {
            _open = card;
            // A reported card replaces the facts outright as open; a report of no card concludes
            // only an open card, at this time, and leaves answered or concluded facts as they are.
            if (card is not null) _facts = new(card.Id, card.Title, true, card.AnswerByUtc, card.DefaultText, null, null);
            else if (_facts is { Open: true } concluded) _facts = concluded with { Open = false, ConcludedUtc = nowUtc };
        }
    }

    public void Answered(HappeningCard card, string answer, DateTime nowUtc)
    {
        lock (_gate) { _open = null; _facts = new(card.Id, card.Title, false, card.AnswerByUtc, card.DefaultText, nowUtc, answer); }
    }

    public ActionStatus? Status(DateTime nowUtc) => Now(nowUtc).Status;

    /// <summary>What the log holds right now and the card it is waiting out, read together so the two agree. A card concluded longer than <see cref="ConcludedFor"/> ago answers nothing.</summary>
    public (ActionStatus? Status, HappeningCard? Card) Now(DateTime nowUtc, bool tabletAnswers = false)
    {
        lock (_gate)
        {
            // Example: a card concluded two hours and one minute before nowUtc answers nothing; at
            // exactly two hours it still answers.
            if (_facts is { Open: false, ConcludedUtc: { } concluded } && nowUtc - concluded > ConcludedFor)
                return (null, null);
            var status = MidFlightActions.ClientMessage(_facts, nowUtc, tabletAnswers);
            return (status, _facts is { Open: true } ? _open : null);
        }
    }
}
