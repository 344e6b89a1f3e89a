/*
 * Declares a client's card plays: where each play stands, the ids of plays ready to make across
 * clients, and making one play.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public interface ICardPlayService
{
    /// <summary>Where each play for a client stands now.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<CardPlayRow>> ListAsync(Guid clientId, CancellationToken ct = default);

    /// <summary>Which plays are ready to make, the home view's count.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<Guid>> ReadyAsync(CancellationToken ct = default);

    /// <summary>
    /// The only write here; tenderId is optional and defaults to null, and the outcome comes back
    /// as a CardPlayResult.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<CardPlayResult> PlayAsync(Guid clientId, CardPlay play, Guid? tenderId = null,
        CancellationToken ct = default);
}
