/*
 * Declares the management-agreement contract: a read-only view, accepting or releasing an offer by
 * offer id, and ending or buying out an agreement by agreement id. Accepting, ending and buying
 * answer with messages for the screen.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;
using BelveRo.Core.Sharing;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// The screen's service for management agreements: the offers, accepting and ending them, and
/// buying an agreement out.
/// </summary>
public interface IManagementService
{
    /// <summary>
    /// Returns one ManagementView rather than a list.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<ManagementView> ListAsync(CancellationToken ct = default);

    /// <summary>Accept an offer, optionally with a pilot.</summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> AcceptOfferAsync(Guid offerId, Guid? pilotId = null, CancellationToken ct = default);

    /// <summary>
    /// Releases by offer id and, unlike AcceptOfferAsync, returns no messages.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task ReleaseOfferAsync(Guid offerId, CancellationToken ct = default);

    /// <summary>
    /// End an agreement.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> EndAsync(Guid agreementId, CancellationToken ct = default);

    /// <summary>
    /// Buy an agreement out.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BuyAsync(Guid agreementId, CancellationToken ct = default);
}
