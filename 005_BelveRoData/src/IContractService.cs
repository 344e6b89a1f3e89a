/*
 * Declares the operator's contract actions: listing contracts, releasing or accepting a standing
 * offer, bidding a decimal price per flight or withdrawing that bid, setting a contract's
 * aircraft, cancelling one occurrence and ending a contract early.
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Occurrences are addressed by their own id, separate from contract ids.
/// </summary>
public interface IContractService
{
    /// <summary>
    /// Every contract comes back in one read-only ContractsView.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<ContractsView> ListAsync(CancellationToken ct = default);

    /// <summary>Takes an operator's own aircraft off a standing offer's shortlist.</summary>
    [Online(OnlineRun.Server, null)]
    Task ReleaseOfferAsync(Guid contractId, CancellationToken ct = default);

    /// <summary>Offers one operator's aircraft for a contract standing for bids.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> BidAsync(Guid contractId, Guid aircraftId, decimal pricePerFlight,
        CancellationToken ct = default);

    /// <summary>Withdraws the player's own bid while a contract still stands for bids.</summary>
    [Online(OnlineRun.Server, null)]
    Task WithdrawBidAsync(Guid contractId, CancellationToken ct = default);
    /// <summary>
    /// Names the aircraft taking the offer and returns a list of strings, as BidAsync and
    /// SetAircraftAsync do.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> AcceptOfferAsync(Guid contractId, Guid aircraftId,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same contract and aircraft ids as accepting an offer and returns the same list of
    /// strings.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> SetAircraftAsync(Guid contractId, Guid aircraftId,
        CancellationToken ct = default);

    /// <summary>Cancels one occurrence of a contract.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> CancelOccurrenceAsync(Guid occurrenceId, CancellationToken ct = default);

    /// <summary>Ends one of the operator's own contracts early.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> EndAsync(Guid contractId, CancellationToken ct = default);
}
