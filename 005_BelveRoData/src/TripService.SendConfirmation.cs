/*
 * Confirms a trip with its client by writing one "confirm" ClientContact whose reply kind and time
 * are forecast up front. The whole call runs inside the scope taken from _game. It first loads the
 * trip, then lets Confirmations.Blocker refuse, then gathers the recipient, aircraft, captain,
 * catering and turnaround facts into a TripSheet stored as JSON on the row. Refusals from Blocker
 * and successes both carry a fresh confirmation view, while the two earlier refusals carry only a
 * message.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;
public sealed partial class TripService
{
    /// <summary>Sends the trip sheet to the client (or their assistant): names the aircraft, captain, arrival FBO,
    /// catering and planned departure, records the contact on <c>confirm</c> together with the client's expected reply,
    /// and returns a confirmation view for the screen to render.</summary>
    public async Task<ConfirmResult> SendConfirmationAsync(Guid tripId, CancellationToken ct = default)
    {
        // A null options object counts as confirmations being off.
        if (_contacts is not { ConfirmOn: true })
            return new ConfirmResult(false, "Confirmations are off in this world.", null);
        // The scope is held until the method returns, so saving and building the view happen
        // inside it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip and a trip with no company give the same refusal.
        if (trip?.CompanyId is not { } cid) return new ConfirmResult(false, "That trip isn't yours.", null);
        var options = ConfirmOptions;
        var now = Now;
        var plannedUtc = TripTimings.Of(trip, now, _money.Penalties).PlannedUtc;
        // Any earlier "confirm" contact for this trip is passed to Blocker as already sent.
        var sent = await db.ClientContacts.AnyAsync(c => c.TripId == trip.Id && c.Kind == "confirm", ct);
        if (Confirmations.Blocker(trip, plannedUtc, sent, now, options) is { } blocked)
            return new ConfirmResult(false, blocked, await ConfirmationViewAsync(db, trip, ct));
        // The client is looked up by id only when the Include left Client null.
        var toName = trip.Client ?? (trip.ClientId is { } id ? await db.Clients.FindAsync([id], ct) : null);
        var (tell, assistant) = await TellAsync(db, toName, trip.ClientName, ct);
        var timings = new ForecastPass();
        var aircraft = await ForecastAircraftAsync(db, trip, timings, ct);
        var leg = SheetLeg(trip);
        var captain = trip.CaptainId is { } capId
            ? (await db.Crew.AsNoTracking().FirstOrDefaultAsync(c => c.Id == capId, ct))?.Name : null;
        var catering = leg is null ? null : await db.LegServices.AsNoTracking()
            .Where(s => s.LegId == leg.Id && s.Kind == LegServiceKind.Catering).Select(s => s.Catering).FirstOrDefaultAsync(ct);
        // A car is matched across the whole trip, not just the sheet leg, but only counts when a
        // sheet leg exists.
        var serviced = leg is not null && await db.LegServices.AnyAsync(s => s.TripId == trip.Id && s.Kind == LegServiceKind.Car, ct);
        var alias = toName is null ? null : await PreferenceSuggestionAsync(db, toName, cid, ct);
        var row = new ClientContact
        {
            CompanyId = cid, ClientId = trip.ClientId!.Value, TripId = trip.Id, Kind = "confirm",
            ToName = tell, ToAssistant = assistant, Channel = "dispatch", SentUtc = now, CreatedUtc = now, UpdatedUtc = now,
        };
        // The reply depends on the row's Id, whether an alias was found, and the options.
        var outcome = Confirmations.Reply(row.Id, now, alias is not null, options);
        var replyKind = outcome.Kind;
        var replyUtc = outcome.ReplyUtc;
        int? changed = replyKind == "party"
            ? Confirmations.PartyChange(row.Id, trip.Pax, aircraft?.Type is not null ? CabinRules.Seats(aircraft, _cabinRules) : null) : null;
        // The registration and type go on the sheet only for planned trips, trips with a booked
        // aircraft, or trips with a leg out of scope.
        var disturbs = trip.Status == TripStatus.Booked || trip.BookedAircraftId is not null || trip.Legs.Any(l => !l.IsOccupied);
        var reg = disturbs ? aircraft?.Registration : null;
        var type = disturbs ? aircraft?.Type?.DisplayName : null;
        var posA = leg?.ArrivalFboId;
        var pkg = catering?.ToString();
        var wsh = trip.Pax;
        var sheet = new TripSheet(reg, type, null, posA, captain, plannedUtc, wsh,
            pkg, serviced, replyKind == "wish" ? alias : null, changed);
        row.ReplyKind = replyKind; row.ReplyUtc = replyUtc; row.DataJson = JsonSerializer.Serialize(sheet, SheetJson);
        db.ClientContacts.Add(row);
        // The contact is saved before the view is built, so the view includes it.
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Trip {Route} confirmed with {Tell}: their reply ({Kind}) at {At:HH:mm}Z",
            Itinerary.Route(trip, " → "), tell, replyKind, replyUtc);
        var message = $"The trip sheet went to {(assistant ? $"their assistant, {tell}" : tell)}: " +
                      $"{aircraft?.Registration ?? "the aircraft"}, {plannedUtc.ToString("ddd HH:mm", Inv)}Z. They'll reply shortly.";
        return new ConfirmResult(true, message, await ConfirmationViewAsync(db, trip, ct));
    }
}
