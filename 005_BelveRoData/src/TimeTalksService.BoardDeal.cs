/*
 * Decides whether an operator's move of a booked trip's stop times goes ahead, and returns a
 * refusal message or null; AgreeAsync settles the agreed moves. The request is checked,
 * TimeTalks.Apply gives the client's answer, and its view is kept in Quote even when the client
 * refuses. A rated cost must match what the operator last saw before the moved stops are
 * recorded and the result is kept in Talk.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Charters;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TimeTalksService : ITimeTalksService
{
    private sealed partial class BoardDeal : TimeDeal
    {
        public override async Task<string?> MoveAsync(SaveDbContext db, Trip trip, Company company,
            bool book, CancellationToken ct)
        {
            var now = service.Now;
            var problem = Problem(trip, company.Id, now)
                ?? ScopeProblem(proposal);
            if (problem is not null)
                return problem;
            if (trip.Status == TripStatus.Booked)
                return "A booking's time is moved from the Booked tab.";
            var client = await service.ForTripAsync(company.Id, trip, db, ct, now);
            // These starts are read before Apply so each moved stop can be paired with its earlier
            // start. The list is zero-based while stops count from 1, so stop 2 maps to starts[1].
            var starts = Itinerary.Of(trip)
                .Select((leg, i) => TripRules.LegStartUtc(trip, i + 1)).ToList();
            var t = TimeTalks.Apply(trip, Asks(proposal), client,
                service.O, service.Penalties, service.MaxWaitHours, now, false,
                service.Bounds(now, book), null);
            Quote = service.View(trip, t, client, false, proposal.AsFavour, null);
            if (!t.Yes)
                return $"{trip.ClientName} won't take that: {t.Reason}.";
            if (proposal.AsFavour && t.FavourLoyalty is null)
                return $"{trip.ClientName} won't do it as a favour: they'd take it for a credit.";
            // The cost has a rate and it has moved: this tab's terms are stale.
            if (t.Moves)
            {
                var current = proposal.AsFavour ? t.FavourLoyalty!.Value : t.CreditPercent;
                var seen = proposal.AsFavour ? proposal.SeenFavourLoyalty : proposal.SeenCreditPercent;
                var terms = proposal.AsFavour
                    ? "a favour for " + (-t.FavourLoyalty).Value.ToString("0.#",
                        System.Globalization.CultureInfo.InvariantCulture) + " loyalty"
                    : $"a {t.CreditPercent.ToString("0.#",
                        System.Globalization.CultureInfo.InvariantCulture)}% credit";
                if (seen is null)
                    return $"{trip.ClientName}'s terms are {terms}: look at them before you agree.";
                // Allows a drift of 0.05: seen 10.0 against a current 10.04 passes, while against
                // 10.1 it refuses.
                if (Math.Abs(seen.Value - current) > 0.05)
                    return $"{trip.ClientName}'s terms have changed since you looked: {terms} now. "
                        + "Look again before you agree.";
            }
            // Only stops whose answer has a nonzero BeyondLeeway are recorded, keyed by stop so
            // that a repeat overwrites.
            foreach (var a in t.Answers.Where(a => a.BeyondLeeway != TimeSpan.Zero))
                _moved[a.Stop] = (starts[a.Stop - 1], TripRules.LegStartUtc(trip, a.Stop));
            Talk = t;
            // Null means agreed; every refusal above returns a message instead.
            return null;
        }

        /// <summary>
        /// Settles the agreed moves: the credit comes off the price (or the favour's loyalty is
        /// given), and one time agreement is kept for each stop moved beyond the client's leeway,
        /// the first carrying the money and the loyalty.
        /// </summary>
        public override async Task AgreeAsync(SaveDbContext db, Trip trip, Company company, CancellationToken ct)
        {
            if (Talk is not { Moves: true } talk) return;
            var now = service.Now;
            var loyalty = proposal.AsFavour ? talk.FavourLoyalty ?? 0 : 0;
            var usd = proposal.AsFavour ? 0m : Quote?.CreditUsd ?? 0m;
            if (usd > 0)
            {
                CharterPricing.PriceAt(trip, trip.Price - usd);
                trip.TimeCreditAmount += usd;
            }
            if (trip.ClientId is { } cid && loyalty != 0)
            {
                var relation = await ClientRelations.RelationAsync(db, cid, company.Id, ct);
                relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyalty);
            }
            var first = true;
            foreach (var (stop, (from, to)) in _moved)
            {
                db.TimeAgreements.Add(new TimeAgreement
                {
                    CompanyId = company.Id,
                    TripId = trip.Id,
                    ClientId = trip.ClientId,
                    Stop = stop,
                    FromUtc = from,
                    ToUtc = to,
                    Kind = "talk",
                    Concession = proposal.AsFavour ? "favour" : usd > 0 ? "credit" : "free",
                    Amount = first ? usd : 0,
                    Loyalty = first ? loyalty : 0,
                    CreatedUtc = now,
                    UpdatedUtc = now,
                });
                first = false;
            }
        }
    }
}
