/*
 * Works out an optional tip when a trip is settled, and records thank-you gifts sent to clients.
 * PersonalityTipAsync loads the client and the trip's flown flight logs, then derives traits from
 * them. It weights the trip's comfort by those traits and asks ClientTraits.Tip for a tip only
 * when the trip arrived. UseThanksCardAsync checks the action row and rapport settings, then
 * scores rapport points from the recent contact record. It adds a contact marked sent and books
 * the gift's cost to the ledger. Neither method saves, so the caller must save the context.
 */
namespace BelveRo.Data;

using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

// Client personality. The tip is asked for when a trip is settled, and a thank-you gift is
// sent from a side contact and settles there and then.
public sealed partial class TripService
{
    // The client's traits weigh the trip's comfort, and a tip is worked out only for a
    // completed or diverted trip. `lastFlight` is the flight the settlement just read back,
    // or null where there was no flight behind the trip.
    private async Task<(TraitTip? Tip, IReadOnlyList<string> ComfortNotes)> PersonalityTipAsync(
        SaveDbContext db,
        Trip trip,
        FlightLog? lastFlight,
        TripSettlement s,
        CancellationToken ct)
    {
        var opts = _traitRules;
        // With _traitRules not enabled or _reputation null, nothing is read from the database and the caller gets
        // no tip and no notes.
        if (opts is not { Enabled: true } || _reputation is null)
        {
            return (null, Array.Empty<string>());
        }

        // The loaded navigation is used first, then a lookup by ClientId; the client can still be
        // null here and is passed on as is.
        var client = trip.Client
                     ?? (trip.ClientId is { } cid ? await db.Clients.FindAsync(new object[] { cid }, ct) : null);

        var flownIds = trip.Legs.Where(l => l.FlightLogId != null).Select(l => l.FlightLogId!.Value)
            .ToList();
        var flights = flownIds.Count == 0
            ? new List<FlightLog>()
            : await db.FlightLogs.Where(f => flownIds.Contains(f.Id)).ToListAsync(ct);
        // The settled flight may not be linked to any leg yet. If legs give flights A and B and
        // lastFlight is C, the list becomes A, B, C; if C is already present, it is not added
        // twice.
        if (lastFlight != null && flights.All(f => f.Id != lastFlight.Id))
        {
            flights.Add(lastFlight);
        }

        var traits = TraitsFor(client, lastFlight, flights);
        if (traits.Count == 0)
        {
            return (null, Array.Empty<string>());
        }

        var aircraftType = lastFlight == null
            ? null
            : await db.Aircraft.Where(a => a.Id == lastFlight.AircraftId).Select(a => a.Type)
                .FirstOrDefaultAsync(ct);
        // The crew member comes from the flight's CopilotId; without that crew row or without _crewTime,
        // the service factor stays at 1.0.
        var captain = lastFlight?.CopilotId == null
            ? null
            : await db.Crew.FindAsync(new object[] { lastFlight.CopilotId.Value }, ct);
        var service = captain == null || _crewTime == null
            ? 1.0
            : CrewRules.ComfortFactor(captain.Service, _crewTime);
        var weights = ClientTraits.Weights(traits);
        // A trip with zero or negative Pax gets no comfort result, so the tip sees a null rating.
        var comfort = trip.Pax <= 0
            ? null
            : ReputationService.TripComfort(trip, lastFlight, flights, _reputation.Comfort, aircraftType,
                service, captain?.Name, weights);
        // Empty note texts are dropped; missing weights or notes give an empty list.
        var notesList = weights?.Notes?.Select(n => n.Words).Where(t => t.Length > 0).ToList()
                        ?? new List<string>();

        var arrived = s.Outcome == TripOutcome.Delivered || s.Outcome == TripOutcome.Diverted;
        // A diverted trip can still be tipped, but it never counts as respecting the minimum.
        var minRespected = s.Outcome == TripOutcome.Delivered && !TripRules.LateWithoutReason(trip);
        var tip = arrived
            ? ClientTraits.Tip(traits, trip.Price, comfort?.Rating.Shown, minRespected, MinutesSaved(trip, flights), opts)
            : null;
        return (tip, notesList);
    }

    /// <summary>How many minutes before the trip's planned end its last flight blocked in; 0 when none did or it was late.</summary>
    private static double MinutesSaved(Trip trip, IEnumerable<FlightLog> flights) =>
        flights.Where(f => f.BlockInUtc is not null).Select(f => f.BlockInUtc!.Value).DefaultIfEmpty().Max() is var last && last != default
            ? Math.Max(0, (Itinerary.EndsUtc(trip) - last).TotalMinutes) : 0;

    // Send a thank-you gift to a client or their assistant: the contact is recorded as sent
    // with its rapport points, and any cost is booked to the ledger.
    public async Task<(bool Ok, string Note)> UseThanksCardAsync(
        SaveDbContext db,
        Guid clientId,
        AssistantCard card,
        ActionStatus? row,
        Guid companyId,
        DateTime now,
        CancellationToken ct = default)
    {
        // Nothing is recorded unless the row can be pressed and _contacts has rapport on; the row's own
        // note, or "Not now.", explains the refusal.
        if (row is not { CanPress: true } || _contacts is not { RapportOn: true })
        {
            return (false, row?.Note ?? "Not now.");
        }

        // FirstAsync throws when no client has this id.
        var client = await db.Clients.AsNoTracking().FirstAsync(x => x.Id == clientId, ct);
        var lately = await RapportRecordAsync(db, client, AssistantFirm(client, card.Name, card.ToAssistant),
            companyId, _contacts.Rapport.Window, ct);
        var points = AssistantActions.ThanksPoints(lately, _contacts.Rapport, AssistantSettings.Thanks);

        var usd = card.ThanksUsd;
        // The reply is built after NewContact because its wording uses the new line's Id.
        var line = NewContact(companyId, clientId, "thanks", card, now);
        line.Reply = $"{card.Name}: \"{ThanksWords(line.Id)}\"";
        line.ReplyUtc = now;
        line.Result = "sent";
        line.JudgedUtc = now;
        line.DataJson = AssistantActions.Write(new AssistantData(null, null, null, null, null, false, null,
            null, null, null, 0, 0m, null, 0, false, null, null, usd, points));
        line.Line = $"You sent {card.Name} a thank-you gift ({BelveRo.Core.Economy.Usd.Text(usd)}).";
        db.ClientContacts.Add(line);
        // A gift with zero cost adds no ledger entry; a 50 USD gift is booked as Amount -50 under
        // Promotion.
        if (usd > 0)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = companyId, OccurredUtc = now, Category = LedgerCategory.VariableCost, Amount = -usd,
                Description = $"Thank-you gift to {card.Name}, {(card.ToAssistant ? client.Name + "'s assistant" : client.Name)}",
            });
        }

        return (true, line.Line);
    }
}
