/*
 * Sends a closing deal's payment reminder at most once: the amount due is compared with ledger
 * cash, a message is recorded, and the deal is stamped so later calls return 0.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
	/// <summary>
	/// The reminder, once: what is due, what is held, and what a shortfall means.
	/// </summary>
	public async Task<int> DueSoonAsync(Guid dealId, DateTime now, CancellationToken ct)
	{
		await using var db = await _saves.CreateDbContextAsync(ct);
		var p = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId, ct);
		// Missing deals, deals not in Closing, and deals already reminded all return 0 without a
		// message.
		if (p is not { Status: OperatorDealStatus.UnderOffer } || p.RemindedUtc is not null)
			return 0;

		var co = await db.Companies.SingleAsync(ct);
		var info = Info(p, null);
		// A missing figure counts as 0m.
		var due = (p.Financed ? info.CashDueFinanced : info.CashDue) ?? 0m;
		var cash = await LedgerQueries.CashAsync(db, ct);
		// The stamp and the message are committed together by the single save below.
		p.RemindedUtc = now;
		await Tell(db, co, "due", p, $"{p.OperatorName} closes on {Day(p.ClosesUtc ?? now)}: {Usd(due)} "
			+ $"is due and you hold {Usd(cash)}."
			+ (cash < due ? " Short of it, the closing fails and the deposit is the seller's." : ""),
			cash < due ? "Warn" : "Info");
		await SaveAndToastAsync(db, ct);
		return 1;
	}
}
