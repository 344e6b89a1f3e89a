/*
 * Declares an operator's acquisition deals: reading an operator's sheet, listing deals in motion,
 * then approaching, countering, accepting or withdrawing. Approaches are keyed by operator id and
 * later steps by deal id, and every write returns an AcquisitionResult.
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The sheet is nullable, so a caller must handle an operator that has no sheet.
/// </summary>
public interface IAcquisitionService
{
    /// <summary>The acquisition sheet of an operator.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<AcquisitionSheet?> SheetAsync(Guid operatorId, CancellationToken ct = default);

    /// <summary>Deals in motion, for Home's count.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<AcquisitionDealInfo>> DealsAsync(CancellationToken ct = default);

    /// <summary>Files an approach to this operator.</summary>
    [Online(OnlineRun.Server, null)]
    Task<AcquisitionResult> ApproachAsync(Guid operatorId, CancellationToken ct = default);

    /// <summary>
    /// Counters a deal with a decimal price.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<AcquisitionResult> CounterAsync(Guid dealId, decimal price, CancellationToken ct = default);

    /// <summary>Accepts a deal, financed or cash.</summary>
    [Online(OnlineRun.Server, null)]
    Task<AcquisitionResult> AcceptAsync(Guid dealId, bool financed, CancellationToken ct = default);

    /// <summary>Withdraws from a deal.</summary>
    [Online(OnlineRun.Server, null)]
    Task<AcquisitionResult> WithdrawAsync(Guid dealId, CancellationToken ct = default);
}
