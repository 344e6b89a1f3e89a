/*
 * Checks a player's offer for another operator's booked trip and, if every check passes, stores it
 * as a pending play for the client to decide on later. Each call runs inside the game guard with
 * its own database context, loads the company, trip, client and aircraft, then applies its checks
 * in a fixed order and returns the first refusal as a failed result. Price is judged against the
 * market figure, the settings floor and the operator's price, then rules, caps and cash are
 * checked before the odds are worked out. Only an accepted offer writes anything: one play row,
 * which is also logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    public async Task<UndercutResult> OfferAsync(
        Guid tripId, Guid aircraftId, decimal price, CancellationToken ct = default)
    {
        // The price is passed through Dollars before any comparison, so every check and the stored
        // offer use the same figure.
        price = Dollars(price);

        // The guard is disposed only when the method returns, so every read and the save below
        // happen while it is held.
        using var guard = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        if (!_options.Enabled)
            return new UndercutResult(false, "Undercutting is paused in this world.");

        var trip = await db.Trips
            .Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null)
            return new UndercutResult(false, "That booking has gone.");
        if (Undercut.Blocker(trip, now, _options) is { } blocked)
            return new UndercutResult(false, blocked);

        var client = trip.Client;
        if (client is null)
            return new UndercutResult(false, "That booking has no client.");

        // Once the operator has folded, the booking flies as it is, so the
        // offer is refused outright.
        var folding = await db.Operators
            .AsNoTracking()
            .AnyAsync(o => o.Id == trip.OperatorId && o.FoldedUtc != null, ct);
        if (folding)
            return new UndercutResult(false, "Its operator is no longer trading: the booking flies as it is.");

        var aircraft = await db.Aircraft.Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == aircraftId && a.DeletedUtc == null, ct);
        if (aircraft?.Type is null)
            return new UndercutResult(false, "That aircraft isn't in the fleet.");

        if (await CanPlayAsync(company.Id, client.Id, now, db, ct) is { } cap)
            return new UndercutResult(false, cap);

        // A market price of zero or less falls back to the operator's price: with MarketPrice 0
        // and Price 1200, the floor is worked from 1200.
        var market = trip.MarketPrice > 0m ? trip.MarketPrice : trip.Price;
        var floor = Undercut.Floor(market, _options);
        if (price < floor)
            return new UndercutResult(false, $"Not under {Usd(floor)}, {_options.MinPricePercentOfMarket:0}% of the market.");
        if (price > trip.Price)
            return new UndercutResult(false, "An offer can't be over the operator's price.");

        var theirClass = await OperatorClassAsync(db, trip, ct);
        // The check above has already refused prices over the operator's price, so this refuses
        // only an equal price with an aircraft class no bigger than theirs: at 1000 against 1000,
        // only a bigger class gets through.
        if (price >= trip.Price && aircraft.Type.Class <= theirClass)
            return new UndercutResult(false, "Offer less than the operator asks, or a bigger aircraft.");

        // Only the first blocker is shown to the player.
        var blockers = await _trips.UndercutBlockersAsync(db, trip, aircraft, company, ct);
        if (blockers.Count > 0)
            return new UndercutResult(false, blockers[0]);

        var hours = Undercut.HoursOut(trip, now);
        var fee = Undercut.Fee(trip.Price, hours, _options);
        // The fee depends on how many hours remain before the trip, so the same offer made nearer
        // departure can be refused here.
        if (fee > await LedgerQueries.CashAsync(db, ct))
            return new UndercutResult(false, $"The cancellation fee, {Usd(fee)}, is more than the company holds.");

        var odds = await OddsAsync(db, trip, client, company, aircraft.Type,
            theirClass, price, now, false, ct);

        var play = new UndercutPlay
        {
            CompanyId = company.Id,
            Kind = UndercutKind.Booking,
            ClientId = client.Id,
            OperatorId = trip.OperatorId!.Value,
            OperatorName = trip.TakenByOperatorName ?? "An operator",
            TripId = trip.Id,
            Summary = Cut(Summary(trip, client.ArchetypeId), 200),
            AircraftId = aircraft.Id,
            MarketPrice = market,
            OperatorPrice = trip.Price,
            OfferedPrice = price,
            Fee = fee,
            OddsPercent = odds,
            Status = UndercutStatus.Open,
            DecidesUtc = now.AddHours(Undercut.DecideAfterHours(Guid.NewGuid(), _options))
        };
        // The decide hour derives from the play's id.
        play.DecidesUtc = now.AddHours(Undercut.DecideAfterHours(play.Id, _options));
        db.UndercutPlays.Add(play);
        await db.SaveChangesAsync(ct);

        _logger.LogInformation("{Company} offers {Price} on {Operator}'s booking {Route}: odds {Odds:0}%",
            company.Name, price, play.OperatorName, Itinerary.Route(trip, "->"), odds);
        // The player sees the odds as a band, while the log above records the exact percentage.
        return new UndercutResult(true,
            $"Offered: the client decides within a few hours. Odds: {Undercut.Band(odds, _options)}.");
    }
}
