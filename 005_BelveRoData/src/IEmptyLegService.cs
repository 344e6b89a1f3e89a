using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;
using BelveRo.Core.Time;
using BelveRo.Core.World;
using BelveRo.Data.Entities;
using BelveRo.Data.Scenarios;

namespace BelveRo.Data;

/// <summary>
/// Offering seats on the return leg from a split charter.
/// </summary>
public interface IEmptyLegService
{
    /// <summary>
    /// Value an offer before posting it. Read only.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<EmptyLegQuote> QuoteAsync(
        string toIcao, DateTime departsUtc, decimal discountPercent, CancellationToken ct = default);

    /// <summary>
    /// Post an offer. Returns the offer, if one was made, and the messages for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<(EmptyLegOffer? Offer, IReadOnlyList<string> Dropped)> OfferAsync(
        string toIcao, DateTime departsUtc, decimal discountPercent, CancellationToken ct = default);

    /// <summary>
    /// Where the aircraft is before anything is posted, as ICAO and name.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<(string Icao, string Name)> WhereAsync(CancellationToken ct = default);

    /// <summary>
    /// Withdraw an offer.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task WithdrawAsync(Guid offerId, CancellationToken ct = default);

    /// <summary>
    /// The most recent offers.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<EmptyLegOffer>> RecentAsync(int count = 10, CancellationToken ct = default);

    /// <summary>
    /// Move the offers on with the clock. Returns what happened, for the screen to show.
    /// </summary>
    [Online(OnlineRun.Skip)]
    Task<IReadOnlyList<string>> AdvanceAsync(CancellationToken ct = default);
}
