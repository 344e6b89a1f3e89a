/*
 * Cancels a client's booked trip and charges a fee worked out from the hours of notice and the
 * stated reason. The trip is first settled through BookAsync with zero revenue and zero penalty.
 * Its Revenue is then set to the fee, which goes into the ledger as one line or as the jet card's
 * split lines. A possible rebooking afterwards decides where the client's intent and agenda entry
 * point, and one summary line goes to news, the newswire and the log.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Companies;
using BelveRo.Core.Maintenance;
using BelveRo.Core.News;
using BelveRo.Core.JetCards;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Applies a client call-off that has fallen due on one trip: it is cleared when it can no longer
    /// apply (not cancellable, no company, leaving by then, a must-go date, or a crew already away),
    /// else settled through CancelAsync. True when the trip was called off; saves either way.
    /// </summary>
    internal async Task<bool> CancelDueAsync(Guid tripId, CancellationToken ct = default)
    {
        if (_cancelRules is not { Enabled: true }) return false;
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is not { ClientCancelsAtUtc: { } at } || at > Now) return false;
        var due = trip.ClientCancelDue ?? "plans";
        if (!ClientCancels.Cancellable(trip) || trip.CompanyId is null || TripRules.DepartsUtc(trip) <= at
            || (due is "plans" or "budget" && await MustGoAsync(db, trip, _lifeRules, ct))
            || (trip.IsCrewTrip && await db.CrewLegs.AnyAsync(l => l.TripId == trip.Id && l.BlockOutUtc != null, ct)))
        {
            ClientCancels.Clear(trip);
            await db.SaveChangesAsync(ct);
            return false;
        }
        await CancelAsync(db, trip, at, due, ct);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Charges a late cancellation. The trip is settled as a client cancel
    /// with nothing booked, and the fee charged is then entered in the
    /// ledger as revenue.
    /// </summary>
    public async Task CancelAsync(
        SaveDbContext db,
        Trip trip,
        DateTime calledAtUtc,
        string? reason,
        CancellationToken ct)
    {
        var co = _cancelRules;
        // Notice hours, reason and cancel options give the percent, and the percent and trip price
        // give the fee. All of this is computed before any trip field changes.
        var hours = ClientCancels.NoticeHours(trip, calledAtUtc);
        var percent = ClientCancels.FeePercent(hours, reason, co);
        var fee = ClientCancels.Fee(trip.Price, percent);
        var why = ClientCancels.Words(reason, await DrawingReasonAsync(db, trip, reason, ct));
        var note = ClientCancels.Note(why, hours, fee, percent);

        if (trip.IsCrewTrip)
            await CrewFlightService.CancelOpenAsync(db, trip.Id, ct);

        // free (no recall fee) is true only when the reason is exactly "closure"; any other reason, null
        // included, passes false.
        if (trip.SubcharterId is not null)
            await SubcharterService.ReleaseForCancelAsync(
                db, trip, null, calledAtUtc,
                _money.Penalties, _operators ?? new OperatorOptions(),
                free: reason == "closure", ct);

        // The outcome fields are zeroed so that the settlement below books nothing. The fee is
        // entered on its own afterwards.
        trip.Outcome = TripOutcome.Cancelled;
        trip.Revenue = 0m;
        trip.PenaltyAmount = 0m;
        trip.OutcomeNote = note;
        trip.Status = TripStatus.Cancelled;

        // Only legs still Scheduled or Blocked are cancelled; legs in any other status keep it.
        foreach (var leg in trip.Legs
                     .Where(l => l.Status is LegStatus.Pending))
            leg.Status = LegStatus.Voided;

        trip.ClientCancelReason = reason;
        ClientCancels.Clear(trip);

        await SettleAsync(
            db, trip,
            new TripSettlement(TripOutcome.Cancelled, 0m, 0m, note), null, false, null, ct);

        // Revenue takes the fee only after the settlement has been booked with zero amounts.
        trip.Revenue = fee;

        // The loaded navigation is used first, and a query by ClientId runs only when it is
        // missing. With neither, client stays null and the intent steps below are skipped.
        var client = trip.Client
                     ?? (trip.ClientId is { } cid
                         ? await db.Clients.FindAsync([cid], ct)
                         : null);
        var who = client?.Name ?? trip.ClientName ?? "The client";

        // A jet card call splits the fee into the card's own lines, which
        // take the place of the single fee entry.
        var splits = trip.IsJetCardCall && _jetCard is not null && fee > 0
            ? await _jetCard.CallOffAsync(db, trip, percent,
                $"{trip.OriginIcao} to {trip.DestinationIcao}", ct)
            : null;

        if (splits is not null)
        {
            foreach (var line in splits)
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value,
                    OccurredUtc = Now,
                    Category = line.Category,
                    Amount = line.Amount,
                    Description = line.Description,
                    TripId = trip.Id,
                });

            // Only TripRevenue lines count toward revenue. For example, lines of 300 as
            // TripRevenue and 200 in another category leave Revenue at 300, yet both lines are
            // written to the ledger.
            trip.Revenue = splits
                .Where(l => l.Category == LedgerCategory.CharterRevenue)
                .Sum(l => l.Amount);
        }
        else if (fee > 0)
        {
            // This is skipped when the fee is zero, so a free cancellation writes no ledger line.
            // Entries are stamped with Now, not calledAtUtc.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value,
                OccurredUtc = Now,
                Category = LedgerCategory.CharterRevenue,
                Amount = fee,
                Description = $"Cancellation fee: {who}, {trip.OriginIcao} to {trip.DestinationIcao}",
                TripId = trip.Id,
            });
        }

        // The client's intent held for this trip is released.
        if (client is not null && _lifeRules is { IntentOn: true }
            && client.IntentTripId == trip.Id)
            ClientIntents.Released(client, Now);

        // A fresh booking may be made for the same route.
        var fresh = await RebookAsync(db, trip, reason, hours, trip.CompanyId, ct);

        // The client's intent moves to the fresh booking.
        if (fresh is not null && client is not null && _lifeRules is { IntentOn: true })
            ClientIntents.Requested(client, fresh, Now);

        // The agenda entry points at the fresh booking, or is freed when
        // there is none.
        if (trip.AgendaEntryId is { } entryId)
        {
            var entry = await db.ClientAgendaEntries
                .FirstOrDefaultAsync(e => e.Id == entryId, ct);
            if (entry is not null)
            {
                // With no fresh booking the entry is freed but keeps its old TripId; otherwise it
                // is pointed at the fresh trip.
                entry.Status = fresh is null
                    ? AgendaStatus.Dropped
                    : AgendaStatus.Contracted;
                entry.TripId = fresh?.Id ?? entry.TripId;
            }
        }

        var line2 = ClientCancels.Line(who, trip, why, hours, fee, percent);

        // The same line goes to the company's news log and the newswire.
        if (_news is not null)
            _news.Add(trip.CompanyId!.Value, line2, Now);

        // The newswire is resolved from the service provider on each call and skipped when it is
        // absent. The key joins the kind with the trip id in N format, so every cancel post for
        // one trip gets the same key.
        if (_services?.GetService(typeof(Newswire)) is Newswire wire)
            await wire.PostAsync(db,
                BelveRo.Core.News.NewsPost.Company(
                    trip.CompanyId!.Value, ClientCancelledKind,
                    line2, $"{ClientCancelledKind}:{trip.Id:N}")
                with { Tone = "Warn", Weight = MostContacts }, ct);

        _log.LogInformation(
            "Booking {Route} called off by {Client} ({Reason}), {Notice:0} h notice: {Fee} kept",
            Itinerary.Route(trip), who, reason, hours, fee);
    }
}
