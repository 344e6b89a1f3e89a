/*
 * Decides whether an operator's move of a booked trip's stop times goes ahead, and returns a
 * refusal message or null. The request is checked, TimeTalks.Apply gives the client's answer, and
 * its view is kept in Quote even when the client refuses. A rated cost must match what the
 * operator last saw before the moved stops are recorded and the result is kept in Talk.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TimeTalksService : ITimeTalksService
{
    private sealed partial class BoardDeal : TimeDeal
    {
        public async Task<string?> ExecuteAsync(SaveDbContext db, Trip trip, Company company,
            bool book, CancellationToken ct)
        {
            var now = Service.Now;
            var problem = Problem(trip, company.Id, now)
                ?? ScopeProblem(Request);
            if (problem is not null)
                return problem;
            if (trip.Status != TripStatus.Booked)
                return "A booking's time is moved from the Booked tab.";
            var client = await Service.ClientAsync(db, trip, company.Id, now, ct);
            // These starts are read before Apply so each moved stop can be paired with its earlier
            // start. The list is zero-based while stops count from 1, so stop 2 maps to starts[1].
            var starts = Itinerary.Of(trip)
                .Select((leg, i) => TripRules.LegStartUtc(trip, i + 1)).ToList();
            var t = TimeTalks.Apply(trip, Asks(Request), client,
                Service.O, Service.Penalties, Service.MaxWaitHours, now, false,
                Service.Bounds(now, book), null);
            Quote = Service.View(trip, t, client, false, Request.AsFavour, null);
            if (!t.Yes)
                return $"{trip.ClientName} won't take that: {t.Reason}.";
            if (Request.AsFavour && t.FavourLoyalty is null)
                return $"{trip.ClientName} won't do it as a favour: they'd take it for a credit.";
            // The cost has a rate and it has moved: this tab's terms are stale.
            if (t.Moves)
            {
                var current = Request.AsFavour ? t.FavourLoyalty!.Value : t.CreditPercent;
                var seen = Request.AsFavour ? Request.SeenFavourLoyalty : Request.SeenCreditPercent;
                var terms = Request.AsFavour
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
    }
}
