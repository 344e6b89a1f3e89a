/*
 * Moves a charter booking that has not started to the times a pilot proposes, once the client
 * agrees, and saves every consequence in one database save. The booking and the cap on past moves
 * are checked first. The client's answer is then evaluated, and the pilot must have seen the
 * current credit or favour terms before anything is agreed. Only then are the fare, loyalty,
 * agreement records, event-slot holds, aircraft hold and pending client plans changed on one
 * tracked context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <inheritdoc />
public sealed partial class TimeTalksService : ITimeTalksService
{
    /// <summary>
    /// Every refusal comes back as a TimeAgreed rather than an exception. The quote is null
    /// whenever the request is refused before the client's answer is evaluated, or the save fails.
    /// </summary>
    public async Task<TimeAgreed> RebookAsync(
        Guid tripId,
        TimeProposal proposal,
        CancellationToken ct = default)
    {
        // Time talks changes loyalty, an event-slot hold, the price: not in a world that doesn't
        // move, while the game waits.
        if (!_options.Enabled)
        {
            // Returns before the session or database are touched, so a paused world loads and
            // changes nothing.
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { "Agreeing a time with a client is paused in this world: the booking stays as it is." },
                    false, null, null, null),
                null);
        }

        // The session is disposed only when the method returns, so every read and the final save
        // below run inside it.
        using var session = await _game.EnterAsync(ct);
        // One instant serves every check and timestamp, so all records this agreement writes share
        // the same CreatedUtc.
        var now = Now;

        await using var db = await _saves.CreateDbContextAsync(ct);

        var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // The first company row is taken without a filter. If there is none, the result is the
        // same as a missing booking.
        var company = await db.Companies.FirstOrDefaultAsync(ct);
        if (trip is null || company is null)
        {
            // This is the only refusal that passes true as the third AcceptResult flag.
            return new TimeAgreed(
                new AcceptResult(null, new[] { "This booking is no longer there." }, true, null, null, null),
                null);
        }

        // Each `??=` runs only while no earlier check has found a problem, so the first problem
        // found is the one reported.
        var problem = Problem(trip, company.Id, now);
        problem ??= trip.Status == TripStatus.Booked ? null : "Only a booking not started yet can be moved.";
        problem ??= ScopeProblem(proposal);
        if (problem is not null)
        {
            return new TimeAgreed(
                new AcceptResult(null, new[] { problem }, false, null, null, null), null);
        }

        // The cap, and the talks so far.
        var past = await db.TimeAgreements.AsNoTracking()
            .Where(a => a.TripId == trip.Id).ToListAsync(ct);
        // One agreement writes a row per moved leg, all stamped with the same instant, so distinct
        // timestamps count agreements. For example, two agreements moving three legs and one leg
        // give four rows but a count of two.
        if (past.Where(a => a.Kind == "rebook" && a.IsAgreed).Select(a => a.CreatedUtc).Distinct().Count()
            >= _options.MaxMovesPerBooking)
        {
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { $"{trip.ClientName}'s booking has been moved {_options.MaxMovesPerBooking} times: they won't move it again." },
                    false, null, null, null),
                null);
        }

        var client = await ForTripAsync(company.Id, trip, db, ct, now);
        // These start times are captured before Apply runs, and later become each record's
        // FromUtc. Stops are 1-based, so leg i is read as stop i + 1 and looked up again as
        // asked[Stop - 1].
        var asked = Itinerary.Of(trip).Select((leg, i) => TripRules.LegStartUtc(trip, i + 1)).ToList();

        // The asks already agreed this talk: they still stand, the client is not asked again.
        var since = Since(past);

        // Times read from the trip after this call are recorded as ToUtc. Only the first booked
        // rows since the current talk began are passed in.
        var evaluated = BelveRo.Core.Trips.TimeTalks.Apply(trip, Asks(proposal), client, _options,
            _economy.Penalties, _charters.Itineraries.MaxWaitHours, now, booked: true, Bounds(now, false), await FirstBookedRowsAsync(db,
                trip.Id, since, now, ct));
        var terms = RebookCredit(trip, evaluated, since);
        var quote = View(trip, evaluated, client, concedes: true, proposal.AsFavour, terms);

        // There is nothing the client will do at all: say why, and answer the bid so the
        // pilot's own book agrees.
        if (!evaluated.Yes)
        {
            // The quote still goes back, so the pilot sees the terms the refusal was based on.
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { $"{trip.ClientName} won't take that: {evaluated.Reason}." }, false, null, null, null),
                quote);
        }

        // The client will do nothing beyond their own time: say so, and agree nothing.
        if (!evaluated.Moves)
        {
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { "That's within their own time: the booking stays as it is." }, false, null, null, null),
                quote);
        }

        // A favour with no price the client offered is not agreed as asked: quote first.
        if (proposal.AsFavour && evaluated.FavourLoyalty is null)
        {
            // A favour is refused here but the quote is returned, so the pilot can retry by
            // accepting a credit.
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { $"{trip.ClientName} won't do it as a favour: they'd take it for a credit." }, false, null,
                    null, null),
                quote);
        }

        // The terms the pilot saw are not the terms there are any more, or were never seen:
        // agreeing to a credit, or a favour, that was not quoted is not agreeing. Look again.
        double shown;
        // The figure shown is the credit percent or the favour loyalty, and it is compared with
        // what the proposal says the pilot saw.
        double? seen;
        string offer;
        if (!proposal.AsFavour)
        {
            shown = terms.Percent;
            seen = proposal.SeenCreditPercent;
            offer = string.Create(CultureInfo.InvariantCulture, $"a {terms.Percent:0.#}% credit");
        }
        else
        {
            // FavourLoyalty cannot be null here, because a favour without it has already been
            // refused. It is negative, so -3 is shown as "a favour for 3 loyalty".
            shown = evaluated.FavourLoyalty!.Value;
            seen = proposal.SeenFavourLoyalty;
            offer = string.Create(CultureInfo.InvariantCulture,
                $"a favour for {-evaluated.FavourLoyalty!.Value:0.#} loyalty");
        }

        if (seen is null)
        {
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { $"{trip.ClientName}'s terms are {offer}: look at them before you agree." }, false, null,
                    null, null),
                quote);
        }

        // A difference of up to 0.05 passes. Seen 12.5 against shown 12.46 is agreed; seen 12.4
        // against 12.5 is sent back.
        if (Math.Abs(seen.Value - shown) > 0.05)
        {
            return new TimeAgreed(
                new AcceptResult(null,
                    new[]
                    {
                        $"{trip.ClientName}'s terms have changed since you looked: {offer} now. Look again before you agree."
                    }, false, null, null, null),
                quote);
        }

        // The money stays 0 for a favour or a zero credit, so neither path reprices the trip.
        decimal usd = 0;
        double loyalty = _options.RebookLoyalty;

        if (proposal.AsFavour)
        {
            // A favour is loyalty, not money.
            loyalty += evaluated.FavourLoyalty!.Value;
        }
        else if (terms.Usd > 0)
        {
            usd = terms.Usd;
            CharterPricing.PriceAt(trip, trip.Price - usd);
            trip.TimeCreditAmount += usd;
        }

        // Loyalty moves only for a client on the books, and only when there is any to move.
        if (trip.ClientId is { } cid && loyalty != 0)
        {
            // The relation is loaded on the same context, so the loyalty change is saved with
            // everything else.
            var relation = await ClientRelations.RelationAsync(db, cid, company.Id, ct);
            relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyalty);
        }

        // One record for each leg moved beyond the client's leeway, the first carrying the loyalty.
        var first = true;
        // Legs moved only within the client's leeway get no record. Putting the loyalty on the
        // first record only means summing Loyalty over the records counts it once.
        foreach (var answer in evaluated.Answers.Where(a => a.BeyondLeeway != TimeSpan.Zero))
        {
            // A stop is marked "credit" only when money moved and that stop has a positive share.
            // Otherwise it is "free", or "favour" with an Amount of 0.
            var concession = usd > 0 ? terms.ByStop.GetValueOrDefault(answer.Stop) : 0m;
            db.TimeAgreements.Add(new TimeAgreement
            {
                CompanyId = company.Id,
                TripId = trip.Id,
                ClientId = trip.ClientId,
                Stop = answer.Stop,
                FromUtc = asked[answer.Stop - 1],
                ToUtc = TripRules.LegStartUtc(trip, answer.Stop),
                Kind = "rebook",
                Concession = proposal.AsFavour ? "favour" :
                    concession > 0 ? "credit" : "free",
                Amount = concession,
                Loyalty = first ? loyalty : 0,
                CreatedUtc = now,
                UpdatedUtc = now,
            });

            first = false;
        }

        // Each leg lands somewhere else: hold its new landing day, release the old ones. The
        // release is scoped to the trip's own holds.
        var lands = Itinerary.Of(trip);
        // Each leg is kept as its destination and the day it lands, which is window start plus
        // block hours. Any hold of this trip not in that set is removed.
        var kept = lands.Select(p => (p.ToIcao,
            BelveRo.Core.Events.EventSlots.Day(p.WindowStartUtc.AddHours(p.BlockHours)))).ToHashSet();
        var held = await db.EventSlots.Where(s => s.TripId == trip.Id).ToListAsync(ct);
        db.EventSlots.RemoveRange(held.Where(s => !kept.Contains((s.AirportIcao, s.Day))));

        // And the jet, when it has been chosen already.
        AircraftClass? newClass = trip.BookedAircraftId is { } jetId
            ? await db.Aircraft.AsNoTracking().Where(a => a.Id == jetId).Select(a => (AircraftClass?)a.Type.Class)
                .FirstOrDefaultAsync(ct)
            : null;
        // With no aircraft booked, newClass is null. Any notes from the hold are joined into the
        // result message.
        var notes = _slots is null
            ? Array.Empty<string>()
            : await _slots.HoldAsync(db, trip, company.Id, ct, newClass);

        // The client's plans are still pending: roll them with the new times.
        if (trip.ClientCancelDue == "plans" && !(trip.ClientCancelsAtUtc <= now))
        {
            await _trips.RollPlansAsync(db, trip, ct);
        }

        try
        {
            // Every change above is written here in one save. On a concurrency conflict nothing is
            // saved and no quote is returned.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            return new TimeAgreed(
                new AcceptResult(null,
                    new[] { $"{trip.ClientName}'s booking changed while you were looking: look at it again." }, false,
                    null, null, null), null);
        }

        // A favour is logged with a 0% credit, since its cost is loyalty.
        _logger.LogInformation(
            "Moved the booking {Route} for {Client}: {Credit:0.#}% credit ({Usd:N0} USD), {Loyalty:0.#} loyalty",
            Itinerary.Route(trip, "->"), trip.ClientName, proposal.AsFavour ? 0 : terms.Percent, usd, loyalty);

        // The evaluated sheet carries the quote's own terms; only the money the agreement
        // moved is the agreed amount and the new fare.
        quote = quote with { CreditUsd = usd, PriceUsd = trip.Price + usd };

        // CreditUsd and PriceUsd are overwritten in the returned quote with the money this
        // agreement actually moved.
        return new TimeAgreed(
            new AcceptResult(trip, Array.Empty<string>(), false, null, null,
                notes.Count == 0 ? null : string.Join(" ", notes)),
            quote);
    }
}
