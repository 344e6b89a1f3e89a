/*
 * Sends a late notice for one upcoming stop of a trip, or re-times one already sent, and returns a
 * result text with the trip's card. The whole call runs under the lock from _game.EnterAsync and
 * uses one database context. An existing "late" contact for the stop is updated in place and
 * saved. Otherwise the chosen remedy is checked, the recipient and their account are resolved, and
 * a move may be asked for. A new ClientContact is then built and priced, its reply and move answer
 * are set, and a yes answer shifts the stop's slot before one final save.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
namespace BelveRo.Data;
public sealed partial class TripService : ITripService
{
    public async Task<LateNoticeResult> SendLateNoticeAsync(Guid tripId, int stop, DateTime announcedUtc, string remedy, bool askMove = false, CancellationToken ct = default)
    {
        // A null _contacts fails this pattern as well, so a missing options object counts as
        // notices being off.
        if (_contacts is not { LateOn: true }) return new(false, "Late notices are off in this world.", null);
        // The using keeps the lock until the method returns, so it covers every read and both save
        // paths.
        using var lk = await _game.EnterAsync(ct);
        await using var tc = await _saves.CreateDbContextAsync(ct);
        var trip = await tc.Trips.Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip and a trip with no CompanyId get the same refusal.
        if (trip is null || trip.CompanyId is not { } companyId) return new(false, "That trip isn't yours.", null);
        if (trip.IsCrewTrip) return new(false, "The crew's dispatch tells them by itself.", null);
        if (trip.SubcharterId is not null) return new(false, "An operator flies this trip for you, on its own plan and times. No late notice or move goes from here.", null);
        var opt = LateOptions;
        var now = Now;
        // SpecifyKind only relabels the value without converting it, so a local time passed in is
        // read as UTC unchanged.
        announcedUtc = DateTime.SpecifyKind(announcedUtc, DateTimeKind.Utc);
        var forecast = (await ForecastAsync(tc, trip, ct)).FirstOrDefault(f => f.Stop == stop);
        // The forecast only lists stops still ahead, so a stop that has passed or does not exist
        // is refused here.
        if (forecast is null) return new(false, "That stop isn't ahead on the trip.", await LateCardAsync(tc, trip, ct));
        var next = LegForStop(trip, stop);
        var contact = await tc.ClientContacts.FirstOrDefaultAsync(c => c.TripId == trip.Id && c.Kind == "late" && c.Stop == stop, ct);
        // When no leg exists for the stop, this placeholder runs from the trip's origin to the
        // forecast airport. It is only passed to the LateNotices checks and is never added to the
        // context.
        var leg = next ?? new TripLeg { FromIcao = trip.OriginIcao, ToIcao = forecast.ToIcao, Stop = stop, IsOccupied = true };
        var blocker = LateNotices.SendBlocker(trip, forecast, leg, announcedUtc, contact, now, opt);
        if (blocker is not null) return new(false, blocker, await LateCardAsync(tc, trip, ct));
        // Falls back to loading the client by ClientId when the navigation is empty, and client
        // may still be null after that.
        var client = trip.Client ?? (trip.ClientId is { } cid ? await tc.Clients.FindAsync(new object[] { cid }, ct) : null);
        // For example, 14:05 UTC becomes "14:05Z".
        var howTold = announcedUtc.ToString("HH:mm", Inv) + "Z";
        // On the update path only the time, the update count and the reply change; the remedy and
        // askMove arguments are ignored.
        if (contact is not null)
        {
            contact.AnnouncedUtc = announcedUtc;
            contact.Updates++;
            contact.UpdatedUtc = now;
            // A fresh Guid feeds the reply here, and the early flag is always false, unlike the
            // new-notice path, which uses n.Id and the lead.
            contact.Reply = LateNotices.Reply(Guid.NewGuid(), contact.ToName, Impatient(client), false, announcedUtc);
            await tc.SaveChangesAsync(ct);
            _log.LogInformation("Late notice updated for {Route} stop {Stop}: {At}", Itinerary.Route(trip), stop, howTold);
            var updated = $"{contact.ToName} was told {howTold} now. {contact.Reply}";
            return new(true, updated, await LateCardAsync(tc, trip, ct));
        }
        // An empty string counts as no remedy.
        remedy = remedy is { Length: > 0 } r ? r : null;
        if (remedy is not null)
        {
            // With no next leg or no cabin service, all quotes are empty and both flags are false.
            var quotes = next is null || _cabins is null ? new RemedyQuotes(null, false, null, false) : await _cabins.RemedyQuotesAsync(tc, trip, next, ct);
            var suggested = LateNotices.Remedies(trip, forecast, leg, quotes.CateringUsd, quotes.CarUsd, quotes.CateringAtTop, Gourmand(client), quotes.CarBooked, opt,
                next is null ? BookingServicesWait : _cabins is null ? "Cabin services are off in this world." : null)
                .FirstOrDefault(s => s.Key == remedy);
            // The key must match one of the suggested remedies exactly.
            if (suggested is null) return new(false, "There's no such remedy.", await LateCardAsync(tc, trip, ct));
            if (suggested.Blocked is { } blocked) return new(false, blocked, await LateCardAsync(tc, trip, ct));
        }
        var (who, assistant) = await TellAsync(tc, client, trip.ClientName, ct);
        var (_, account) = await RapportAsync(tc, client, who, assistant, companyId, ct);
        var lead = LateNotices.Lead(now, forecast.DueUtc);
        (string? Blocked, double Odds) ask = (null, 0d);
        if (askMove)
        {
            ask = await MoveAskAsync(tc, trip, forecast, announcedUtc, client, companyId, account, ct);
            if (ask.Blocked is { } moveBlocker) return new(false, moveBlocker, await LateCardAsync(tc, trip, ct));
        }
        var n = new ClientContact { CompanyId = companyId, ClientId = trip.ClientId!.Value, TripId = trip.Id, Stop = stop, LegId = next?.Id,
            Kind = "late", ToName = who, ToAssistant = assistant,
            Channel = trip.Legs.Any(LegProgress.HasLeft) ? "captain" : "dispatch",
            SentUtc = now, AnnouncedUtc = announcedUtc, DeadlineUtc = forecast.DueUtc,
            ForecastMinutes = forecast.Late ? forecast.MinutesLate : 0, LeadMinutes = lead, Remedy = remedy,
            SharePercent = LateNotices.Share(lead, remedy, Gourmand(client), account, opt), AirportIcao = forecast.ToIcao,
            CreatedUtc = now, UpdatedUtc = now };
        var stopPrice = LateNotices.StopPrice(trip, stop);
        string? words = null;
        // A null remedy matches no case, so RemedyUsd keeps its default and words stays null.
        switch (remedy)
        {
            case "credit":
                // A credit sets CreditLeft to the full amount and expires CreditDays after now.
                n.RemedyUsd = n.CreditLeft = LateNotices.MoneyOf(remedy, stopPrice, opt);
                n.CreditUntilUtc = now.AddDays(opt.CreditDays);
                words = $"A {Usd.Text(n.RemedyUsd)} credit comes off their next trip with you.";
                break;
            case "discount":
                n.RemedyUsd = LateNotices.MoneyOf(remedy, stopPrice, opt);
                words = $"A {Usd.Text(n.RemedyUsd)} discount comes off what this trip pays.";
                break;
            case "catering" or "car":
                // A booking block here returns before the contact is added, so nothing from this
                // call is saved. A null booked cost is stored as 0.
                var (bookedUsd, bookBlocked) = await _cabins!.BookLegAsync(tc, trip, next!, remedy == "catering", ct);
                if (bookBlocked is not null) return new(false, bookBlocked, await LateCardAsync(tc, trip, ct));
                n.RemedyUsd = bookedUsd.GetValueOrDefault();
                words = remedy == "catering" ? $"Better catering is booked from {next!.FromIcao}, on the house ({Usd.Text(n.RemedyUsd)})." : $"A car waits at {forecast.ToIcao}, on the house ({Usd.Text(n.RemedyUsd)}).";
                break;
        }
        // This reply is replaced further down when a move was asked.
        n.Reply = LateNotices.Reply(n.Id, who, Impatient(client), LateNotices.IsEarly(lead, opt), announcedUtc);
        n.ReplyUtc = now;
        if (askMove)
        {
            // The answer is decided from n.Id and the odds from MoveAskAsync, and the odds are
            // stored with it.
            var yes = LateNotices.MoveSaysYes(n.Id, ask.Odds);
            n.MoveAnswer = yes ? "yes" : "no";
            n.MoveOddsPercent = ask.Odds;
            if (yes)
            {
                n.MoveLoyalty = LateNotices.MoveCost(trip, stop, now, opt.MoveTime);
                // Only this stop's slot moves. A trip that ends up a no-show gets a new expiry
                // from the penalty rules.
                TripRules.MoveSlot(trip, stop, LateNotices.MovedStartUtc(trip, stop, forecast.DueUtc, announcedUtc), _money.Penalties, MoveScope.ThisLeg);
                if (trip.Status == TripStatus.Cancelled) trip.ExpiresUtc = TripRules.NoShowLimitUtc(trip, _money.Penalties);
            }
            n.Reply = LateNotices.MoveWords(n.Id, who, yes, announcedUtc);
        }
        tc.ClientContacts.Add(n);
        // This one save stores the new contact together with any slot and expiry changes made to
        // the trip.
        await tc.SaveChangesAsync(ct);
        _log.LogInformation("Late notice for {Route} stop {Stop}: {Tell} told {At}, lead {Lead} min, remedy {Remedy}, share {Share:0}%", Itinerary.Route(trip), stop, who, howTold, lead, remedy ?? "none", n.SharePercent);
        // The tone name comes from the lead-time band, for example the band an early notice falls
        // into.
        var tone = LateNotices.Band(lead, opt).Name;
        // The card is read after the save, so it shows a moved slot, and the no-show warning is
        // built from it.
        var manners = await LateCardAsync(tc, trip, ct);
        var warning = manners is null ? null : LateNotices.NoShowWarning(manners, announcedUtc);
        var said = $"{tone} sent: {who} was told {howTold} at {forecast.ToIcao}. {(words is null ? "" : words + " ")}{n.Reply}{(warning is null ? "" : " " + warning)}";
        return new(true, said, manners);
    }
}
