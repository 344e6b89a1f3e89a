using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// The Jet Cards page's service: the account, its offers and its cards.
/// </summary>
public interface IJetCardService
{
    /// <summary>
    /// Everything the page shows.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<JetCardsView> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Buy an offered card. Returns the messages for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> AcceptOfferAsync(Guid cardId, CancellationToken ct = default);

    /// <summary>
    /// Release an offered card.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task ReleaseOfferAsync(Guid cardId, CancellationToken ct = default);

    /// <summary>
    /// Commit a jet-card trip's call. Returns the messages for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> CommitCallAsync(Guid tripId, CancellationToken ct = default);
}
