/*
 * Handles a broker's one second offer on a hesitating charter booking. Under the game lock it
 * loads the company, the play, the trip with its client and the chosen aircraft, and checks them
 * against the offer rules in order. The first failing check returns a refusal message and nothing
 * is saved. On success the play becomes a pending round-two offer with fresh odds and a new
 * decision time.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A charter broker's undercut: cut the price, or sweeten the offer with
/// a better aircraft, while the client hesitates.
/// </summary>
public sealed partial class UndercutService : IUndercutService
{
    /// <summary>
    /// Sweetens the offer while the client is hesitating: a lower price
    /// than the first offer, or a bigger aircraft, never under the market
    /// floor and never over the operator's price.
    ///
    /// Each round is one transaction, and read-then-save: the game lock
    /// is held for the read-decide-write as a whole. A second sweeten
    /// from the same page reads what the first left and refuses.
    /// </summary>
    public async Task<UndercutResult> OfferAgainAsync(
        Guid playId, Guid aircraftId, decimal price, CancellationToken ct = default)
    {
        // The price is passed through Dollars first, so every bound below checks the same value
        // that gets stored.
        price = Dollars(price);

        using (await _game.EnterAsync(ct))
        await using (SaveDbContext db = await _saves.CreateDbContextAsync(ct))
        {
            Company me = await db.Companies.SingleAsync(ct);
            DateTime now = Now;

            UndercutPlay? play = await db.UndercutPlays
                .FirstOrDefaultAsync(p => p.Id == playId && p.CompanyId == me.Id, ct);
            // The play is refused if it is not hesitating, has no sweeten deadline, or its
            // deadline has passed; a deadline equal to now counts as passed.
            if (play is not { Status: UndercutStatus.Matched, SweetenUntilUtc: { } until } || until <= now)
                return new UndercutResult(false, "There is nothing to sweeten any more.");

            Trip? trip = await db.Trips.Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == play.TripId, ct);
            if (trip is not { Status: TripStatus.Taken, Client: { } client })
                return new UndercutResult(false, "That booking has gone.");
            Aircraft? heli = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(
                a => a.Id == aircraftId && a.DeletedUtc == null, ct);
            if (heli?.Type is null)
                return new UndercutResult(false, "That aircraft isn't in the fleet.");
            if (price < Undercut.Floor(play.MarketPrice, _options))
                return new UndercutResult(false,
                    $"Not under {Usd(Undercut.Floor(play.MarketPrice, _options))}, {_options.MinPricePercentOfMarket:0}% of the market.");
            // The ceiling is the lower of the operator price recorded on the play and the trip's
            // own price.
            if (price > Math.Min(play.OperatorPrice, trip.Price))
                return new UndercutResult(false, "An offer can't be over the operator's price.");
            // For example, with a first offer of 10,000 and an operator price of 12,000, an offer
            // of 10,500 fails here.
            if (price > play.OfferedPrice)
                return new UndercutResult(false, $"A second offer can't be dearer than the first offer, {Usd(play.OfferedPrice)}.");
            AircraftClass need = await OperatorClassAsync(db, trip, ct);

            // The aircraft that was on offer first, if any; without one,
            // the operator's class is the bar.
            AircraftType? first = play.AircraftId is { } id
                ? (await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct))?.Type
                : null;
            // Any price reaching this point is at most the first offer, so this catches only an
            // equal price. An equal price needs a strictly higher class than the first aircraft,
            // or than the operator's class if none was offered. A lower price passes with any
            // class.
            if (price >= play.OfferedPrice && heli.Type.Class <= (first?.Class ?? need))
                return new UndercutResult(false, "Sweeten it: a lower price, or a bigger aircraft.");

            // Only the first supply blocker is shown to the player.
            List<string> blockers = await _trips.UndercutBlockersAsync(db, trip, heli, me, ct);
            if (blockers.Count > 0)
                return new UndercutResult(false, blockers[0]);

            play.OfferedPrice = price;
            play.AircraftId = heli.Id;
            play.OddsPercent = await OddsAsync(db, trip, client, me, heli.Type,
                need, price, now, reconsidering: true, ct);

            // Setting round 2 and clearing the deadline means any later call fails the check
            // above, so only one second offer is possible.
            play.Round = 2;
            play.Status = UndercutStatus.Open;
            play.DecidesUtc = now.AddHours(Undercut.DecideAfterHours(play.Id, _options));
            play.SweetenUntilUtc = null;
            await db.SaveChangesAsync(ct);

            return new UndercutResult(true,
                $"Offered again: the client decides within a few hours. Odds: {Undercut.Band(play.OddsPercent, _options)}.");
        }
    }
}
