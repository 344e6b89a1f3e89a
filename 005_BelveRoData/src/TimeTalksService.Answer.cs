/*
 * Another version's answers to clients' asks to move a booked trip: AnswerAsync (moving, charging
 * or cancelling the trip, with billing, event-room holds and news kinds this version has not) and
 * the daily RunClientMovesAsync over it. This version answers through AnswerClientMoveAsync
 * (TimeTalksService.AnswerClientMove.cs) and ReconcileAsync (TimeTalksService.Reconcile.cs).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TimeTalksService
{
    /// <summary>Applies one answer to a waiting ask and says what it cost. The caller holds the game lock.</summary>
    private async Task<ClientMoveAnswer> AnswerAsync(Guid askId, string answer, bool byDefault, DateTime now, CancellationToken ct)
    {
        // One context for the whole answer; an early return before the final save leaves the
        // database as it was.
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Only asks of kind client are answered here; any other agreement id reads as no longer
        // waiting.
        var ask = await db.TimeAgreements.FirstOrDefaultAsync(a => a.Id == askId && a.Kind == "client", ct);
        if (ask is null) return new(false, "That ask is no longer waiting.");
        // Only default answers check AnsweredUtc; a player answer is applied whatever that field
        // holds.
        if (byDefault && ask.AnsweredUtc is not null) return new(false, "That ask is no longer waiting.");
        var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == ask.TripId, ct);
        if (trip is null) return new(false, "That ask is no longer waiting.");
        var options = _options.ClientMoves;
        // The first company row is asserted present; its loyalty, reputation and creation date are
        // used below.
        var company = (await db.Companies.FirstOrDefaultAsync(ct))!;
        // Judged against the ask itself, never this save's fee percent; an ask from a build before the change must
        // still be answerable on the terms it was drawn under.
        var percent = ClientMoves.ChangeFeePercent((ask.FromUtc - ask.CreatedUtc).TotalHours, options);
        string message, charged;
        // A zero percent is worded as a free change; otherwise the ask's stored Amount is worded.
        var feeWords = percent == 0 ? "free, they were at least that long in advance" : ClientMoves.DollarWords(ask.Amount);
        switch (answer)
        {
            case "accept":
                // The trip takes the asked times as they are; the price and the ask's Amount are
                // left untouched.
                trip.MoveTo(ask.FromUtc, ask.ToUtc);
                ask.Concession = "moved";
                ask.AnsweredUtc = now;
                // Rehoming runs after the move, so slots and holds are judged on the new times;
                // the airports it reports full are named in the message.
                var full = await RehomeAsync(db, trip, company.Id, now, ct);
                message = $"Done, the next {Itinerary.Route(trip, " → ")} is now as the client asked: {Day(ask.ToUtc)}{(full.Count == 0 ? "" : $"; full at {string.Join(", ", full)}")}.";
                charged = $" ({feeWords} for the change).";
                // With reputation on, the event is scored against the ask's FromUtc; with it off,
                // loyalty points are added and stamped now.
                if (_reputation.Enabled) ReputationService.Score(db, company, ReputationEvents.ClientMoveAccepted, now, ask.FromUtc);
                else { company.FavourPoints += options.AcceptLoyalty; company.FavourUpdatedUtc = now; }
                break;
            case "fee":
                // The change moves the whole job, not one stop of it, and its fee settles once, here.
                var shift = TimingTalk.Of(trip, MaxWaitHours);
                // Whole days from the company's creation date to the trip's departure date, taken
                // before the move; for example a departure on the 20th and a company created on
                // the 5th gives 15.
                var unit = (trip.DepartsUtc.Date - company.CreatedUtc.Date).TotalDays;
                trip.MoveTo(ask.FromUtc, TimingTalk.Move(trip, shift));
                // Each clock moves only when it is in force: the cancel floor when a cancel is
                // due, the stale post time when a stale fee exists; an unset one starts from now
                // before the shift.
                trip.ClientCancelFloor = trip.ClientCancelDue is null
                    ? trip.ClientCancelFloor
                    : (trip.ClientCancelFloor ?? now) + shift;
                trip.StalePostedUtc = trip.StaleFee is null ? trip.StalePostedUtc : (trip.StalePostedUtc ?? now) + shift;
                // The positioning time is taken as at liftoff, or now when there is none, and then
                // shifted.
                trip.PositioningForUtc = (TripTimings.AtLiftoff(trip, trip.PositioningForUtc, now, Penalties) ?? now) + shift;
                // The percent's share of the price comes off the price, through double and rounded
                // back to cents; a zero share leaves the price as it is.
                var deducted = ClientMoves.OfWork(trip.Price, percent);
                if (deducted > 0)
                    trip.Price = ReproducibleMoney.RoundToCents(ReproducibleMoney.ToDecimal(ReproducibleMoney.ToDouble(trip.Price) - ReproducibleMoney.ToDouble(deducted)));
                // The owed amount is recomputed from the stored Amount, the percent and the day
                // count taken above.
                ask.Amount = ClientMoves.ShiftOwed(ask.Amount, percent, order: true, unitDays: unit);
                // Name and route are captured here, before the final move, for the bill text.
                var clientName = trip.ClientName;
                var moved = Itinerary.Route(trip, " -> ");
                ask.Concession = "fee";
                ask.AnsweredUtc = now;
                // The asked times are set last, after the clocks and price have been worked from
                // the first move.
                trip.MoveTo(ask.FromUtc, ask.ToUtc);
                var rehome = await RehomeAsync(db, trip, company.Id, now, ct);
                message = $"Done, {trip.ClientName}'s {Itinerary.Route(trip, " → ")} is now as asked: {Day(ask.ToUtc)}.";
                charged = $" ({feeWords} {ClientMoves.OwedWords(ask, options)} owed, plus the positioning charge forgone).";
                if (_reputation.Enabled)
                    ReputationService.Score(db, company, ReputationEvents.ClientMoveByFee, now, ask.FromUtc);
                // The client is billed only with a planner, billing enabled and a positive owed
                // amount.
                if (_planner is not null && _clientMoney.Enabled && ask.Amount > 0)
                    await _planner.BillAsync(db, trip, now, clientName, $"Time change at {moved}.", ask.Amount, ct);
                // A charter client's trip just moved, and so must the room it holds; what the holds report goes to
                // the company news.
                if (_slots is not null && trip.ClientCancelDue is not null)
                    await _slots.HoldForCharterLossAsync(db, trip, company.Id, ct);
                // The holds are taken whenever an event slot service exists; each line they report
                // goes to the news only when a news log exists.
                if (_slots is not null)
                    foreach (var line in await _slots.HoldAsync(db, trip, company.Id, ct))
                        if (_news is not null) await _news.LogAsync(line, ct);
                if (rehome.Count > 0) message += $" Full at {string.Join(", ", rehome)}.";
                break;
            case "decline":
                // Every decline path marks the ask refused and answered now before anything else.
                ask.Concession = "refused";
                ask.AnsweredUtc = now;
                // With the charter's cancel clock still running, refusing is a quiet cancellation at the
                // contracted point: no hold, no penalty.
                if ((trip.Status == TripStatus.Booked) && trip.ClientCancelDue == "downsize"
                    && (trip.ClientCancelsAtUtc is null || trip.ClientCancelsAtUtc.Value > now))
                {
                    // Taken only by booked trips whose cancel due is downsize and whose cancel
                    // time is unset or still ahead.
                    await TimingTalk.CancelQuietlyAsync(db, trip, now, Penalties, ct);
                    // The room held for it goes with it.
                    if (_slots is not null)
                        await _slots.CancelAsync(db, trip.Id, ct);
                    message = $"Done, {trip.ClientName}'s {Itinerary.Route(trip, " → ")} on {Day(ask.FromUtc)} is cancelled, no penalty.";
                    charged = "";
                    break;
                }
                // A declined free change leaves the trip, the price and the money untouched.
                if (percent == 0)
                {
                    message = $"{trip.ClientName} keeps the {Itinerary.Route(trip, " → ")} for {Day(ask.FromUtc)} as it stands.";
                    charged = "";
                    break;
                }
                {
                    // The decline fee comes from the ask's Amount through the client move options
                    // and is the loss used on both paths below.
                    var loss = ClientMoves.DeclineFeeUsd(ask.Amount, options);
                    // Captured before TimingTalk.CancelAsync runs below, while the trip still
                    // reads as booked with a cancel due.
                    var charterDeclined = trip.Status == TripStatus.Booked && _slots is not null
                        && trip.ClientCancelDue is not null;
                    // Billed on the same gate as a fee move: planner present, billing enabled and
                    // a positive Amount.
                    if (_planner is not null && _clientMoney.Enabled && ask.Amount > 0)
                        await _planner.BillAsync(db, trip, now, trip.ClientName,
                            $"{Itinerary.Route(trip)}: {trip.ClientName} kept the {Day(ask.FromUtc)} time, paid instead.",
                            ask.Amount, ct);
                    // Booked, this is a client leaving, and the penalty is settled on the service lost. A planned
                    // trip keeps its time.
                    if (trip.Status == TripStatus.Booked)
                    {
                        message = $"{trip.ClientName}'s {Itinerary.Route(trip, " → ")} on {Day(ask.FromUtc)} is cancelled.";
                        // Service lost is read with the client's effective lives options; its
                        // saved, lost travel and lost reputation dollars plus the decline fee make
                        // the total, for example 1,000 + 200 + 300 + 150 gives 1,650.
                        var service = ServiceLost.Of(db, trip, ClientMoves.Effective(_lives, trip.ClientName), Penalties);
                        var settlement = CancelFee.Of(
                            trip.ClientName, service.SavedUsd + service.LostTravelUsd + service.LostReputationUsd + loss,
                            service.ServiceUsd, loss, Penalties);
                        charged = " " + settlement.Summary;
                        // Cancels at the asked FromUtc and books the settlement's loss against the
                        // company.
                        await TimingTalk.CancelAsync(db, trip, ask.FromUtc, settlement.LossUsd, company.Id, now, ct);
                        if (_slots is not null)
                        {
                            // The and short-circuits, so CancelAsync runs only for a charter
                            // decline; when it reports true the charter loss is finished,
                            // otherwise room is held again, and either way the lines go to the
                            // news.
                            var goneCancels = charterDeclined &&
                                await _slots.CancelAsync(db, trip.Id, ct);
                            foreach (var line in goneCancels ? await _slots.FinishCharterLossAsync(db, trip, now, ct)
                                : await _slots.HoldAsync(db, trip, company.Id, ct))
                                if (_news is not null) await _news.LogAsync(line, ct);
                        }
                        if (_news is not null)
                            await _news.LogAsync(new CompanyNewsKind.TripCancelled(Itinerary.Route(trip, " -> "),
                                ReproducibleMoney.ToDouble(settlement.LossUsd), true), ct);
                        if (_reputation.Enabled)
                            ReputationService.Score(db, company, ReputationEvents.ClientMoveByDecline, now, ask.FromUtc);
                    }
                    else
                    {
                        // A planned trip keeps its time; the fee adds to MoveFeeLossUsd, for
                        // example 120.00 already there plus 35.50 gives 155.50.
                        trip.MoveFeeLossUsd = ReproducibleMoney.RoundToCents(ReproducibleMoney.ToDecimal(ReproducibleMoney.ToDouble(trip.MoveFeeLossUsd) + ReproducibleMoney.ToDouble(loss)));
                        message = $"{trip.ClientName} declines the {Itinerary.Route(trip, " → ")} time-out as agreed; they pay {ReproducibleMoney.FormatMoney(loss)} to be left as it stands.";
                        charged = "";
                    }
                    break;
                }
            // Not reached from DecideClientMoveAsync, which checks the word, nor from the daily
            // run, which passes accept.
            default:
                return new(false, "Accept it, accept it with the change fee, or decline it.");
        }
        // One save covers the ask, trip, slots, holds and bills made on this context; news lines
        // written earlier in the switch are not undone if it fails.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("{Client} asks to move {Route} {Shift} to {To:yyyy-MM-dd HH:mm}Z", trip.ClientName, Itinerary.Route(trip, "->"), ClientMoves.Words(ask.Shift), ask.ToUtc);
        // With no news log the await falls back to a completed task; decline and any other word
        // share the last answer value.
        await (_news?.LogAsync(new CompanyNewsKind.ClientMove(Itinerary.Route(trip, " -> "), ClientMoves.Words(ask.Shift), answer switch
        {
            "accept" => ClientAnswered.Free, "fee" => ClientAnswered.ChargedAFee, _ => ClientAnswered.AndHeldTheJobAsIsThatWayUntilTheClockRan,
        }), ct) ?? Task.CompletedTask);
        // A default answer is prefixed with the client not having answered by now, the client
        // being read again through ClientAsync.
        return new(true, (byDefault
            ? $"{(await ClientAsync(db, trip, company.Id, now, ct)).Name} had not answered on {Day(now)}, so {Itinerary.Route(trip, " → ")} {ClientMoves.EarlierNotLater(ask, options)}. "
            : "") + message + charged);
    }

    /// <summary>Answers every open client ask whose clock has run, by default.
    /// Runs on the daily tick, game-locked; returns how many asks came due.</summary>
    internal async Task<int> RunClientMovesAsync(DateTime now, CancellationToken ct = default)
    {
        // Held for the whole batch, so no player answer slips in between default answers.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Due once the answer window since creation has run out: with AnswerHours 48, an ask
        // created at 09:00 is due from 09:00 two days later.
        var due = await db.TimeAgreements.Where(a => a.Kind == "client" && a.AnsweredUtc == null
            && a.CreatedUtc.AddHours(_options.ClientMoves.AnswerHours) <= now).Select(a => a.Id).ToListAsync(ct);
        // Each due ask is accepted by default in turn; a done answer adds a clock-ran-out news
        // line with blank route and shift.
        foreach (var askId in due)
            if ((await AnswerAsync(askId, "accept", byDefault: true, now, ct)).Done && _news is not null)
                await _news.LogAsync(new CompanyNewsKind.ClientMove("", "", ClientAnswered.ClockRanOut), ct);
        // Counts every ask found due, whether or not its answer went through.
        return due.Count;
    }
}
