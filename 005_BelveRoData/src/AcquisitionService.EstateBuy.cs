/*
 * Buys an operator's estate on a pending ask. It rejects a stale or expired ask, re-reads the
 * operator to catch a rival's purchase, and checks ledger cash against the amount due. It then
 * marks the deal Closing and saves before calling CloseAsync. The outcome is read back through a
 * fresh context. A Closed deal lapses the operator's other pending asks, while any other status or
 * a thrown exception goes to BackToAskAsync.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Selling a dealer a company's estate (NC.3): proposing a sale, accepting an ask, and the
/// two closings — a takeover of a hundred-percent-owned company, a buyout of the rest.
/// </summary>
public sealed partial class AcquisitionService : IAcquisitionService
{
    private async Task<AcquisitionResult> BuyAsync(SaveDbContext db, OperatorDeal deal, bool financed, DateTime now,
        CancellationToken ct = default)
    {
        // An ask expiring exactly at now already counts as lapsed, because the check is <=.
        if (deal.Status != OperatorDealStatus.Asked || deal.AskUsd is not { } usd || deal.AskExpiresUtc <= now)
            return new AcquisitionResult(false, "The estate is no longer for sale.");

        // Re-read under the write lock — a cached ask can lapse or be taken.
        var stored = await db.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
        if (stored is null || stored.AcquiredByCompanyId is not null)
            return new AcquisitionResult(false, "Another company bought it first.");

        var info = Info(deal, null);
        // Cost falls back to the ask when Info gives no cash-due figure; an ask of 500,000 then
        // needs 500,000 in cash.
        decimal cost = (financed ? info.CashDueFinanced : info.CashDue) ?? usd;
        var cash = await LedgerQueries.CashAsync(db, ct);
        if (cash < cost)
            return new AcquisitionResult(false, $"Buying it takes {Usd(cost)} now; you hold {Usd(cash)}.");

        // Close the deal first, hold a dealer's seat second — the closing is the commitment.
        deal.Status = OperatorDealStatus.UnderOffer;
        deal.PriceUsd = usd;
        deal.DepositUsd = 0;
        deal.Financed = financed;
        deal.ClosesUtc = now;
        await db.SaveChangesAsync(ct);
        // The exception is rethrown after BackToAskAsync, so callers still see the failure.
        try { await AskAsync(deal.Id, now, ct); }
        catch (Exception) { await BackToAskAsync(deal.Id, ct); throw; }

        // A new context reads the deal as AskAsync left it, not the copy tracked by db.
        await using var db2 = await _saves.CreateDbContextAsync(ct);
        var won = await db2.OperatorDeals.AsNoTracking().FirstAsync(d => d.Id == deal.Id, ct);
        // A losing rival gets nothing — and a live ask is no longer for sale.
        if (won.Status == OperatorDealStatus.Closed)
        {
            var op = stored;
            // Ignoring the "Company" filter reaches rival companies' asks too.
            foreach (var ask in await db2.OperatorDeals.IgnoreQueryFilters(["Company"])
                .Where(d => d.OperatorId == deal.OperatorId && d.Id != deal.Id && d.Status == OperatorDealStatus.Asked)
                .ToListAsync(ct))
            {
                ask.Status = OperatorDealStatus.Lapsed;
                ask.EndedUtc = now;
                ask.Note = $"Another company bought {op.Name}'s estate first.";
            }
            await db2.SaveChangesAsync(ct);
            return new AcquisitionResult(true, $"You bought {stored.Name}'s estate for {Usd(usd)}.");
        }
        await BackToAskAsync(deal.Id, ct);
        return new AcquisitionResult(false, won.Note ?? "The estate couldn't be bought.");
    }
}
