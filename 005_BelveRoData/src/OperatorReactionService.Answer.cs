/*
 * Resolves a player's answer to one rival-operator offer. It loads the offer for the single
 * company and refuses it if the offer is missing, closed, expired or from a folded operator.
 * Otherwise it applies the answer by offer kind: partnerships go through the partnership service,
 * while pilot-stay answers raise pay, debit a stay bonus or set a leaving date. All changes are
 * staged on one context and saved once, after any other open offers for the same pilot are
 * superseded. The whole run sits inside the scope taken from _game.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using static BelveRo.Data.LedgerQueries;

namespace BelveRo.Data;

public sealed partial class OperatorReactionService : IOperatorReactionService
{
    /// <inheritdoc />
    public async Task<(bool Success, string Message)> AnswerAsync(Guid reactionId, string answer, CancellationToken ct = default)
    {
        // Disposed only when the method returns, so every read and write below happens inside this
        // scope.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        // Matching on company as well as id means an id from another company reads as not found.
        var r = await db.OperatorReactions.FirstOrDefaultAsync(x => x.Id == reactionId && x.CompanyId == company.Id, ct);
        if (r is null) return (false, "That offer isn't yours.");
        // An offer expiring exactly at now already counts as closed.
        if (r.Status is not OperatorReactionStatus.Offered || r.ExpiresUtc <= now)
            return (false, "That offer is closed.");
        // The offer is marked Superseded and saved, even though the call reports failure.
        var held = await db.Operators.AnyAsync(o => o.Id == r.OperatorId && o.FoldedUtc != null, ct);
        if (held)
        {
            // The operator has folded: its ask closes quietly.
            r.Status = OperatorReactionStatus.Ended;
            await db.SaveChangesAsync(ct);
            return (false, $"{r.OperatorName} no longer trades: its offer has ended.");
        }

        // A null answer becomes empty, matches no case and falls to the default rejection.
        var a = (answer ?? "").Trim().ToLowerInvariant();
        string line;
        switch (r.Kind)
        {
            case OperatorReactionKind.Partnership when a is "accept":
                // The pattern also rejects a null partnership service, not only a disabled one.
                if (_partnerships is not { Options.Enabled: true })
                    return (false, "Partnerships need the operators' standing on.");
                await _partnerships.PartnerAsync(
                    db, company.Id, r.OperatorId, now.AddDays(_options.Partnership.Days), now, ct);
                r.Status = OperatorReactionStatus.Accepted;
                // Now is fixed above, so this equals the end date passed to PartnerAsync.
                r.UntilUtc = now.AddDays(_options.Partnership.Days);
                line = $"{r.OperatorName} is your partner until {r.UntilUtc!.Value.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)}. Its overflow comes to you first.";
                break;
            case OperatorReactionKind.Partnership when a is "decline":
                r.Status = OperatorReactionStatus.Declined;
                line = $"You declined {r.OperatorName}'s partnership.";
                break;
            case OperatorReactionKind.Poach when a is "match" or "bonus" or "letgo":
            {
                // The pilot may be gone already (poached to somewhere else, or furloughed): the ask then
                // tidies itself away rather than letting the player resolve a pilot not there to move.
                var pilot = r.CrewMemberId is { } id
                    ? await db.Crew.FirstOrDefaultAsync(
                        x => x.Id == id && x.CompanyId == company.Id, ct)
                    : null;
                // Covers a missing crew id, a pilot not found for this company, and a pilot in any
                // non-Active status.
                if (pilot is not { Status: CrewStatus.Hired })
                {
                    r.Status = OperatorReactionStatus.Ended;
                    await db.SaveChangesAsync(ct);
                    return (false, "That pilot isn't with the company any more.");
                }
                if (a == "match")
                {
                    var old = pilot.MonthlySalary;
                    pilot.MonthlySalary = OperatorReactionRules.Matched(old, r.Percent);
                    r.Status = OperatorReactionStatus.Matched;
                    // Amount stores the rise, not the new pay: if Matched turns 5000 into 5500,
                    // Amount is 500.
                    r.Amount = pilot.MonthlySalary - old;
                    line = $"{pilot.Name} stays: their pay rises to {Usd.Text(pilot.MonthlySalary)} a month.";
                }
                else if (a == "bonus")
                {
                    var bonus = OperatorReactionRules.StayBonus(pilot.MonthlySalary, _options.Poach);
                    var cash = await LedgerQueries.CashAsync(db, ct);
                    // A bonus equal to cash is allowed. On rejection nothing is saved and the
                    // offer stays open.
                    if (bonus > cash)
                        return (false, $"A stay bonus for {pilot.Name} is {Usd.Text(bonus)}; you hold {Usd.Text(cash)}.");
                    // The debit is written as a negative amount, which is how it lowers the cash
                    // CashAsync reads.
                    db.LedgerEntries.Add(new LedgerEntry
                    {
                        CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.CrewPay,
                        Amount = -bonus, Description = $"Stay bonus: {pilot.Name}",
                    });
                    r.Status = OperatorReactionStatus.Bonus;
                    r.Amount = bonus;
                    line = $"{pilot.Name} stays for a bonus of {Usd.Text(bonus)}.";
                }
                else
                {
                    // An existing leaving date is kept rather than pushed later.
                    pilot.LeavesUtc ??= now.AddDays(_options.Poach.NoticeDays);
                    r.Status = OperatorReactionStatus.LetGo;
                    line = $"{pilot.Name} leaves for {r.OperatorName} on {pilot.LeavesUtc:MMM d}.";
                }
                break;
            }
            default:
                // Any answer that doesn't fit the offer's kind lands here with nothing saved.
                return (false, "That answer doesn't fit this offer.");
        }
        // Reached only by the successful branches, so rejected answers never stamp an answer time.
        r.AnsweredUtc = now;

        // You sorted this pilot: any other open ask for the same pilot closes with it.
        if (r.Kind == OperatorReactionKind.Poach && r.CrewMemberId is { } sortedPilot)
        {
            // Runs for match, bonus and letgo alike, so no second offer for this pilot can be
            // answered afterwards.
            var rest = await db.OperatorReactions.Where(x => x.Id != r.Id && x.CompanyId == company.Id
                && x.CrewMemberId == sortedPilot && x.Status == OperatorReactionStatus.Offered).ToListAsync(ct);
            foreach (var other in rest) { other.Status = OperatorReactionStatus.Ended; other.AnsweredUtc = now; }
        }
        // One save commits the answer, pilot changes, ledger entry and superseded offers together.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("{Company} answered {Operator}'s {Kind}: {Answer}",
            company.Name, r.OperatorName, r.Kind, a);
        return (true, line);
    }
}
