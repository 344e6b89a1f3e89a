/*
 * Recalls a flight the player handed to an operator before it sets off. The trip and sub-charter
 * are loaded, checked and released as Recalled, then the refund goes to the ledger, books, mail
 * and standing, with one save at the end.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class SubcharterService : ISubcharterService
{
    /// <summary>
    /// Back out of a flight handed to an operator before it sets off: it's the player's
    /// booking again, and the operator keeps a fee set by the hours left to departure.
    /// </summary>
    public async Task<SubcharterResult> RecallAsync(Guid tripId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var trip = await db.Trips.SingleOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip and a trip with no SubcharterId both fail here, with the same message as
        // a missing sub-charter row.
        if (trip?.SubcharterId is not { } id)
            return new SubcharterResult(false, "No operator is flying that trip.");
        var sub = await db.Subcharters.SingleOrDefaultAsync(s => s.Id == id, ct);
        if (sub is null)
            return new SubcharterResult(false, "No operator is flying that trip.");
        // Only a Confirmed sub-charter can be recalled, and only strictly before SetsOffUtc.
        if (sub.Status != SubcharterStatus.Confirmed || now >= sub.SetsOffUtc)
            return new SubcharterResult(false, SetOffWords(sub.OperatorName));

        // Floored at zero: departure in 90 minutes gives 1.5, a past departure gives 0.
        var hours = Math.Max(0.0, (TripRules.DepartsUtc(trip) - now).TotalHours);
        var fee = Subcharters.RecallFee(sub.Quote, hours, _economy.Penalties);
        Release(db, trip, sub, SubcharterStatus.Recalled, now);
        // The operator keeps the fee, and the rest of the quote goes back to the player.
        sub.Refunded = sub.Quote - fee;

        Ledger(db, sub, sub.Refunded, $"Sub-charter called off: {sub.OperatorName}, "
            + $"{Itinerary.Route(trip, "→")}{(fee > 0m ? $" ({Usd.Text(fee)} kept)" : "")}", now);
        // Booked as the negative of the refund written to the ledger above.
        await BookAsync(db, _operators, sub, -(sub.Quote - fee), now, unflown: true, ct: ct);
        await TellAsync(db, sub.CompanyId, "subcharter.recalled", sub,
            $"You called off {sub.OperatorName}'s flight of {Itinerary.Route(trip, "→")}: it's "
            + $"your booking again{(fee > 0m ? $"; they keep {Usd.Text(fee)}." : ".")}", ct);
        await StandingAsync(db, sub, "subcharter.recalled", Itinerary.Route(trip, "→"), now, ct);
        await db.SaveChangesAsync(ct);
        return new SubcharterResult(true, $"It's your booking again"
            + (fee > 0m ? $"; {sub.OperatorName} keeps {Usd.Text(fee)}" : "") + ".");
    }
}
