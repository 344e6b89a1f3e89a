/*
 * Checks a player's bid of one of their own aircraft on a tender and stores it only if nothing
 * blocks it. BidAsync loads the trip and the aircraft, then rounds the price. It then gathers
 * blockers from the bid rules, fuel stops, roadshow range, luggage, dormant client relations and
 * the reputation floor before deciding. Only an empty list leads to creating or updating the
 * company's player bid for that trip and saving it. All reads and the write share one context
 * created per call, inside the scope returned by _game.EnterAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Sends the player's own aircraft after a tender. Returns the reasons the bid can't stand, or an empty list once
/// the bid is placed.
/// </summary>
public sealed partial class TenderService : ITenderService
{
    public async Task<IReadOnlyList<string>> BidAsync(Guid tripId, Guid aircraftId, decimal price, CancellationToken ct = default)
    {
        // The scope from EnterAsync is held until the method returns, so the checks and the save
        // all run inside it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var trip = await db.Trips.SingleOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null) return ["This tender is gone."];
        var aircraft = await db.Aircraft.Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        // This check guards every later use of aircraft.Type. An unknown aircraft and one whose
        // type didn't load get the same message.
        if (aircraft?.Type is null) return ["Pick one of your aircraft."];
        if (aircraft.DeliveryDueUtc is not null)
            return [$"{aircraft.Registration} hasn't been delivered yet."];

        // The 2010 sim's figures are enormous and full of cents (185 025 872.000062 USD). A bid is dollars: rounding
        // here keeps the message and the stored price sane however the UI sent the number.
        price = Math.Round(price, 0, MidpointRounding.AwayFromZero);
        var cabin = new TailCabin(aircraft.Registration, CabinRules.Seats(aircraft, _cabin), null, false, null, null);
        // Blockers are collected rather than returned at the first one, so the player sees every
        // reason in a single reply.
        var blockers = Tenders.BidBlockers(trip, aircraft.Type, price, Now, _options, _economy, cabin).ToList();
        if (await _board.NoFuelStopsAsync(trip, aircraft.Type, ct) is { } fuel) blockers.Add(fuel);

        if (trip.TenderKind == TenderKind.Roadshow)
        {
            var nonstop = Itinerary.Of(trip);
            // A null range becomes 0 here and is passed to the nonstop check as is.
            if (!Roadshows.Nonstop(nonstop, aircraft.Type.RangeNm.GetValueOrDefault(), _options))
                blockers.Add("A roadshow's meetings leave no time for a fuel stop: this aircraft can't fly every leg nonstop.");
        }

        // The tender hands the client a passenger count, and a passenger count is a luggage commitment: an entry that
        // can exceed no realisable bag capacity is refused. `Luggage.NeverFitsBlocker` is the named shortfall the
        // group's `LuggageReason` lacks.
        var bagsClient = trip.ClientId is { } bagsClientId
            ? await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == bagsClientId, ct)
            : null;
        // The crew count passed is at least 1: a MinCrew of null or 0 gives 1, and a MinCrew of 3
        // gives 3.
        var verdict = await _board.LuggageAsync(trip, aircraft.Type, bagsClient, Math.Max(1, aircraft.Type.MinCrew ?? 1), ct);
        if (verdict is not null && Luggage.NeverFitsBlocker(verdict, aircraft.Type) is { } bagsBlocker)
            blockers.Add(bagsBlocker);

        // SingleAsync throws unless exactly one company row exists, so every check and the stored
        // bid refer to that one company.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // A returning client won't be flown by someone they've dropped.
        if (trip.ClientId is { } repeatClientId
            && await db.ClientRelations.AsNoTracking().AnyAsync(
                r => r.ClientId == repeatClientId && r.CompanyId == company.Id && r.IsDormant, ct))
            blockers.Add($"{trip.ClientName} won't fly with you again.");

        // And you only compete for what your company's standing puts you in front of.
        if (_reputation is not null
            && ReputationRules.FloorBlocker(trip, company, _reputation) is { } floorBlocker)
            blockers.Add(floorBlocker);

        if (blockers.Count > 0) return blockers;          // can't stand, so not worth committing a plane to

        // The lookup matches trip, IsPlayer and company, so a rebid overwrites the earlier player
        // bid instead of adding a second one.
        var bid = await db.TenderBids.FirstOrDefaultAsync(
            b => b.TripId == tripId && b.IsPlayer && b.CompanyId == company.Id, ct);
        if (bid is null)
        {
            bid = new TenderBid
            {
                TripId = tripId, BidderName = company.Name, IsPlayer = true, CompanyId = company.Id,
            };
            db.TenderBids.Add(bid);
        }
        bid.AircraftId = aircraft.Id;
        bid.AircraftType = aircraft.Type.JetCardName;
        bid.AircraftClass = aircraft.Type.Class;
        bid.Price = price;
        // Stamped at bid time like the price, so a market round running on later still reads the standing you bid
        // on: the round is about what was on the table, not what your standing has become since.
        bid.Reputation = company.Reputation(trip.ClientGroup);
        // When it went in.
        bid.PlacedUtc = Now;
        // One save writes the new or updated bid together with all the fields set above.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Bid {Price:N0} USD with {Reg} on tender {Key} (market {Market:N0})",
            bid.Price, aircraft.Registration, trip.TenderKey, trip.MarketPrice);
        return [];
    }

    /// <summary>
    /// Takes the company's bid off a tender whose bidding is still open; nothing happens when the
    /// tender is gone, closed or holds no bid of the company's.
    /// </summary>
    public async Task WithdrawBidAsync(Guid tripId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var trip = await db.Trips.AsNoTracking().SingleOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null || trip.BidClosesUtc <= Now) return;
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        await db.TenderBids.Where(b => b.TripId == tripId && b.IsPlayer && b.CompanyId == company.Id)
            .ExecuteDeleteAsync(ct);
    }
}
