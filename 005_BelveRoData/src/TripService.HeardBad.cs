/*
 * Handles two trip events. When a client hears about a bad trip, the private helper freezes that
 * client's referrals until a horizon, picks one contact using the trip id, and lowers that
 * contact's loyalty, sets their freeze, or adds a history line. It then posts a news line through
 * _news. The helper only changes entities tracked by the caller's context and never saves, so the
 * caller must call SaveChangesAsync. The public block-out method opens its own context, checks the
 * optional session, marks the aircraft in flight, stamps the next enroute leg only near its
 * departure airport, and saves everything once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Stamps departure block-out once an aircraft is within the airport radius of its
/// next leg's departure airport.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>A client heard about a bad trip: referrals freeze until the heard-bad
    /// horizon, and the contact who heard loses loyalty, or gets a one-time note where
    /// there's no relation yet.</summary>
    private async Task StampHeardBadDeadlineAsync(SaveDbContext db, Guid companyId, ClientRelation? relation, Client client,
        Trip trip, BelveRo.Core.Clients.WordOfMouthOptions o, Guid? movedReferrer, CancellationToken ct)
    {
        // The horizon is computed once so the relation, the contact and the history data all carry
        // the same instant; with HeardBadDays 30 it is Now plus 30 days.
        var horizon = Now.AddDays(o.HeardBadDays);
        if (relation is not null)
        {
            relation.HeardBadUntilUtc = horizon;
            // Drop standing referral obligations so neither re-ask lands after the freeze.
            relation.ReferralDueUtc = null;
            relation.SecondReferralOwed = false;
        }
        // Pick the contact who hears about it, leaving out a referrer who moved on.
        var contacts = await ContactsAsync(db, client, ct);
        // When movedReferrer is null, no Guid equals it, so every contact stays in the list.
        var mine = contacts.Where(id => id != movedReferrer).ToList();
        // If no contact is picked, the method returns before touching any contact, but the
        // relation changes above stay tracked for the caller's save.
        if (BelveRo.Core.Clients.WordOfMouth.Contact(trip.Id, mine) is not { } contactId)
            return;
        var who = await db.Clients.AsNoTracking().Where(c => c.Id == contactId).Select(c => c.Name)
            .FirstOrDefaultAsync(ct);
        // A picked id with no matching client row ends the method without a note or a news line.
        if (who is null)
            return;
        var heard = await ClientRelations.RelationOrNullAsync(db, contactId, companyId, ct);
        // The contact loses loyalty where trips were flown, or gets a one-time note
        // where there's no relation yet.
        double? heardDelta = null;
        if (heard is { TripsFlown: > 0 })
        {
            var before = heard.Loyalty;
            heard.Loyalty = ReputationRules.Move(before,
                -BelveRo.Core.Clients.WordOfMouth.ContactLoss(trip.Id, o), _reputation?.GainBands);
            // The delta is taken from the loyalty after Move, so it records the change actually
            // applied, not the requested loss; before 60 and after 57.46 gives 2.5.
            heardDelta = Math.Round(before - heard.Loyalty, 1);
            heard.HeardBadUntilUtc = horizon;
        }
        else if (heard is not null)
        {
            heard.HeardBadUntilUtc = horizon;
        }
        else
        {
            // No relation yet: one line per bad trip.
            db.ClientHistories.Add(new ClientHistory
            {
                ClientId = contactId,
                CompanyId = companyId,
                Kind = ClientHistoryKind.HeardAboutYou,
                AtUtc = Now,
                Line = $"Heard about {client.Name}'s trip ({Itinerary.Route(trip, " → ")})",
                Data = System.Text.Json.JsonSerializer.Serialize(new { trip = trip.Id, until = horizon }),
            });
        }
        // The news line gets the loss only when it is positive; a relation with no trips flown, a
        // new history note, or a zero loss all pass null.
        _news?.Add(companyId, BelveRo.Core.Clients.WordOfMouth.HeardLine(Itinerary.Route(trip, " → "), who,
            client.Name, heardDelta is > 0 ? heardDelta : null), Now);
    }

    /// <summary>Record an aircraft's block-out at <paramref name="blockOutUtc"/>. With a
    /// <paramref name="sessionId"/>, only while that flight session is open. The active
    /// trip's next enroute leg is stamped when the aircraft is within the airport radius
    /// of the leg's departure airport.</summary>
    public async Task BlockedOutAsync(Guid aircraftId, double latitude, double longitude, DateTime blockOutUtc,
        CancellationToken ct = default, Guid? sessionId = null)
    {
        // The entry is held for the whole method and released only after the final save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Without a session id the block-out is always recorded; with one, a closed or unknown
        // session ends the method before any change.
        if (sessionId is { } id && !await db.FlightSessions.AnyAsync(s => s.Id == id
            && s.Status == FlightSessionStatus.Open, ct))
            return;
        var craft = await db.Aircraft.FirstOrDefaultAsync(a => a.Id == aircraftId, ct);

        // InFlightSinceUtc is set even when no leg gets stamped, for example when the aircraft is
        // far from the departure airport.
        if (craft is not null)
            craft.InFlightSinceUtc = blockOutUtc;
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        if (trip is not null)
        {
            var leg = TripRules.NextLeg(trip);
            if (leg is not null && leg.Status == LegStatus.Dispatched &&
                await DistanceToAsync(leg.FromIcao, latitude, longitude, ct) is { } d && d <= _money.Validation.AirportRadiusNm)
            {
                TripRules.RecordBlockOut(trip, leg, blockOutUtc);
                _log.LogInformation("Block-out {Time:HH:mm:ss}Z recorded for leg {Seq} {From}->{To}",
                    blockOutUtc, leg.Sequence, leg.FromIcao, leg.ToIcao);
                if (craft is not null)
                    // Starts any pending line courier on this leg.
                    await CourierAtStartAsync(db, trip, leg, craft, blockOutUtc, ct);
            }
        }
        // A single save commits the aircraft, leg and courier changes together, and it runs even
        // when there is no active trip.
        await db.SaveChangesAsync(ct);
    }
}
