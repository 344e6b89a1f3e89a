/*
 * Settles a countered operator deal in its own database context: only a deal still in Countered
 * with a counter price goes on. An operator that is missing or no longer trading ends the deal
 * through EndAsync, whose result is returned as is. Otherwise a roll against the deal's odds
 * reopens the ask at the counter price or at the old ask. Changes are saved once, and 1 is
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    public async Task<int> SellCounterAcceptAsync(Guid dealId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);

        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId, ct);
        // A missing deal or one in any other state returns 0 untouched, so repeating the call does
        // nothing.
        if (deal is not { Status: OperatorDealStatus.Countered, CounterUsd: { } counter })
        {
            return 0;
        }
        var company = await db.Companies.SingleAsync(ct);
        var op = await db.Operators.Include(o => o.Fleet)
            .FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
        if (op is null || NotTrading(op, now) is not null)
        {
            return await EndAsync(db, company, deal, OperatorDealStatus.Failed,
                $"{deal.OperatorName} is no longer trading: there is nothing to buy.",
                now, ct, "answer");
        }

        // A null odds value counts as zero. With odds of 40, a roll of 25 accepts and a roll of 60
        // declines.
        if (_rolls.Percent() < (deal.CounterOddsPercent ?? 0))
        {
            deal.Status = OperatorDealStatus.Asked;
            deal.AskUsd = counter;
            // The counter gets a fresh hold window from now, which replaces the old expiry.
            deal.AskExpiresUtc = now.AddHours(_options.CounterAcceptHours);
            await Tell(
                db,
                company,
                "counter",
                deal,
                $"{op.Name} takes your counter: {Usd(counter)}, held until {Day(deal.AskExpiresUtc.Value)}.",
                "Good");
        }
        else if (deal.AskExpiresUtc <= now)
        {
            // The counter was turned down and its ask has ended;
            // this buyer will not come up off an ended price.
            return await EndAsync(db, company, deal, OperatorDealStatus.Failed,
                $"{op.Name} turned down your counter, and its ask has ended.", now, ct, "answer");
        }
        else
        {
            // Declining keeps the old ask price and expiry; only the status moves back to
            // awaiting.
            deal.Status = OperatorDealStatus.Asked;
            await Tell(
                db,
                company,
                "counter",
                deal,
                $"{op.Name} turned down your counter: its ask of {Usd(deal.AskUsd.GetValueOrDefault())} stands until {Day(deal.AskExpiresUtc!.Value)}.",
                "Info");
        }

        // This one save covers either branch.
        await SaveAndToastAsync(db, ct);
        return 1;
    }
}
