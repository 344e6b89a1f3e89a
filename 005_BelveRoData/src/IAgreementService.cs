/*
 * Declares the operator's agreement actions: listing agreements, accepting one with a picked
 * aircraft, releasing an offer, bidding or withdrawing a bid, setting the flying aircraft and
 * ending an agreement early.
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Accepting, setting an aircraft and ending each return a nullable string, while bidding returns a
/// list of strings.
/// </summary>
public interface IAgreementService
{
    /// <summary>
    /// Every agreement comes back in one read-only AgreementsView.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<AgreementsView> ListAgreementsAsync(CancellationToken ct = default);

    /// <summary>Accepts an agreement with the picked aircraft.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> AcceptAgreementAsync(Guid agreementId, Guid aircraftId, CancellationToken ct = default);

    /// <summary>Releases a standing agreement offer without accepting anything.</summary>
    [Online(OnlineRun.Server, null)]
    Task ReleaseAgreementOfferAsync(Guid agreementId, CancellationToken ct = default);
    /// <summary>
    /// An agreement bid is a double percent, whereas a contract bid is a decimal price per flight.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> BidAgreementAsync(Guid agreementId, Guid aircraftId, double percent,
        CancellationToken ct = default);

    /// <summary>Withdraws the player's own bid while the agreement still stands for bids.</summary>
    [Online(OnlineRun.Server, null)]
    Task WithdrawAgreementBidAsync(Guid agreementId, CancellationToken ct = default);

    /// <summary>Sets which aircraft flies a signed agreement.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> SetAgreementAircraftAsync(Guid agreementId, Guid aircraftId, CancellationToken ct = default);

    /// <summary>Ends one of the operator's own agreements early.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> EndAgreementAsync(Guid agreementId, CancellationToken ct = default);
}
