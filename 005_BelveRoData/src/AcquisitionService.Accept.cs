/*
 * Puts a rival operator under offer for the company in one pass. It opens a save context, then
 * checks the deal, the operator, the buyer's gates, offers from other companies and any bank ban
 * in turn, returning the first failure as a message. Estate deals branch to BuyEstateAsync before
 * the ask is checked. The deposit is booked as a negative ledger entry only after every check
 * passes. The deal then records its price, deposit, financing and closing date, and everything is
 * saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>Acquisitions: the intake and the closing.
///
/// Taking one puts the operator under offer and takes a deposit; the rest is due at the
/// closing.</summary>
public sealed partial class AcquisitionService : IAcquisitionService
{
    public async Task<AcquisitionResult> AcceptAsync(
        Guid dealId, bool financed, CancellationToken ct = default)
    {
        using IDisposable _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);

        Company company = await db.Companies.SingleAsync(ct);
        DateTime now = Now;

        // Matching on CompanyId as well means a deal id that belongs to another company reads as
        // "no such deal".
        OperatorDeal deal = await db.OperatorDeals.FirstOrDefaultAsync(
            d => d.Id == dealId && d.CompanyId == company.Id, ct);
        if (deal is null) return new(false, "There is no such deal.");
        if (deal.Status == OperatorDealStatus.UnderOffer)
            return new(false, "It's under offer already: the deposit is paid.");

        // A standing estate that's sold to somebody else is sold to nobody else: there is
        // only one of it to buy.
        if (deal.Kind == OperatorDealKind.Estate)
            return await BuyAsync(db, deal, financed, now, ct);

        // An ask whose expiry is exactly now already counts as expired; the price comes from
        // AskUsd here.
        if (deal.Status != OperatorDealStatus.Asked
            || deal.AskUsd is not { } price || deal.AskExpiresUtc <= now)
            return new(false, "There is no ask to accept.");

        Operator op = await db.Operators.Include(o => o.Fleet)
            .FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
        if (op is null) return new(false, "That operator has gone.");

        string gone = NotTrading(op, now);
        if (gone != null) return new(false, gone);

        BuyerFacts facts = await FactsAsync(db, company, ct);
        string blocked = Acquisitions.GateProblem(facts, Acquisitions.Gates(facts, _options));
        if (blocked != null) return new(false, blocked);

        // Lifting the filter named Company lets this read-only query see other companies' deals on
        // the same operator.
        bool other = await db.OperatorDeals.IgnoreQueryFilters(["Company"]).AsNoTracking().AnyAsync(
            d => d.OperatorId == op.Id && d.CompanyId != company.Id
                 && d.Status == OperatorDealStatus.UnderOffer, ct);
        if (other) return new(false, "It's under offer to another company.");

        // A refusal up front, before any money changes hands. The bank is never asked for a loan
        // it has already declined: the player never sees a mid-transaction dead end.
        if (financed && company.LoanDefaultUtc is { } defaulted
            && defaulted.AddMonths(_finance?.DefaultBanMonths ?? 12) > now)
            return new(false, "After a default the bank won't finance the fleet yet: pay in cash, or wait.");

        decimal deposit = Acquisitions.Deposit(price, _options);

        decimal cash = await LedgerQueries.CashAsync(db, ct);
        // Only the deposit must fit the ledger balance now; the rest is due at the closing.
        if (deposit > cash)
            return new(false, $"The deposit, {Usd(deposit)}, is more than the company holds ({Usd(cash)}).");

        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id, OccurredUtc = now,
            Category = LedgerCategory.Acquisition, Amount = -deposit,
            Description = $"Deposit on {op.Name} ({Usd(price)})"
        });

        // Once the status is Acquiring, a repeat call on this deal is refused, and other companies
        // fail the check above for this operator.
        deal.Status = OperatorDealStatus.UnderOffer;
        deal.PriceUsd = price;
        deal.DepositUsd = deposit;
        deal.Financed = financed;
        // The roll is divided by 100, so a roll of 50 passes 0.5 to the closing-date calculation.
        deal.ClosesUtc = Acquisitions.ClosesUtc(now, _options, _rolls.Percent() / 100d);
        await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "{Company} has {Operator} under offer at {Price}, deposit {Deposit}, closing {Closes:u}",
            company.Name, op.Name, price, deposit, deal.ClosesUtc);

        AcquisitionDealInfo info = Info(deal, op);
        // Info's figure for the chosen way of paying is used when it has one; otherwise the plain
        // remainder applies, e.g. a 1,000,000 price with a 100,000 deposit leaves 900,000.
        decimal due = (financed ? info.CashDueFinanced : info.CashDue) ?? price - deposit;
        return new(true,
            $"{op.Name} is under offer. You paid the {Usd(deposit)} deposit; {Usd(due)} is due at the "
            + $"closing on {Day(deal.ClosesUtc!.Value)}.");
    }
}
