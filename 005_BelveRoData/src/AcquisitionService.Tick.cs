/*
 * Loads up to 200 due deals from all companies, oldest approach first, then settles each one
 * inside its own company scope and a _game entry, picking the handler by status. A failed deal is
 * logged and skipped, cancellation stops the run, and the handlers' results are summed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
	public async Task<int> TickAsync(DateTime now, CancellationToken ct)
	{
		// Reminders cover accepted deals closing within 24 hours, so at 09:00 a deal closing 08:00
		// tomorrow qualifies.
		var remindFrom = now.AddHours(24);

		List<OperatorDeal> due;
		// The context closes before settling; handlers receive only the Id.
		await using (var db = await _saves.CreateDbContextAsync(ct))
			due = await db.OperatorDeals.IgnoreQueryFilters(["Company"])
			    .AsNoTracking()
			    .Where(d => (d.Status == OperatorDealStatus.Approached
			                && d.AnswerDueUtc <= now)
			           || (d.Status == OperatorDealStatus.Countered
			               && d.CounterDueUtc <= now)
			           || (d.Status == OperatorDealStatus.Asked
			               && d.AskExpiresUtc <= now)
			           || (d.Status == OperatorDealStatus.UnderOffer
			               && (d.ClosesUtc <= now
			                   || (d.RemindedUtc == null
			                       && d.ClosesUtc <= remindFrom))))
			    .OrderBy(d => d.ApproachedUtc)
			    .Take(200)
			    .ToListAsync(ct);

		var settled = 0;

		foreach (var deal in due)
		{
			// One deal, one company's settlement.
			using var tenant = CompanyScope.For(deal.CompanyId);
			using var _ = await _game.EnterAsync(ct);
			// Each deal starts with no toasts.
			_toasts.Clear();

			try
			{
				// Accepted deals not yet closed fall to the default branch, the reminder case.
				settled += deal.Status switch
				{
					OperatorDealStatus.Approached => await AnswerAsync(deal.Id, now, ct),
					OperatorDealStatus.Countered => await SellCounterAcceptAsync(deal.Id, now, ct),
					OperatorDealStatus.Asked => await AnswerCounterAsync(deal.Id, now, ct),
					OperatorDealStatus.UnderOffer when deal.ClosesUtc <= now =>
						await AskAsync(deal.Id, now, ct),
					_ => await DueSoonAsync(deal.Id, now, ct)
				};
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogError(ex, "Settling the deal {Deal} for {Operator} failed",
				              deal.Id, deal.OperatorName);
			}
		}

		return settled;
	}
}
