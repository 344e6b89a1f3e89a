/*
 * Hires an outside operator's aircraft for one of the company's own trips. Each check returns a
 * failure result with a message for the player, and only when all checks pass are the chosen offer
 * and aircraft handed to HireCoreAsync. Everything runs inside the _game scope on one database
 * context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class SubcharterService : ISubcharterService
{
    public async Task<SubcharterResult> HireAsync(Guid tripId, Guid operatorAircraftId,
        decimal? quoted = null, CancellationToken ct = default)
    {
        // The scope is held until the method returns, so the checks and the hire run within it
        // together.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var co = await db.Companies.SingleAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs)
            .SingleOrDefaultAsync(t => t.Id == tripId && t.CompanyId == co.Id, ct);
        if (trip is null) return new(false, "That trip isn't yours.");
        // Offers are worked out afresh here, so an aircraft that is no longer among them is
        // reported as taken.
        var (terms, offers) = await FeelOutAsync(db, trip, now, false, ct);
        if (terms.Blocker is { } why) return new(false, why);
        var pick = offers.FirstOrDefault(f => f.Idle.Aircraft.Id == operatorAircraftId);
        if (pick is not { Offer: { } offer, Idle: { } idle })
            return new(false, "That aircraft can't fly it any more: another booking took it. Pick another.");
        // Only a rise blocks the hire. With quoted 5,000, a current quote of 5,200 is rejected,
        // while 4,800 goes ahead at 4,800; a null quoted skips this check.
        if (quoted is { } q && offer.Quote > q)
            return new(false, $"{offer.OperatorName}'s price moved to {Usd.Text(offer.Quote)} (it was {Usd.Text(q)}): look again before you hire.");
        var cash = await LedgerQueries.CashAsync(db, ct);
        // Cash must cover the current quote, not the quoted figure.
        if (cash < offer.Quote)
            return new(false, $"{offer.OperatorName} wants {Usd.Text(offer.Quote)} now; you have {Usd.Text(await LedgerQueries.CashAsync(db, ct))}.");
        // The same context, trip and time are passed on, so the hire uses the state just checked.
        return await HireCoreAsync(db, co, trip, offer, idle, now, null, ct);
    }
}
