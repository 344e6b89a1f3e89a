using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;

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
    Task<(EmptyLegOffer? Offer, IReadOnlyList<string> Lines)> OfferAsync(
        string toIcao, DateTime departsUtc, decimal discountPercent, CancellationToken ct = default);

    /// <summary>
    /// Where the active aircraft is now (null without one), and the company's home base.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<(string? Now, string? Base)> WhereAsync(CancellationToken ct = default);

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

/// <summary>
/// What an empty-leg offer would be: the route and its distance and block hours, the full
/// charter price and the discounted one, the chance a buyer takes it, and what stops it (empty
/// when nothing does).
/// </summary>
public sealed record EmptyLegQuote(string FromIcao, string ToIcao, double DistanceNm, double BlockHours,
    decimal FullPrice, decimal Price, double SellChance, IReadOnlyList<string> Blockers);
