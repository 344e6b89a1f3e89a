/*
 * Declares the client and firm reads and two client writes. The reads give scored summaries, one
 * client's card, where each customer is, firm summaries and one firm's view. The writes answer a
 * complaint and send a gesture under a key the caller keeps.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// Both writes return something the caller must check: a nullable string from AnswerComplaintAsync
/// and a GestureResult from SendGestureAsync.
/// </summary>
public interface IClientService
{
    /// <summary>Every customer, scored.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<ClientSummary>> KnownAsync(CancellationToken ct = default);
    /// <summary>
    /// The card is nullable, so a caller must handle an id that has no card.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<ClientCard?> CardAsync(Guid clientId, CancellationToken ct = default);

    /// <summary>Where each customer is now.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<ClientWhereabouts>> WhereaboutsAsync(CancellationToken ct = default);

    /// <summary>Writes the airline's answer to a complaint.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> AnswerComplaintAsync(Guid complaintId, ComplaintAnswer answer,
        CancellationToken ct = default);

    /// <summary>Sends a customer a gesture of the given kind. <paramref name="key"/> is a stable key
    /// the caller keeps so a gesture already made is not made twice.</summary>
    [Online(OnlineRun.Server, null)]
    Task<GestureResult> SendGestureAsync(Guid clientId, string key, string kind,
        CancellationToken ct = default);

    /// <summary>Every firm, with what the history says about its work.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<FirmSummary>> FirmsAsync(CancellationToken ct = default);
    /// <summary>
    /// Likewise nullable, for a firm id with no view.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<FirmView?> FirmAsync(Guid firmId, CancellationToken ct = default);
}
