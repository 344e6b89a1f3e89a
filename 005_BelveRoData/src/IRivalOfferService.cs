using BelveRo.Core.Clients;

namespace BelveRo.Data;

/// <summary>A rival's offer to the players who already have one to make (Milestone IX-h) - Diffident, Mannered or Deferential, and in the VIII-f work that ENGINEERED AIRLINES
/// line. Someone with standing who is not comfortable offering: to a player who does not need to answer they <i>would only compete for</i>, and that is the home port - to a
/// company that cannot answer them back they go through the company that leads it, which is the pilot's agency: say no and find some other way. No push reaches the
/// desktop - it is offline-first, and the host's monthly cadence is the pacing - so the page picks new ones up at its own refresh rule (onShow + 15 min), the host ticking that cadence.
///
/// REST is offline-first: nothing here is decided without the host.</summary>
public interface IRivalOfferService
{
    /// <summary>Every open offer you could answer: the names you see when there is more than one, and how each sits (Milestone IX-h). Server-only, ReadOnly.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<RivalOfferInfo>> ListAsync(CancellationToken ct = default);

    /// <summary>Say yes, or say no - nothing else. Saying no stops that client's interest in you for good; beyond Diffident there is not merely
    /// nobody watching, there is nobody to offer you the business at all. Or make the move the offer was about: for a Complaisance rival THAT is what
    /// the acceptance is, and the host says so.</summary>
    [Online(OnlineRun.Server)]
    Task<RivalAnswerResult> DecideAsync(Guid offerId, RivalAnswer answer,
        CancellationToken ct = default);
}
