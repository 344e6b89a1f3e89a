/*
 * Handles a rival operator's ask: countering it once, or closing it once it has run out.
 * CounterAsync runs inside the scope from _game.EnterAsync, checks the deal, scores odds and saves
 * the counter with an answer deadline. AnswerCounterAsync ends an expired, still-offered deal as
 * lost, first handing an estate to EstateUnsoldAsync on the same context, then calling EndAsync.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    public async Task<AcquisitionResult> CounterAsync(Guid dealId, decimal price, CancellationToken ct)
    {
        // The price passes through Dollars before any check, so the stored counter is the value
        // that was checked.
        price = Dollars(price);
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId && d.CompanyId == company.Id, ct);
        var now = Now;

        if (deal is null)
            return new(false, "There is no such deal.");

        // An ask that expires exactly now already counts as expired, the same boundary
        // AnswerCounterAsync uses to close it.
        if (deal.Status != OperatorDealStatus.Asked || deal.AskUsd is null || deal.AskExpiresUtc <= now)
            return new(false, "There is no ask to counter.");

        if (deal.Kind == OperatorDealKind.Estate)
            return new(false, "An estate sells at its prices: buy it or let it go.");

        if (deal.CounterUsd is not null)
            return new(false, "You have countered once already: one counter a deal.");

        // This applies only when CounterAnswerHours has exactly two items; the second is a number
        // of hours, and a counter is refused if that many hours from now falls after the ask's
        // end.
        if (_options.CounterAnswerHours is [_, var must] && now.AddHours(must) > deal.AskExpiresUtc)
            return new(false, "Too near the ask's end to counter: accept it or let it go.");

        if (Acquisitions.CounterProblem(price, deal.AskUsd.Value, Parts(deal), _options, Ties) is { } problem)
            return new(false, problem);

        var subject = await db.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);

        if (subject is null)
            return new(false, "That operator has gone.");

                var odds = Acquisitions.CounterOdds(price, deal.AskUsd.Value, Parts(deal), subject.Health, _options, Ties);

        deal.Status = OperatorDealStatus.Countered;
        deal.CounterUsd = price;
        deal.CounterOddsPercent = odds;
        // The roll from _rolls.Percent() is divided by 100, and that fraction goes to Within with
        // the answer-hours setting.
        deal.CounterDueUtc = Acquisitions.Within(now, _options.CounterAnswerHours, _rolls.Percent() / 100.0);
        await db.SaveChangesAsync(ct);

        return new(true, $"You countered at {Usd(price)}. {subject.Name} answers by {Day(deal.CounterDueUtc.Value)}. Odds: {Acquisitions.Band(odds, _options)}.");
    }

    public async Task<int> AnswerCounterAsync(Guid dealId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId, ct);

        // Returns 0 when there is nothing to close, including countered deals, which are not
        // Asked.
        if (deal is null || deal.Status != OperatorDealStatus.Asked || deal.AskExpiresUtc > now)
            return 0;

        var company = await db.Companies.SingleAsync(ct);

        await EstateUnsoldAsync(db, deal, now, ct);

        return await EndAsync(db, company, deal, OperatorDealStatus.Lapsed,
            deal.Kind == OperatorDealKind.Estate
                ? $"{deal.OperatorName}'s estate went unsold to you: its aircraft go on sale one by one."
                : $"{deal.OperatorName}'s ask lapsed: you didn't take it in time.",
            now, ct, "answer");
    }
}
