/*
 * Declares read-only server queries over the player's ledger: the balance as one decimal, the
 * itemised lines, raw entries since a time, posted trip results, and trip totals since an on-time
 * cutoff. Every member is marked ReadOnly, so none of them changes anything.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;
using BelveRo.Core.Sharing;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// The player's financial ledger. <see cref="BalanceAsync"/> is the running balance and
/// <see cref="LinesAsync"/> is the itemisation the Accounting screen renders.
/// </summary>
public interface ILedgerService
{
    /// <summary>
    /// Returns one decimal figure and takes no date range, unlike EntriesSinceAsync.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<decimal> BalanceAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes no time range, unlike EntriesSinceAsync and TripTotalsAsync.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<LedgerLine>> LinesAsync(CancellationToken ct = default);

    /// <summary>
    /// Every <see cref="LedgerEntry"/> since <paramref name="fromUtc"/>.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<LedgerEntry>> EntriesSinceAsync(DateTime fromUtc, CancellationToken ct = default);

    /// <summary>
    /// The results of the posted trips.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<TripResult>> TripResultsAsync(CancellationToken ct = default);

    /// <summary>
    /// The trip report's totals since <paramref name="onTimeSinceUtc"/>.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<TripTotals> TripTotalsAsync(DateTime onTimeSinceUtc, CancellationToken ct = default);
}
