/*
 * Applies a client's answer to a day-before ask, and works out where a jet will be standing. The
 * answer method checks the answer word and finds the still-open contact and its trip. On agree, it
 * either moves the departure slot or changes the party size, then re-sheets the moves. In every
 * case it records the loyalty change on both the client relation and the contact. The position
 * method reads the trip in hand and the company's booked, uncaptained trips once per forecast pass
 * and caches them on the pass, so later calls in the same pass reuse them.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Clients;
using BelveRo.Core.Fleet;
using BelveRo.Core.Finance;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    #region body

    /// <summary>
    /// Where the jet stands once the trip in hand and the open bookings have landed. Every landing still ahead
    /// is added to the waits. Falls back to the given place.
    /// </summary>
    private async Task<string> JetPositionAsync(
        SaveDbContext db, Trip trip, ForecastPass pass, string from, List<LateWait> waits, Aircraft jet, CancellationToken ct)
    {
        var now = Now;
        var company = pass.Company;
        // The start time is the minimum value, so any landing of this jet replaces the fallback
        // place.
        var last = (At: DateTime.MinValue, Icao: from);

        // A separate flag is needed because the trip in hand may really be null, which a null
        // check alone could not tell apart from not yet read.
        if (!pass.InHandRead)
        {
            pass.InHand = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
            pass.InHandRead = true;
        }

        var inHand = pass.InHand;
        if (inHand != null && inHand.Id != trip.Id)
        {
            pass.InHandStops ??= await ForecastAsync(db, inHand, ct, pass, 1);
            // Takes the forecast time of the last stop when there is one, otherwise the
            // itinerary's end time.
            var lands = pass.InHandStops.Count > 0
                ? pass.InHandStops[pass.InHandStops.Count - 1].ForecastUtc
                : Itinerary.EndsUtc(inHand);
            // Only landings still in the future become waits; past ones need no waiting.
            if (lands > now)
                waits.Add(new LateWait(lands, string.Create(Inv, $"Your trip in hand lands at {inHand.DestinationIcao} at {lands:HH:mm}Z first")));
            if (jet != null && JetOf(inHand) == jet.Id)
                last = (lands, inHand.DestinationIcao);
        }

        pass.Bookings ??= await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Status == TripStatus.Booked && t.CompanyId == company.Id && t.CaptainId == null)
            .ToListAsync(ct);

        var leaves = TripRules.DepartsUtc(trip);
        // Only bookings that leave before this trip count, and among them the latest landing of
        // this jet wins. For example, landings at 10:00Z and 14:00Z leave the jet at the 14:00Z
        // destination.
        foreach (var booking in pass.Bookings.Where(b => b.Id != trip.Id && TripRules.DepartsUtc(b) < leaves))
        {
            var lands = Itinerary.EndsUtc(booking);
            if (lands > now)
                waits.Add(new LateWait(lands, string.Create(Inv, $"Your booking {Itinerary.Route(booking, " → ")} lands at {booking.DestinationIcao} at {lands:HH:mm}Z first")));
            if (jet != null && JetOf(booking) == jet.Id && lands > last.At)
                last = (lands, booking.DestinationIcao);
        }

        return last.Icao;

        // Gives the aircraft a trip is flown on, compared with the jet to decide whether that trip
        // moves it.
        Guid? JetOf(Trip t) => t.Legs.FirstOrDefault(l => l.AircraftId != null)?.AircraftId;
    }

    /// <summary>
    /// One answered ask from the day-before call, applied: the captain agrees — the slot moves to the new time,
    /// or the party size changes — or the booked time is kept and the ask is recorded as declined.
    /// </summary>
    public async Task<(bool Ok, string Message)> AnswerAssistantCardAsync(
        SaveDbContext db, AssistantCard card, Guid companyId, Guid clientId, DateTime now, string answer, CancellationToken ct)
    {
        // The answer must be exactly "agree" or "decline"; case matters.
        if (answer != "agree" && answer != "decline") return (false, "Agree or decline.");

        var ask = card.Ask;
        if (ask == null) return (false, "There's nothing of theirs to answer now.");

        // Only a contact with no result yet is matched, so a second answer to the same ask ends at
        // the already-answered reply below.
        var contact = await db.ClientContacts.FirstOrDefaultAsync(x => x.Id == ask.Id && x.Result == null, ct);
        var data = contact == null ? null : AssistantActions.Read(contact.DataJson);
        if (data == null) return (false, "That ask was answered already.");

        var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == ask.TripId, ct);
        if (trip == null) return (false, "The booking is gone.");

        var settings = AssistantSettings.DayBefore;
        double loyalty;
        string message;

        if (answer == "decline")
        {
            loyalty = settings.DeclineLoyalty;
            contact.Result = "declined";
            message = $"Kept as booked: {Signed(loyalty)} loyalty.";
        }
        else
        {
            var blocked = await AssistantChangeBlockerAsync(db, trip, data, now, ct);
            // The blocker text is fitted into the sentence, so "Crew is resting." becomes "Can't
            // agree now: crew is resting."
            if (!string.IsNullOrEmpty(blocked)) return (false, $"Can't agree now: {char.ToLowerInvariant(blocked[0])}{blocked[1..].TrimEnd('.')}.");

            if (data.ToUtc is { } slot)
            {
                TripRules.MoveSlot(trip, 1, slot, _money.Penalties);
                // The earliest departure is moved only when one was already set.
                if (trip.EarliestDepartureUtc != null) trip.EarliestDepartureUtc = slot;
                await SheetMovesAsync(db, trip, _money.Penalties, now, ct);
                await RehomeMovedAsync(db, trip, companyId, now, ct);
                message = $"Moved to {AssistantActions.Time(slot)}";
            }
            else
            {
                // A missing change counts as zero, so 4 aboard with a change of -1 leaves 3.
                trip.Pax += data.PartyChange ?? 0;
                await SheetMovesAsync(db, trip, _money.Penalties, now, ct);
                message = $"{trip.Pax} aboard now, so plan the payload";
            }
            loyalty = settings.AgreeLoyalty;
            contact.Result = "agreed";
            message += $": {Signed(loyalty)} loyalty.";
        }

        var rel = await ClientRelations.RelationAsync(db, clientId, companyId, ct);
        // With no reputation settings, an empty band set is passed.
        rel.Loyalty = ReputationRules.Move(rel.Loyalty, loyalty, _reputation?.GainBands ?? new());
        contact.Loyalty = loyalty;
        contact.Line = message;
        contact.JudgedUtc = now;
        contact.UpdatedUtc = now;
        return (true, message);
    }

    #endregion
}
