/*
 * Answers a client's pending request to move a booked trip, where the answer is "decline", "fee",
 * or anything else, which is taken as a free move. Everything happens in one context: it loads the
 * request and its trip, checks again that the request still applies, and marks it lapsed if it
 * doesn't. Otherwise it declines, or moves the first leg, and records the concession, fee and
 * loyalty on the request. All of that is written in a single save, and the result comes back as
 * readable text.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TimeTalksService : ITimeTalksService
{
    public async Task<ClientMoveAnswer> AnswerClientMoveAsync(Guid askId, string answer, bool byDefault, DateTime now, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var ask = await db.TimeAgreements.FirstOrDefaultAsync(a => a.Id == askId && a.Kind == "client", ct);

        if (ask is null)
            return new ClientMoveAnswer(false, "That ask isn't there any more.");

        // Only a request still marked "asked" can be answered; any other concession means a
        // decision was already recorded.
        if (ask.Concession != "asked")
            return new ClientMoveAnswer(false, "That ask was answered already.");

        var trip = await db.Trips.Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == ask.TripId, ct);
        var who = trip?.ClientName is { Length: > 0 } c ? c : "The client";
        var route = trip is null ? "" : Itinerary.Route(trip, " → ");

        // The checks run in order: the trip is booked and belongs to the request's company, then
        // leg 1 still starts at FromUtc. For a move, MoveBlocker must also find nothing, and ToUtc
        // must be at least MinLeadHours ahead. Example: with MinLeadHours 2, now 10:00 and ToUtc
        // 11:30 gives "under 2 h". A decline skips the last two checks.
        var stale = trip is not null && trip.Status == TripStatus.Booked && trip.CompanyId == ask.CompanyId
            ? TripRules.LegStartUtc(trip, 1) == ask.FromUtc
                ? (answer == "decline"
                    || TripRules.MoveBlocker(trip, 1, ask.ToUtc, now, _options.TurnMinutes) is not { } m
                    ? answer != "decline" && ask.ToUtc < now.AddHours(_charters.Bookings.MinLeadHours)
                        ? string.Create(CultureInfo.InvariantCulture, $"it would leave in under {_charters.Bookings.MinLeadHours:0.#} h")
                        : null
                    : $"it can't take that time now ({m.TrimEnd('.')})")
                : "the booking was moved since they asked"
            : "the booking isn't booked any more";

        // A null stale value implies the trip loaded, so trip! holds here; a decline never runs
        // this ownership check.
        var blocker = stale ?? (answer == "decline"
            ? null
            : await this.NotTheirsAloneAsync(db, trip!, ask.FromUtc, ask.ToUtc, now, ct));

        if (blocker is not null)
        {
            // A lapsed request keeps no amount and is saved at once, and the method returns
            // failure.
            ask.Concession = "lapsed";
            ask.Amount = 0;
            ask.UpdatedUtc = now;
            await db.SaveChangesAsync(ct);

            return new ClientMoveAnswer(false, $"{who}'s ask to move {route} came to nothing: {blocker}.");
        }

        var caveats = new List<string>();
        // The fee branch needs both answer "fee" and a positive Amount; "fee" with a zero Amount
        // takes the free branch and earns AcceptLoyalty.
        var fee = answer == "fee" ? ask.Amount : 0m;
        var loyalty = 0.0;

        List<string> says;

        if (answer == "decline")
        {
            loyalty = this.Moves.DeclineLoyalty;
            ask.Concession = "declined";
            ask.Amount = 0;

            says = [string.Create(CultureInfo.InvariantCulture, $"You kept {who}'s booking {route} at {Day(ask.FromUtc)}: {loyalty:0.#} of their loyalty.")];
        }
        else
        {
            // Put the booking where it asked, wearing the cost of doing so: the consequence model again, not a refusal.
            TripRules.MoveSlot(trip!, 1, ask.ToUtc, this.Penalties);
            // EarliestDepartureUtc is only overwritten when it is already set.
            if (trip!.EarliestDepartureUtc is not null) trip.EarliestDepartureUtc = ask.ToUtc;
            // This runs after MoveSlot, so the sheet sees the new leg time.
            await TripService.SheetMovesAsync(db, trip!, this.Penalties, now, ct);

            if (fee > 0)
            {
                ask.Concession = "change-fee";
                // The fee is added to any earlier change fee, while ask.Amount keeps this one;
                // loyalty stays 0 on this branch.
                trip.ChangeFeeAmount += fee;

                says = [$"{who}'s booking {route} moved to {Day(ask.ToUtc)}, as they asked: their {Usd.Text(fee)} change fee is paid with the trip."];
            }
            else
            {
                loyalty = this.Moves.AcceptLoyalty;
                ask.Concession = "free";
                ask.Amount = 0;

                says = [string.Create(CultureInfo.InvariantCulture, $"{who}'s booking {route} moved to {Day(ask.ToUtc)}{(byDefault ? ": their ask wasn't answered in time, so it's taken" : ", as they asked")}: +{loyalty:0.#} loyalty.")];
            }

            // Rehoming notes go after the main sentence in the returned text.
            caveats.AddRange(await this.RehomeAsync(db, trip, ask.CompanyId, now, ct));
        }

        ask.Loyalty = loyalty;
        ask.UpdatedUtc = now;

        // The booking came to the charterer, and so does the owner's word for it: no operator has an opinion about a deal at a broker.
        if (trip!.ClientId is { } clientId && loyalty != 0)
        {
            // The fee branch never reaches this, because its loyalty is 0.
            var relation = await ClientRelations.RelationAsync(db, clientId, ask.CompanyId, ct);
            relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyalty, _reputation?.GainBands);
        }

        try
        {
            // This single save writes the schedule, request and relation together; on a
            // concurrency conflict, none of it is kept.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            return new ClientMoveAnswer(false, $"{who}'s booking changed while you were looking: look at it again.");
        }

        _logger.LogInformation(
            "{Client}'s ask to move {Route} to {To:yyyy-MM-dd HH:mm}Z: {Answer}{Default}, {Fee:N0} USD, {Loyalty:0.#} loyalty",
            who, Itinerary.Route(trip!, "->"), ask.ToUtc, answer, byDefault ? " by default" : "", fee, loyalty);

        return new ClientMoveAnswer(true, (caveats.Count == 0 ? string.Join(" ", says) : string.Join(" ", says.Concat(caveats))));
    }
}
