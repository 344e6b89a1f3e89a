/*
 * Closes every open tender whose bid deadline has passed, one trip at a time. Active bids with a
 * CompanyId are company bids, and each one's score is the paying client's loyalty plus vouch
 * points. Bids without a CompanyId are operator bids, which may undercut the cheapest company
 * price. Tenders.Award then picks the winner from that loyalty, the client's price factor and, for
 * RFP tenders only, the RFP weights. A company win books the trip, an operator win marks it lost,
 * and no winner expires it. Bidders hear the outcome through Tell into the returned list, followed
 * by a news post and a log line.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Closes the charter tenders whose bidding window has passed.
/// </summary>
public sealed partial class TenderService : ITenderService
{
    public async Task<List<string>> TickAsync(SaveDbContext db, CancellationToken ct)
    {
        // Now is read once, so the deadline query and every timestamp set below share one instant.
        var now = Now;
        var messages = new List<string>();
        IReadOnlyList<Trip> due = await db.Trips.Where(t => t.Status == TripStatus.Tendered && t.BidClosesUtc <= now).ToListAsync(ct);
        foreach (var tender in due)
        {
            var bids = await db.TenderBids.Where(b => b.TripId == tender.Id).ToListAsync(ct);
            // The stack of company bids; operator bids without a CompanyId are handled separately
            // below.
            var active = bids.Where(b => b.DeletedUtc == null && b.CompanyId != null).ToList();
            // the payer's loyalty to each bidder decides who they favour, before any rival undercuts
            var loyalty = new Dictionary<Guid, double>();
            if (tender.ClientId is { } payer)
            foreach (TenderBid bid in active.Where(b => b.CompanyId is not null))
            loyalty[bid.Id] = await ClientRelations.LoyaltyAsync(db, payer, bid.CompanyId!.Value, ct);
            // This runs even when the trip has no payer, so every company bid still gets the vouch
            // points. The sum is capped at 100, so 90 plus 20 gives 100.
            foreach (TenderBid bid in active.Where(b => b.CompanyId is not null))
            loyalty[bid.Id] = Math.Min(100, loyalty.GetValueOrDefault(bid.Id) + (_cardPlays?.Vouch.LoyaltyPoints ?? 0));
            if (Rivals is not null && active.Count > 0)
            {
            // Operator bids are measured against the cheapest company bid. An Undercut result of
            // null leaves that bid's price as it was.
            decimal leader = active.Min(b => b.Price);
            foreach (TenderBid bid in bids.Where(b => b.CompanyId is null))
            if (Core.Operators.Rivals.Undercut(leader, bid.Price, tender.MarketPrice, Core.Operators.Rivals.StyleOf(bid.OperatorId!.Value, Rivals), O, Rivals, _random) is { } cut)
            bid.Price = cut;
            };
            // then the payer's own character reads the stack
            ClientMoneyOptions? money = _clientMoney;
            var payerId = tender.ClientId;
            // The client row is read only when client money is enabled and the trip has a payer;
            // in every other case the price factor stays 1.
            Client? payerClient = money is not { Enabled: true } || payerId is null ? null
            : await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == payerId.Value, ct);
            double priceFactor = payerClient is { ArchetypeId.Length: > 0 } && ClientMoney.Traits(payerClient, money!) is { } traits ? ClientMoney.TenderPriceFactor(traits.Item2, money!) : 1d;
            // The client group's weights row goes to Award; a group with no row passes null.
            var winner = Tenders.Award(tender, bids, _ => loyalty.GetValueOrDefault(_.Id), O, priceFactor,
            O.Weights.GetValueOrDefault(tender.ClientGroup.ToString()));
            if (winner is null)
            {
                // With no winner the tender expires and the loop moves on, so no messages, news or
                // log line are produced for it.
                tender.Status = TripStatus.Expired;
                continue;
            }
            else if (winner.IsPlayer)
            {
                tender.Status = TripStatus.Booked;
                // If the winning bid has no CompanyId, the single company row is used, and
                // SingleAsync throws unless exactly one exists.
                tender.CompanyId = winner.CompanyId ?? (await db.Companies.SingleAsync(ct)).Id;
                CharterPricing.PriceAt(tender, winner.Price);
                tender.BookedAircraftId = winner.AircraftId;
                // the bid's upgrade was agreed at this price, so the hull doesn't get the bid bonus a second time
                tender.UpgradeBonusPercentPerClass = 0m;
                // The booking stays open for BookedGraceHours past the end of the departure
                // window.
                tender.ExpiresUtc = tender.DepartureWindowEndUtc.AddHours(O.BookedGraceHours);
                tender.AcceptedUtc = now;
                IReadOnlyList<string> holds = _slots is null ? [] : await _slots.HoldAsync(db, tender, tender.CompanyId!.Value, ct);
                Tell(messages, tender.CompanyId, $"Won: {tender.ClientName}, {Itinerary.Route(tender, " → ")} for {Usd.Text(winner.Price)}. It's booked; start it from the Charter board, Booked, when you're free.");
                if (holds.Count > 0)
                    Tell(messages, tender.CompanyId, string.Join(" ", holds));
                if (_standings is not null)
                    foreach (Guid seq in bids.Where(b => b.DeletedUtc == null && b.OperatorId != null).Select(b => b.OperatorId!.Value).Distinct())
                        await _standings.RecordAsync(db, tender.CompanyId!.Value, seq, "tender.won", tender.Id.ToString("N"), Itinerary.Route(tender, " → "), now, ct: ct);
            }
            else
            {
                // An operator took the trip, so its name and id are stored. The awarding client's
                // travel record then gets the leg.
                tender.Status = TripStatus.Taken;
                tender.TakenByOperatorName = winner.BidderName;
                tender.OperatorId = winner.OperatorId;
                tender.TakenUtc = now;
                if (tender.ClientId is { } awarder && await db.Clients.FindAsync([awarder], ct) is { } awardClient)
                    ClientTravel.Record(awardClient, tender.DestinationIcao, Itinerary.EndsUtc(tender), winner.Price);
            };
            // tell the other bidders they lost and why, and let their own character take it: proud ones hold their price, restless ones cut it
            foreach (TenderBid bid in active.Where(b => b != winner))
            {
            // Every other active company bid hears it lost, then RivalUndercutAsync handles the
            // rest for that bid.
            Tell(messages, bid.CompanyId, LostLine(tender, winner, bid));
            await RivalUndercutAsync(db, tender, winner, bid, ct);
            }
            if (_newswire is { Options.Tenders: { Enabled: true } news })
            {
                var words = TenderWords(tender);
                // A style phrase is shown only when the winner has an OperatorId and every active
                // bid carries one. A Standard style adds no phrase.
                OperatorStyle? style = Rivals is not null && winner.OperatorId is { } w && active.Count > 0 && active.All(b => b.OperatorId is not null)
                ? Core.Operators.Rivals.StyleOf(w, Rivals) : null;
                var bidder = style is { } s && s != OperatorStyle.Standard ? $"{winner.BidderName}, {Core.Operators.Rivals.Words(s)}," : winner.BidderName;
                // With one active bid the singular wording is used; otherwise the count goes
                // through NewsText.Number, for example for three bids.
                var rival = style is null ? "" : active.Count == 1 ? ", under a company's bid" : $", under {NewsText.Number(active.Count)} companies' bids";
                // An empty region or the value "tenders" posts the item with no region.
                await _newswire.PostAsync(db, NewsPost.Airport(tender.OriginIcao, tender.RegionId is { Length: > 0 } region && region != "tenders" ? region : null,
                "tender.won", $"{bidder} wins {words} out of {tender.OriginIcao}{rival}", $"tender:{tender.Id}") with { Weight = news.Weight, OperatorId = winner.OperatorId }, ct);
            }
            _logger.LogInformation("Tender {Key} closed: {Winner} at {Price:N0} USD of {Count} bids (market {Market:N0})",
            tender.TenderKey, winner.BidderName, winner.Price, bids.Count, tender.MarketPrice);
        }
        // Messages from every closed tender come back together, in the order the tenders were
        // processed.
        return messages;
    }
}
