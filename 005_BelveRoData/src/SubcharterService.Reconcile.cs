/*
 * Reconciles a company's open subcharters against the current simulated time and the state of
 * their trips. Subcharters whose trip is no longer subchartered are released first and dropped
 * from the time-due set. The remaining due ones are then refunded on a failure notice, settled
 * once their last leg has landed, or moved to Positioning or Flying. All tracked changes are saved
 * together at the end.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class SubcharterService : ISubcharterService
{
    /// <summary>
    /// Works through the subcharters that are still open. Those whose trip is no longer
    /// subchartered are called off. Those the operator was told it can't fly are refunded,
    /// and their trip goes back to the bookings. Those whose last leg has landed are settled.
    /// The rest are marked as under way. Returns the messages for the settled and failed ones.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReconcileAsync(CancellationToken ct)
    {
        // The handle is held for the whole pass and disposed when the method returns.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // Due means open with a failure notice, departure or last landing at or before now; a null
        // time never matches.
        var sold = await db.Subcharters
            .Where(s => (s.Status == SubcharterStatus.Confirmed
                || s.Status == SubcharterStatus.Positioning
                || s.Status == SubcharterStatus.Flying)
                && (s.FailToldUtc <= now || s.SetsOffUtc <= now || s.LastLandsUtc <= now))
            .ToListAsync(ct);
        var lines = new List<string>();
        // Every open subcharter is checked here, due or not, to find those whose trip has left the
        // Subchartered status.
        var active = await db.Subcharters
            .Where(s => s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Positioning || s.Status == SubcharterStatus.Flying)
            .Select(a => new { a.Id, a.TripId })
            .ToListAsync(ct);
        var activeTrips = active.Select(a => a.TripId).ToList();
        var stillBooked = (await db.Trips
            .Where(t => activeTrips.Contains(t.Id) && t.SubcharterId != null && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted))
            .Select(t => t.Id)
            .ToListAsync(ct)).ToHashSet();
        // A trip that is missing from the database also lands here, since its id can't be in
        // stillBooked.
        foreach (var gone in active.Where(a => !stillBooked.Contains(a.TripId)))
        {
            // The tracked instance from sold is reused, so the removal below finds it and the
            // second loop skips it.
            var sc = sold.FirstOrDefault(s => s.Id == gone.Id) ?? await db.Subcharters.SingleAsync(s => s.Id == gone.Id, ct);
            var t = await db.Trips.SingleOrDefaultAsync(t => t.Id == sc.TripId, ct);
            var was = sc.Refunded;
            await ReleaseForCancelAsync(db, t, sc, now, _economy.Penalties, _operators, false, ct);
            sold.Remove(sc);
            // If release added 600 to Refunded on a 1000 quote, the operator keeps 400; if it
            // added the full 1000, the quote is reported as returned.
            var claimed = sc.Quote - (sc.Refunded - was);
            var route = t is null ? "the trip" : Itinerary.Route(t, "→");
            await TellAsync(db, sc.CompanyId, "subcharter.recalled", sc, $"{sc.OperatorName} won't fly {route}: the booking was called off" + (claimed > 0m ? $"; they keep {Usd.Text(claimed)}." : ", and the quote is back."), ct);
        }

        foreach (var sc in sold)
        {
            // If the trip is missing, the subcharter is left unchanged.
            var t = await db.Trips.Include(t => t.Legs).Include(t => t.Client).SingleOrDefaultAsync(t => t.Id == sc.TripId, ct);
            if (t is null)
                continue;
            var plan = PlanOf(sc);
            // A failure notice wins even when the last leg has already landed.
            if (sc.FailToldUtc is { } denied && denied <= now)
            {
                Release(db, t, sc, SubcharterStatus.Failed, now);
                // The refund replaces any earlier Refunded value rather than adding to it.
                sc.Refunded = Subcharters.FailRefund(sc.Quote, _options);
                sc.GoodwillOwed = Subcharters.FailGoodwill(sc.Quote, _options);
                Ledger(db, sc, sc.Refunded, $"Refund from {sc.OperatorName}: couldn't fly " + Itinerary.Route(t, "→"), now);
                await BookAsync(db, _operators, sc, -sc.Refunded, now, true, ct);
                var failMsg = $"{sc.OperatorName} can't fly {Itinerary.Route(t, "→")} after all: it's back in your bookings, {Usd.Text(sc.Refunded)} refunded. "
                    + (sc.GoodwillOwed > 0m
                        ? $"Fly it yourself or with a crew and they add {Usd.Text(sc.GoodwillOwed)} for the trouble; or find another operator."
                        : "Fly it, give it to a crew or find another operator.");
                await TellAsync(db, sc.CompanyId, "subcharter.failed", sc, failMsg, ct);
                lines.Add(failMsg);
            }
            else if (plan is null)
            {
            }
            else if (sc.LastLandsUtc <= now)
            {
                lines.Add(await SettleAsync(db, t, sc, plan, now, ct));
            }
            else
                sc.Status = plan.Legs.Any(l => now >= l.LeavesUtc) ? SubcharterStatus.Flying
                    : now >= sc.SetsOffUtc ? SubcharterStatus.Positioning : SubcharterStatus.Confirmed;
        }
        // A single save commits both loops' changes.
        await db.SaveChangesAsync(ct);
        return lines;
    }
}
